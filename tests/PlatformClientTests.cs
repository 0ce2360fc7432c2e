/*
 * Exercises PlatformApiClient, runtime activation and the signed endpoint directory against an
 * in-process TestListener that answers as the platform's HTTP API. Each client is pointed at the
 * listener's origin through an EndpointSelector. The listener's handler picks its reply from the
 * request path, the method, or a mode variable the test changes between calls. The job test walks
 * one JobRecord through submit, status poll, result download and acknowledgement in that order,
 * feeding each reply into the next call. The other tests expect bad credentials, hash mismatches,
 * malformed metadata and badly signed directories to be refused while state that was already
 * accepted stays in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Discovery;
using Caldaro.Core.Jobs;
using Caldaro.Core.Network;
using Caldaro.Core.Runtime;
using Caldaro.Core.Security;
using Xunit;

namespace Caldaro.Tests
{
    public class PlatformClientTests
    {
        /// <summary>
        /// Credential provider that returns whatever string is stored in Value, so a test can
        /// inject a credential created by ActivationStore without running activation.
        /// </summary>
        private sealed class FixedCredential : IInstallationCredentialProvider
        {
            internal string Value;
            public string GetInstallationCredential() { return Value; }
        }

        /// <summary>
        /// Obtains an activation key from a PlatformStandIn.Server rooted in a throwaway folder;
        /// the folder is disposed as soon as the key string is returned, so only the key is used
        /// afterwards.
        /// </summary>
        private static string NewSiteKey()
        {
            using (var folder = new TempFolder()) return new PlatformStandIn.Server(folder.Path).IssueKey();
        }

        /// <summary>
        /// Builds a JobRecord whose CanonicalRequest is the JSON of a PlatformLdsInput carrying the
        /// given LDS text. The submit test later expects that text to appear under
        /// calculation.input in the posted body, with the contract "lds" and version 1 taken from
        /// this record.
        /// </summary>
        private static JobRecord Record(Guid jobId, string lds)
        {
            return new JobRecord
            {
                JobId = jobId, InstallationId = Guid.NewGuid(), TransportGeneration = 2, Operation = "lds", CalculationContract = "lds", CalculationVersion = 1,
                CanonicalRequest = Encoding.UTF8.GetString(Caldaro.Core.Serialization.ToJsonBytes(new PlatformLdsInput { Lds = lds, OutputStem = Path.Combine(Path.GetTempPath(), "A1") }))
            };
        }

        /// <summary>
        /// Creates an ActivationStore credential for a fresh installation id and site key, bound to
        /// the listener's origin. That credential goes into a PlatformApiClient whose only
        /// configured endpoint is the listener.
        /// </summary>
        private static PlatformApiClient Client(TestListener listener)
        {
            var credential = ActivationStore.Create(Guid.NewGuid(), NewSiteKey(), new[] { listener.Origin }).Credential;
            return new PlatformApiClient(new HttpClient(), new EndpointSelector(new[] { new Uri(listener.Origin) }, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60)),
                new FixedCredential { Value = credential }, TimeSpan.FromSeconds(10), new SystemClock());
        }

        /// <summary>
        /// Builds a job status JSON body. The extra text is spliced in just before the closing
        /// brace, so it must start with a comma, as ResultMetadata's output does.
        /// </summary>
        private static string Projection(Guid jobId, string status, string extra = "")
        {
            return "{\"job_id\":\"" + jobId + "\",\"status\":\"" + status + "\",\"accepted_at\":\"2026-01-02T03:04:05Z\",\"poll_after_seconds\":1" + extra + "}";
        }

        /// <summary>
        /// Returns a ,"result":{...} fragment that describes the bundle by its byte length and by
        /// its SHA-256. The hash is the lower-case hex of the bundle itself unless sha is given.
        /// </summary>
        private static string ResultMetadata(byte[] bundle, string sha = null)
        {
            return ",\"result\":{\"media_type\":\"application/zip\",\"byte_length\":" + bundle.Length + ",\"sha256\":\""
                + (sha ?? SourceHex(bundle)) + "\",\"calculation_version\":\"v1\",\"created_at\":\"2026-01-02T03:05:00Z\"}";
        }

        /// <summary>
        /// Hashes the bytes with SHA-256 and formats each of the 32 bytes as two lower-case hex
        /// digits, giving a 64-character string.
        /// </summary>
        private static string SourceHex(byte[] bytes) { return string.Concat(SHA256.Create().ComputeHash(bytes).Select(b => b.ToString("x2"))); }

        /// <summary>
        /// Serves a bundle as a zip body with its exact Content-Length plus hash and
        /// calculation-version headers. The hash is a separate argument so a test can send a header
        /// that disagrees with the body.
        /// </summary>
        private static async Task WriteBundleAsync(HttpListenerContext context, byte[] bundle, string sha)
        {
            context.Response.ContentType = "application/zip";
            context.Response.ContentLength64 = bundle.Length;
            context.Response.AddHeader("x-welnonia-sha256", sha);
            context.Response.AddHeader("x-welnonia-calculation-version", "v1");
            await context.Response.OutputStream.WriteAsync(bundle, 0, bundle.Length);
        }

        /// <summary>
        /// The listener routes by path. A POST to the jobs collection gets 202 accepted, the job
        /// path reports succeeded with result metadata, and the result path streams the bundle. Any
        /// other request is treated as the acknowledgement and its body is captured.
        /// </summary>
        [Fact]
        public async Task JobTravelsFromSubmitThroughPollAndDownloadToAcknowledgement()
        {
            var jobId = Guid.NewGuid();
            byte[] bundle = PipelineTests.Bundle("A1.lds", "JOB=A1\r\nRESULT=1\r\n");
            string submitted = null, acknowledged = null;
            using (var folder = new TempFolder())
            using (var listener = new TestListener(async context =>
            {
                // Reads the body on every route so that the submit and acknowledgement bodies can
                // be captured for the asserts.
                string path = context.Request.Url.AbsolutePath, body = new StreamReader(context.Request.InputStream).ReadToEnd();
                if (context.Request.HttpMethod == "POST" && path == "/api/v1/jobs") { submitted = body; await TestListener.WriteAsync(context, 202, Projection(jobId, "accepted")); }
                else if (path == "/api/v1/jobs/" + jobId) await TestListener.WriteAsync(context, 200, Projection(jobId, "succeeded", ResultMetadata(bundle)));
                else if (path == "/api/v1/jobs/" + jobId + "/result") await WriteBundleAsync(context, bundle, SourceHex(bundle));
                else { acknowledged = body; await TestListener.WriteAsync(context, 200, "{\"job_id\":\"" + jobId + "\",\"outcome\":\"result\",\"acknowledged_at\":\"2026-01-02T03:06:00Z\"}"); }
            }))
            {
                var client = Client(listener);
                var record = Record(jobId, "JOB=A1\r\n");

                var accepted = await client.SubmitAsync(record, CancellationToken.None);
                // Copies the accepted time and status from the submit reply onto the record before
                // the status poll and the later calls use it.
                record.ServerAcceptedAtUtc = accepted.Value.AcceptedAtUtc; record.ServerStatus = accepted.Value.Status;
                var status = await client.GetStatusAsync(record, CancellationToken.None);
                string final = Path.Combine(folder.Path, "a.result");
                // Downloads with final plus .part as the temporary path and final as the
                // destination. The assert on File.ReadAllBytes(final) expects the served bundle to
                // end up byte-for-byte at final.
                var download = await client.DownloadResultAsync(record, status.Value.Result, final + ".part", final, CancellationToken.None);
                var ack = await client.AcknowledgeAsync(record, false, CancellationToken.None);

                Assert.Equal(PlatformApiOutcome.Success, accepted.Outcome);
                Assert.Contains("\"job_id\":\"" + jobId + "\"", submitted);
                // Inside the JSON string the CRLF of the LDS text appears as the escape sequences
                // \r\n, which is why the expected fragment doubles the backslashes.
                Assert.Contains("\"calculation\":{\"contract\":\"lds\",\"version\":1,\"input\":{\"lds\":\"JOB=A1\\r\\n\"", submitted);
                Assert.Equal(PlatformApiOutcome.Success, status.Outcome);
                Assert.Equal(PlatformApiOutcome.Success, download.Outcome);
                Assert.Equal(bundle, File.ReadAllBytes(final));
                Assert.Equal(PlatformApiOutcome.Success, ack.Outcome);
                Assert.Contains("\"outcome\":\"result\"", acknowledged);
            }
        }

        /// <summary>
        /// One listener plays three roles in turn, chosen through mode before each call: a 401
        /// authentication error, a bundle whose hash header differs from the metadata, and a bundle
        /// whose body differs from the hash it claims.
        /// </summary>
        [Fact]
        public async Task RejectedCredentialAndMismatchedResultsAreRefused()
        {
            var jobId = Guid.NewGuid();
            byte[] bundle = PipelineTests.Bundle("A1.lds", "JOB=A1\r\n");
            string mode = null;
            using (var folder = new TempFolder())
            using (var listener = new TestListener(async context =>
            {
                if (mode == "401") await TestListener.WriteAsync(context, 401, "{\"error\":{\"code\":\"authentication_failed\",\"message\":\"Unknown credential.\"}}");
                else if (mode == "header") await WriteBundleAsync(context, bundle, new string('0', 64));
                else
                {
                    // Same length and headers, other bytes.
                    byte[] tampered = (byte[])bundle.Clone();
                    // Flipping the low bit of the middle byte keeps the length equal to
                    // byte_length, so only a hash comparison over the body can detect the change.
                    tampered[tampered.Length / 2] ^= 1;
                    await WriteBundleAsync(context, tampered, SourceHex(bundle));
                }
            }))
            {
                var client = Client(listener);
                var record = Record(jobId, "JOB=A1\r\n");
                // Puts the record directly into the accepted and succeeded state, so the status
                // and download calls can run without a submit.
                record.ServerAcceptedAtUtc = DateTime.UtcNow; record.ServerStatus = "succeeded";
                // Substring(10) removes the ten characters of the leading ,"result": from the
                // fragment, leaving the bare metadata object to deserialize.
                var metadata = Caldaro.Core.Serialization.FromJsonBytes<PlatformResultMetadata>(Encoding.UTF8.GetBytes(ResultMetadata(bundle).Substring(10)));
                string final = Path.Combine(folder.Path, "a.result");

                mode = "401";
                var rejected = await client.GetStatusAsync(record, CancellationToken.None);
                mode = "header";
                // The hash header here disagrees with the metadata hash, and the test expects the
                // error code invalid_result_headers.
                var wrongHeader = await client.DownloadResultAsync(record, metadata, final + ".part", final, CancellationToken.None);
                mode = "body";
                // Here the headers and length match the metadata but the body does not hash to it.
                // The test expects invalid_result, and the File.Exists check below expects that
                // neither failed download leaves a file at final.
                var wrongBody = await client.DownloadResultAsync(record, metadata, final + ".part", final, CancellationToken.None);

                Assert.Equal(PlatformApiOutcome.AuthenticationFailure, rejected.Outcome);
                Assert.Equal("invalid_result_headers", wrongHeader.ErrorCode);
                Assert.Equal("invalid_result", wrongBody.ErrorCode);
                Assert.False(File.Exists(final));
                // A result that is not a lower-case SHA-256 is refused before anything is sent.
                metadata.Sha256 = metadata.Sha256.ToUpperInvariant();
                Assert.Equal("invalid_result_metadata", (await client.DownloadResultAsync(record, metadata, final + ".part", final, CancellationToken.None)).ErrorCode);
            }
        }

        /// <summary>
        /// The handler refuses every GET with 401 until a POST has supplied a credential, and it
        /// logs each call tagged by which secret it carried as bearer. It echoes the posted
        /// installation id and credential back in its replies. The expected call list requires the
        /// runtime to probe the installation with its new credential first and to claim with the
        /// key only after that probe is refused.
        /// </summary>
        [Fact]
        public async Task ActivationChecksItsNewCredentialBeforeClaimingWithTheKey()
        {
            var calls = new List<string>();
            string key = NewSiteKey(), claimedCredential = null, installationId = null;
            using (var folder = new TempFolder())
            using (var listener = new TestListener(async context =>
            {
                // Substring(7) strips the "Bearer " prefix. The call is tagged key when the bearer
                // equals the issued site key and credential otherwise.
                string bearer = context.Request.Headers["Authorization"].Substring(7), body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (calls) calls.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + (bearer == key ? " key" : " credential"));
                if (context.Request.HttpMethod == "GET" && claimedCredential == null)
                {
                    await TestListener.WriteAsync(context, 401, "{\"error\":{\"code\":\"authentication_failed\",\"message\":\"Unknown credential.\"}}");
                    return;
                }
                if (context.Request.HttpMethod == "POST")
                {
                    // Captures the credential and installation id that the runtime posts, so later
                    // GETs succeed and the reply can echo them back.
                    claimedCredential = Regex.Match(body, "\"credential\":\"([^\"]+)\"").Groups[1].Value;
                    installationId = Regex.Match(body, "\"installation_id\":\"([^\"]+)\"").Groups[1].Value;
                }
                // claimedCredential is non-null here because a GET made before any POST has
                // already returned. Both ids are the second dot-separated segment of the key and
                // credential strings.
                await TestListener.WriteAsync(context, context.Request.HttpMethod == "POST" ? 201 : 200, "{\"site_id\":\"" + Guid.Empty.ToString().Replace('0', '1') + "\",\"installation_id\":\"" + installationId
                    + "\",\"activation_key_id\":\"" + key.Split('.')[1] + "\",\"credential_id\":\"" + claimedCredential.Split('.')[1]
                    + "\",\"activated_at\":\"2026-01-02T03:04:05Z\",\"access_enabled\":true,\"access_revision\":1}");
            }))
            using (var runtime = new CaldaroServiceRuntime(folder.Path, ProcessingPolicy.Default, new SystemClock(), new SystemDelay(), new HttpClient(), new UserSecretProtector(),
                testEndpointSelector: new EndpointSelector(new[] { new Uri(listener.Origin) }, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60))))
            {
                await runtime.InitializeAsync(CancellationToken.None);
                await runtime.ActivateAsync(key, CancellationToken.None);

                // Exactly two calls in this order: the GET made with the new credential, then the
                // POST made with the key.
                Assert.Equal(new[] { "GET /api/v1/installation credential", "POST /api/v1/activations key" }, calls);
                Assert.Equal("activated", (await runtime.GetStatusAsync(CancellationToken.None)).ActivationState);

                // An emptied activation file is reported as unreadable activation state.
                File.WriteAllBytes(Path.Combine(folder.Path, ActivationStore.FileName), new byte[0]);
                Assert.Throws<InvalidOperationException>(() => new ActivationStore(folder.Path, new UserSecretProtector()).Read());
            }
        }

        /// <summary>
        /// Builds a signed endpoint directory wrapper. The JSON payload holds the revision and a
        /// single endpoint. It is signed with RSA PKCS#1 v1.5 over SHA-256, with the signed data
        /// being an ASCII domain prefix that ends in a NUL, followed by the payload. The revision
        /// is also the last digit of the issued_at_utc day, so only single-digit revisions give a
        /// well-formed timestamp.
        /// </summary>
        private static byte[] SignedDirectory(RSA key, long revision, string endpoint, bool corruptSignature = false)
        {
            byte[] payload = Encoding.UTF8.GetBytes("{\"kind\":\"caldaro-endpoints\",\"format\":1,\"channel\":\"production\",\"revision\":" + revision
                + ",\"issued_at_utc\":\"2026-01-0" + revision + "T00:00:00Z\",\"endpoints\":[\"" + endpoint + "\"]}");
            byte[] signature = key.SignData(Encoding.ASCII.GetBytes("Caldaro.EndpointDirectory.v1\0").Concat(payload).ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Flipping one bit of the signature keeps the payload well-formed, so only the
            // signature check can reject it.
            if (corruptSignature) signature[10] ^= 1;
            return Encoding.UTF8.GetBytes("{\"key_id\":\"test-key\",\"payload_base64\":\"" + Convert.ToBase64String(payload) + "\",\"signature_base64\":\"" + Convert.ToBase64String(signature) + "\"}");
        }

        /// <summary>
        /// The service starts from revision 1 as its initial document and refreshes from the
        /// listener to revision 2. It is then served a revision 3 with a broken signature, and it
        /// must keep revision 2 and its endpoint.
        /// </summary>
        [Fact]
        public async Task SignedDirectoryReplacesTheEndpointsAndABadSignatureIsRefused()
        {
            using (var key = new RSACryptoServiceProvider(3072))
            using (var folder = new TempFolder())
            {
                // Only the public modulus and exponent go into the validator, under the key id
                // test-key that SignedDirectory writes into the wrapper.
                var parameters = key.ExportParameters(false);
                var validator = new EndpointDocumentValidator("test-key", parameters.Modulus, parameters.Exponent);
                byte[] served = SignedDirectory(key, 2, "https://api2.caldaro-lab.net/");
                using (var listener = new TestListener(async context =>
                {
                    context.Response.ContentType = "application/json";
                    // served is read each time a request arrives, so reassigning it below changes
                    // what the next refresh downloads.
                    await context.Response.OutputStream.WriteAsync(served, 0, served.Length);
                }))
                using (var service = new EndpointDirectoryService(validator, validator.Validate(SignedDirectory(key, 1, "https://api1.caldaro-lab.net/")),
                    new EndpointCache(folder.Path, validator), new HttpClient(), new Uri(listener.Origin + "endpoints.json"), new SystemClock(), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60)))
                {
                    service.Initialize();
                    Assert.True(await service.RefreshOnceAsync(CancellationToken.None));
                    Assert.Equal(new[] { "https://api2.caldaro-lab.net/" }, service.Selector.ConfiguredEndpoints.Select(uri => uri.AbsoluteUri));

                    served = SignedDirectory(key, 3, "https://attacker.caldaro-lab.net/", corruptSignature: true);
                    Assert.False(await service.RefreshOnceAsync(CancellationToken.None));
                    Assert.Equal("invalid_signature", service.Status.ErrorCode);
                    // After the rejected refresh, the status still reports revision 2 as the
                    // accepted document.
                    Assert.Equal(2, service.Status.Accepted.Document.Revision);
                    Assert.Equal(new[] { "https://api2.caldaro-lab.net/" }, service.Selector.ConfiguredEndpoints.Select(uri => uri.AbsoluteUri));
                }
            }
        }
    }
}
