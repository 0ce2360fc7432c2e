/*
 * Talks to the platform's HTTP job API to list designs, submit an LDS job, poll its status,
 * acknowledge delivery and download its result file. Each call captures the EndpointSelector's
 * current endpoints and tries them in order, each attempt with its own timeout. It records success
 * or transient failure on the captured selection and moves to the next endpoint only on timeouts,
 * connection errors and retryable statuses. JSON calls share SendJsonAsync, which caps the body
 * size, deserializes it and applies a validator supplied by the caller. The download streams to a
 * temporary file, checks length, SHA-256 and bundle structure, then moves the file to its final
 * path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Caldaro.Core.Files;
using Caldaro.Core.Jobs;
using Caldaro.Core.Runtime;
using Caldaro.Core.Security;

namespace Caldaro.Core.Network
{
    /// <summary>
    /// Keeps no per-call state in fields; each public call captures its own endpoint selection, so
    /// concurrent calls share only the injected HttpClient, selector, credential provider and
    /// clock.
    /// </summary>
    public sealed class PlatformApiClient
    {
        private static readonly string ClientVersion = "Caldaro-Service/" + typeof(PlatformApiClient).Assembly.GetName().Version.ToString(3);
        /// <summary>
        /// Default cap of 64 KiB for job and acknowledgement bodies and for every error body read
        /// by the failure mappers; GetDesignsAsync raises its own limit to 4 MiB.
        /// </summary>
        private const int MaximumJsonResponseBytes = 64 * 1024;
        /// <summary>
        /// Ceiling of 64 MiB on a streamed result, checked alongside the metadata's declared
        /// length, so a large declared length cannot lift it.
        /// </summary>
        private const long MaximumResultBytes = 64L * 1024 * 1024;
        private readonly HttpClient httpClient;
        private readonly EndpointSelector endpointSelector;
        /// <summary>
        /// Read on every request rather than cached here, so a changed credential is picked up by
        /// the next attempt.
        /// </summary>
        private readonly IInstallationCredentialProvider siteKeyProvider;
        /// <summary>
        /// Applies to each endpoint attempt through a linked token source, not to the whole call.
        /// With three endpoints and a 30-second timeout, one call can run about 90 seconds before
        /// it fails.
        /// </summary>
        private readonly TimeSpan timeout;
        private readonly IClock clock;

        /// <summary>
        /// Rejects null dependencies and a zero or negative timeout up front, so the request loops
        /// never need to check them.
        /// </summary>
        public PlatformApiClient(
            HttpClient httpClient,
            EndpointSelector endpointSelector,
            IInstallationCredentialProvider siteKeyProvider,
            TimeSpan timeout,
            IClock clock)
        {
            this.httpClient = httpClient ?? throw new ArgumentNullException("httpClient");
            this.endpointSelector = endpointSelector ?? throw new ArgumentNullException("endpointSelector");
            this.siteKeyProvider = siteKeyProvider ?? throw new ArgumentNullException("siteKeyProvider");
            this.clock = clock ?? throw new ArgumentNullException("clock");
            if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("timeout");
            this.timeout = timeout;
        }

        /// <summary>
        /// Accepts the design list only if it has at most 100 designs, every design passes the
        /// field checks and the names are unique under ordinal comparison. The Any check runs first
        /// and &amp;&amp; short-circuits, so the Select over names never sees a null design. One
        /// bad field rejects the whole list as a protocol failure; bad entries are not filtered
        /// out.
        /// </summary>
        public Task<PlatformApiResult<PlatformDesignList>> GetDesignsAsync(CancellationToken cancellationToken)
        {
            return SendJsonAsync(HttpMethod.Get, "api/v1/designs", null, HttpStatusCode.OK,
                body => Serialization.FromJsonBytes<PlatformDesignList>(body),
                value => value != null && value.Designs != null && value.Designs.Length <= 100 &&
                    !value.Designs.Any(design =>
                        design == null ||
                        !PlatformMetadata.SafeText(design.Name, 128) ||
                        !PlatformMetadata.SafeContract(design.Contract) ||
                        design.Version < 1 ||
                        !PlatformMetadata.SafeText(design.AlgorithmVersion, 64) ||
                        !PlatformMetadata.SafeText(design.InputFormat, 32) ||
                        design.OutputFormats == null ||
                        design.OutputFormats.Length < 1 ||
                        design.OutputFormats.Length > 16 ||
                        design.OutputFormats.Any(format => !PlatformMetadata.SafeText(format, 32)) ||
                        !PlatformMetadata.SafeText(design.Description, 1024) ||
                        design.Capabilities == null ||
                        design.Capabilities.Length > 64 ||
                        design.Capabilities.Any(capability => !PlatformMetadata.SafeText(capability, 128))) &&
                    value.Designs.Select(design => design.Name).Distinct(StringComparer.Ordinal).Count() == value.Designs.Length
                        ? null
                        : "The available-design response is invalid.",
                cancellationToken,
                4 * 1024 * 1024);
        }

        /// <summary>
        /// Validates the record before any task exists, so a bad record makes the call itself throw
        /// ArgumentException. Only 202 Accepted counts as success: a 200 goes to MapFailureAsync
        /// and comes back as a protocol failure. The returned projection must pass
        /// ValidateProjection against the same record.
        /// </summary>
        public Task<PlatformApiResult<PlatformJobProjection>> SubmitAsync(JobRecord record, CancellationToken cancellationToken)
        {
            ValidatePlatformRecord(record);
            var submission = new PlatformJobSubmission
            {
                JobId = record.JobId,
                InstallationId = record.InstallationId,
                ClientVersion = ClientVersion,
                Calculation = new PlatformCalculationSubmission
                {
                    Contract = record.CalculationContract,
                    Version = record.CalculationVersion,
                    Input = LdsOutputBundle.ReadInput(record)
                }
            };
            return SendJsonAsync(
                HttpMethod.Post,
                "api/v1/jobs",
                Serialization.ToJsonBytes(submission),
                HttpStatusCode.Accepted,
                body => OptionalDisplayJson.ReadProjection(body),
                projection => PlatformMetadata.ValidateProjection(projection, record),
                cancellationToken,
                MaximumJsonResponseBytes);
        }

        /// <summary>
        /// Polls one job by its hyphenated GUID (format "D") in the path and expects 200 with a
        /// projection that ValidateProjection accepts for this record.
        /// </summary>
        public Task<PlatformApiResult<PlatformJobProjection>> GetStatusAsync(JobRecord record, CancellationToken cancellationToken)
        {
            ValidatePlatformRecord(record);
            return SendJsonAsync(
                HttpMethod.Get,
                "api/v1/jobs/" + record.JobId.ToString("D", CultureInfo.InvariantCulture),
                null,
                HttpStatusCode.OK,
                body => OptionalDisplayJson.ReadProjection(body),
                projection => PlatformMetadata.ValidateProjection(projection, record),
                cancellationToken,
                MaximumJsonResponseBytes);
        }

        /// <summary>
        /// Sends outcome "result", or "terminal_failure" when terminalFailure is set. The reply
        /// counts only if it echoes the same job id and the exact outcome string and carries a
        /// non-default acknowledgement time. Otherwise the call is a protocol failure even though
        /// the PUT returned 200.
        /// </summary>
        public Task<PlatformApiResult<PlatformAcknowledgementResponse>> AcknowledgeAsync(JobRecord record, bool terminalFailure, CancellationToken cancellationToken)
        {
            ValidatePlatformRecord(record);
            var outcome = terminalFailure ? "terminal_failure" : "result";
            var request = new PlatformAcknowledgementRequest
            {
                InstallationId = record.InstallationId,
                Outcome = outcome
            };
            return SendJsonAsync(
                HttpMethod.Put,
                "api/v1/jobs/" + record.JobId.ToString("D", CultureInfo.InvariantCulture) + "/delivery-ack",
                Serialization.ToJsonBytes(request),
                HttpStatusCode.OK,
                body => Serialization.FromJsonBytes<PlatformAcknowledgementResponse>(body),
                response => response != null &&
                    response.JobId == record.JobId &&
                    string.Equals(response.Outcome, outcome, StringComparison.Ordinal) &&
                    response.AcknowledgedAtUtc != default(DateTime)
                        ? null
                        : "The acknowledgement response did not match the job.",
                cancellationToken,
                MaximumJsonResponseBytes);
        }

        /// <summary>
        /// Goes through temporaryPath first, so finalPath only ever receives bytes whose length and
        /// SHA-256 matched metadata and whose bundle validated. Metadata is checked before any
        /// network or disk work. The endpoint loop follows SendJsonAsync, but header mismatches and
        /// invalid content end the call without failover. Local disk errors return
        /// result_spool_unavailable without marking the endpoint.
        /// </summary>
        public async Task<PlatformApiResult<DownloadedPlatformResult>> DownloadResultAsync(
            JobRecord record,
            PlatformResultMetadata metadata,
            string temporaryPath,
            string finalPath,
            CancellationToken cancellationToken)
        {
            ValidatePlatformRecord(record);
            var metadataFailure = PlatformMetadata.ValidateResultMetadata(metadata);
            if (metadataFailure != null)
            {
                return PlatformApiResult<DownloadedPlatformResult>.Failed(
                    PlatformApiOutcome.ProtocolFailure, null, "invalid_result_metadata", metadataFailure);
            }
            // An existing final file makes a repeated call cheap: if the file still matches
            // metadata and the bundle checks, success is returned without contacting any endpoint.
            // A file that does not match is reported as a conflict and left as it is.
            if (File.Exists(finalPath))
            {
                if (!ValidateExistingBundle(finalPath, metadata, record))
                {
                    return PlatformApiResult<DownloadedPlatformResult>.Failed(
                        PlatformApiOutcome.ProtocolFailure, endpointSelector.LastHealthyEndpoint,
                        "conflicting_result_spool", "The durable result spool conflicts with server metadata.");
                }
                return PlatformApiResult<DownloadedPlatformResult>.Succeeded(
                    CreateDownloadedResult(finalPath, metadata), endpointSelector.LastHealthyEndpoint);
            }

            PlatformApiResult<DownloadedPlatformResult> lastFailure = null;
            var selection = endpointSelector.Capture(clock.UtcNow);
            var endpoints = selection.Endpoints;
            // With nothing available, the failure carries the selector's next availability delay
            // so the caller knows how long to wait.
            if (endpoints.Count == 0)
            {
                endpointSelector.ReportAllUnavailable();
                return PlatformApiResult<DownloadedPlatformResult>.Failed(
                    PlatformApiOutcome.TransientFailure, endpointSelector.LastHealthyEndpoint,
                    "endpoint_cooldown", "All configured endpoints are cooling down.",
                    endpointSelector.GetNextAvailabilityDelay(clock.UtcNow));
            }
            // Caller cancellation is checked before each attempt and propagates as
            // OperationCanceledException rather than becoming a failure result.
            foreach (var endpoint in endpoints)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An endpoint the captured selection no longer reports as current is skipped; if
                // every endpoint is skipped, no attempt is made and lastFailure stays null.
                if (!selection.IsCurrent(endpoint)) continue;
                var requestUri = new Uri(endpoint, "api/v1/jobs/" + record.JobId.ToString("D", CultureInfo.InvariantCulture) + "/result");
                HttpRequestMessage request;
                try
                {
                    // A credential read or format error ends the whole call as an authentication
                    // failure, because every other endpoint would be sent the same credential.
                    request = CreateRequest(HttpMethod.Get, requestUri, null);
                }
                catch (Exception exception) when (IsCredentialException(exception))
                {
                    return CredentialFailure<DownloadedPlatformResult>(endpoint);
                }
                using (request)
                using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // The linked token fires on caller cancellation or after the timeout. The
                    // catch filters below tell the two apart by checking the caller's own token,
                    // so only the timeout becomes a transient failure while caller cancellation
                    // propagates.
                    timeoutSource.CancelAfter(timeout);
                    HttpResponseMessage response;
                    try
                    {
                        // ResponseHeadersRead returns once headers arrive, so the headers can be
                        // checked before the body is streamed, and the body read stays under the
                        // same timeout token.
                        response = await httpClient.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            timeoutSource.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        selection.MarkTransientFailure(endpoint, clock.UtcNow);
                        lastFailure = TransientDownloadFailure(endpoint, "request_timeout", "The result request timed out.");
                        continue;
                    }
                    catch (HttpRequestException)
                    {
                        selection.MarkTransientFailure(endpoint, clock.UtcNow);
                        lastFailure = TransientDownloadFailure(endpoint, "connection_failure", "The endpoint could not be reached.");
                        continue;
                    }
                    using (response)
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            if (IsTransientStatus(response.StatusCode))
                            {
                                var transient = await MapTransientFailureAsync<DownloadedPlatformResult>(
                                    response, endpoint, timeoutSource.Token, cancellationToken).ConfigureAwait(false);
                                // A suspension code from a retryable status is a definite answer
                                // from a reachable endpoint. It is recorded as success for
                                // endpoint health and returned without trying other endpoints.
                                if (string.Equals(transient.ErrorCode, "organization_suspended", StringComparison.Ordinal))
                                {
                                    selection.MarkSuccess(endpoint, clock.UtcNow);
                                    return transient;
                                }
                                selection.MarkTransientFailure(endpoint, clock.UtcNow);
                                lastFailure = transient;
                                continue;
                            }
                            // Any other status that is not 200, such as 401 or 404, is final and
                            // is not retried on another endpoint.
                            return await MapFailureAsync<DownloadedPlatformResult>(
                                response, endpoint, timeoutSource.Token, cancellationToken).ConfigureAwait(false);
                        }
                        // Length, media type, checksum and calculation-version headers must agree
                        // with metadata before anything is written to disk.
                        var responseFailure = ValidateResultHeaders(response, metadata);
                        if (responseFailure != null)
                        {
                            return PlatformApiResult<DownloadedPlatformResult>.Failed(
                                PlatformApiOutcome.ProtocolFailure, endpoint,
                                "invalid_result_headers", responseFailure);
                        }
                        try
                        {
                            // StreamResultAsync opens with FileMode.CreateNew, which fails on an
                            // existing file, so any temporary file left by an earlier attempt is
                            // removed first.
                            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                            await StreamResultAsync(response.Content, temporaryPath, metadata, timeoutSource.Token).ConfigureAwait(false);
                            using (var bundle = File.OpenRead(temporaryPath))
                            {
                                // The bundle is validated from the temporary copy, so a
                                // structurally bad file never reaches finalPath.
                                LdsOutputBundle.Validate(bundle, LdsOutputBundle.StemName(record));
                            }
                            // The commit comes before MarkSuccess, so if the move throws
                            // IOException the call reports result_spool_unavailable and the
                            // endpoint is not marked healthy.
                            CommitResultFile(temporaryPath, finalPath, metadata);
                            selection.MarkSuccess(endpoint, clock.UtcNow);
                            return PlatformApiResult<DownloadedPlatformResult>.Succeeded(
                                CreateDownloadedResult(finalPath, metadata), endpoint);
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            DeleteTemporary(temporaryPath);
                            selection.MarkTransientFailure(endpoint, clock.UtcNow);
                            lastFailure = TransientDownloadFailure(endpoint, "response_timeout", "The result response timed out.");
                            continue;
                        }
                        catch (HttpRequestException)
                        {
                            DeleteTemporary(temporaryPath);
                            selection.MarkTransientFailure(endpoint, clock.UtcNow);
                            lastFailure = TransientDownloadFailure(endpoint, "connection_failure", "The result stream was interrupted.");
                            continue;
                        }
                        catch (InvalidDataException exception)
                        {
                            // Overrun, truncation, checksum mismatch and bundle errors are
                            // protocol failures; the exception message is flattened to one line of
                            // at most 256 characters.
                            DeleteTemporary(temporaryPath);
                            return PlatformApiResult<DownloadedPlatformResult>.Failed(
                                PlatformApiOutcome.ProtocolFailure, endpoint,
                                "invalid_result", SafeText(exception.Message, 256, "The result could not be validated."));
                        }
                        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                        {
                            // Disk errors are treated as local and retryable later. This includes
                            // DirectoryNotFoundException from a missing spool directory and a
                            // rethrown move failure. The endpoint is left unmarked and no other
                            // endpoint is tried.
                            DeleteTemporary(temporaryPath);
                            return PlatformApiResult<DownloadedPlatformResult>.Failed(
                                PlatformApiOutcome.TransientFailure, endpoint,
                                "result_spool_unavailable", "The protected local result spool is unavailable.");
                        }
                    }
                }
            }
            // Reached only when every endpoint was skipped or failed transiently. lastFailure is
            // the most recent transient failure, or a generic endpoint_unavailable result when no
            // attempt was made.
            endpointSelector.ReportAllUnavailable();
            return lastFailure ?? TransientDownloadFailure(endpointSelector.LastHealthyEndpoint, "endpoint_unavailable", "No configured endpoint was available.");
        }

        /// <summary>
        /// deserialize turns the capped body into T, and validate returns null for an acceptable
        /// value or a message that becomes a protocol failure. Only the exact expectedStatus is
        /// read as a success body; any other status goes to the transient or final failure mappers.
        /// maximumResponseBytes caps only the success body; error bodies use the 64 KiB default.
        /// </summary>
        private async Task<PlatformApiResult<T>> SendJsonAsync<T>(
            HttpMethod method,
            string relativePath,
            byte[] requestBody,
            HttpStatusCode expectedStatus,
            Func<byte[], T> deserialize,
            Func<T, string> validate,
            CancellationToken cancellationToken,
            int maximumResponseBytes = MaximumJsonResponseBytes)
        {
            PlatformApiResult<T> lastFailure = null;
            var selection = endpointSelector.Capture(clock.UtcNow);
            var endpoints = selection.Endpoints;
            // With no endpoint available, the selector is told that all endpoints are unavailable,
            // and the failure carries the delay until one is expected back.
            if (endpoints.Count == 0)
            {
                endpointSelector.ReportAllUnavailable();
                return PlatformApiResult<T>.Failed(
                    PlatformApiOutcome.TransientFailure, endpointSelector.LastHealthyEndpoint,
                    "endpoint_cooldown", "All configured endpoints are cooling down.",
                    endpointSelector.GetNextAvailabilityDelay(clock.UtcNow));
            }

            foreach (var endpoint in endpoints)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!selection.IsCurrent(endpoint)) continue;
                var requestUri = new Uri(endpoint, relativePath);
                HttpRequestMessage request;
                try
                {
                    request = CreateRequest(method, requestUri, requestBody);
                }
                catch (Exception exception) when (IsCredentialException(exception))
                {
                    return CredentialFailure<T>(endpoint);
                }
                using (request)
                using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeoutSource.CancelAfter(timeout);
                    HttpResponseMessage response;
                    try
                    {
                        response = await httpClient.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            timeoutSource.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        selection.MarkTransientFailure(endpoint, clock.UtcNow);
                        lastFailure = PlatformApiResult<T>.Failed(
                            PlatformApiOutcome.TransientFailure, endpoint, "request_timeout", "The endpoint request timed out.");
                        continue;
                    }
                    catch (HttpRequestException exception)
                    {
                        selection.MarkTransientFailure(endpoint, clock.UtcNow);
                        lastFailure = PlatformApiResult<T>.Failed(
                            PlatformApiOutcome.TransientFailure, endpoint, "connection_failure", "The endpoint could not be reached.");
                        // Only this connection-failure path attaches a ConnectionDiagnostic;
                        // timeouts and interrupted bodies do not.
                        lastFailure.ConnectionDiagnostic = ConnectionFailureDiagnostics.Describe(exception);
                        continue;
                    }
                    using (response)
                    {
                        if (response.StatusCode == expectedStatus)
                        {
                            byte[] responseBody;
                            try
                            {
                                responseBody = await ReadLimitedAsync(response.Content, timeoutSource.Token, maximumResponseBytes).ConfigureAwait(false);
                                var value = deserialize(responseBody);
                                var validationFailure = validate(value);
                                // A response that decodes but fails validation is returned at once
                                // as a protocol failure, without marking the endpoint healthy or
                                // trying the next one.
                                if (validationFailure != null)
                                {
                                    return PlatformApiResult<T>.Failed(
                                        PlatformApiOutcome.ProtocolFailure, endpoint, "invalid_response", validationFailure);
                                }
                                selection.MarkSuccess(endpoint, clock.UtcNow);
                                return PlatformApiResult<T>.Succeeded(value, endpoint);
                            }
                            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                            {
                                selection.MarkTransientFailure(endpoint, clock.UtcNow);
                                lastFailure = PlatformApiResult<T>.Failed(
                                    PlatformApiOutcome.TransientFailure, endpoint, "request_timeout", "The endpoint response timed out.");
                                continue;
                            }
                            catch (Exception exception) when (exception is HttpRequestException || (exception is IOException && !(exception is InvalidDataException)))
                            {
                                selection.MarkTransientFailure(endpoint, clock.UtcNow);
                                lastFailure = PlatformApiResult<T>.Failed(
                                    PlatformApiOutcome.TransientFailure, endpoint, "connection_failure",
                                    "The endpoint response was interrupted.");
                                continue;
                            }
                            catch (Exception exception) when (
                                exception is SerializationException ||
                                exception is XmlException ||
                                exception is InvalidDataException)
                            {
                                return PlatformApiResult<T>.Failed(
                                    PlatformApiOutcome.ProtocolFailure,
                                    endpoint,
                                    "invalid_response",
                                    "The endpoint response could not be validated.");
                            }
                        }
                        // A JSON call is retried on the next endpoint for 5xx, 408 and 429 only,
                        // with the organization_suspended code as the exception below.
                        if (IsTransientStatus(response.StatusCode))
                        {
                            var transient = await MapTransientFailureAsync<T>(
                                response, endpoint, timeoutSource.Token, cancellationToken).ConfigureAwait(false);
                            if (string.Equals(transient.ErrorCode, "organization_suspended", StringComparison.Ordinal))
                            {
                                selection.MarkSuccess(endpoint, clock.UtcNow);
                                return transient;
                            }
                            selection.MarkTransientFailure(endpoint, clock.UtcNow);
                            lastFailure = transient;
                            continue;
                        }
                        // A non-retryable status ends the call without failover, including an
                        // unexpected 2xx such as 200 when 202 was expected.
                        return await MapFailureAsync<T>(response, endpoint, timeoutSource.Token, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            endpointSelector.ReportAllUnavailable();
            return lastFailure ?? PlatformApiResult<T>.Failed(
                PlatformApiOutcome.TransientFailure, endpointSelector.LastHealthyEndpoint,
                "endpoint_unavailable", "No configured endpoint was available.");
        }

        /// <summary>
        /// Builds a new message for each attempt because HttpClient rejects sending the same
        /// HttpRequestMessage twice. The credential must pass ActivationStore.IsCredential;
        /// otherwise InvalidOperationException is thrown, which IsCredentialException maps to
        /// credential_unavailable. Each attempt also gets a new correlation id, so failover retries
        /// can be told apart.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod method, Uri requestUri, byte[] body)
        {
            var siteKey = siteKeyProvider.GetInstallationCredential();
            Guid keyId;
            if (!ActivationStore.IsCredential(siteKey, out keyId))
            {
                throw new InvalidOperationException("The protected installation credential is invalid.");
            }
            var request = new HttpRequestMessage(method, requestUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", siteKey);
            request.Headers.UserAgent.ParseAdd(ClientVersion);
            request.Headers.Add("x-correlation-id", Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture));
            // Content-Type application/json is set only when there is a body; GET requests carry
            // no content.
            if (body != null)
            {
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            return request;
        }

        /// <summary>
        /// Default text names the numeric status, for example "The endpoint returned HTTP 418.",
        /// and a JSON error body read under the 64 KiB cap replaces code and message. 401 and 403
        /// keep the fixed authentication_failed text but still attach the parsed feedback. 400,
        /// 404, 409 and 410 become permanent failures, and every other status becomes a protocol
        /// failure.
        /// </summary>
        private static async Task<PlatformApiResult<T>> MapFailureAsync<T>(
            HttpResponseMessage response,
            Uri endpoint,
            CancellationToken cancellationToken,
            CancellationToken callerCancellationToken)
        {
            ServerRequestFeedback feedback = null;
            var code = "unexpected_status";
            var message = "The endpoint returned HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ".";
            if (HasJsonContentType(response.Content))
            {
                try
                {
                    var body = await ReadLimitedAsync(response.Content, cancellationToken).ConfigureAwait(false);
                    feedback = OptionalDisplayJson.ReadError(body);
                    code = feedback.Error.Code;
                    message = feedback.Error.Message;
                }
                catch (OperationCanceledException) when (!callerCancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception exception) when (
                    exception is SerializationException ||
                    exception is XmlException ||
                    exception is InvalidDataException ||
                    exception is IOException ||
                    exception is HttpRequestException)
                {
                    // The documented status has no trustworthy optional display text.
                }
            }

            // A body read stopped by the per-attempt timeout is ignored so the status still maps.
            // Caller cancellation during that read is rethrown here instead of being hidden inside
            // a failure result.
            callerCancellationToken.ThrowIfCancellationRequested();
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                return WithRequestFeedback(
                    PlatformApiResult<T>.Failed(
                        PlatformApiOutcome.AuthenticationFailure, endpoint,
                        "authentication_failed", "Site authentication was rejected."),
                    feedback);
            }
            if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.NotFound ||
                response.StatusCode == HttpStatusCode.Conflict || response.StatusCode == HttpStatusCode.Gone)
            {
                return WithRequestFeedback(
                    PlatformApiResult<T>.Failed(PlatformApiOutcome.PermanentFailure, endpoint, code, message),
                    feedback);
            }
            return WithRequestFeedback(
                PlatformApiResult<T>.Failed(PlatformApiOutcome.ProtocolFailure, endpoint, code, message),
                feedback);
        }

        /// <summary>
        /// Reads the body the same way as MapFailureAsync, but every status maps to a transient
        /// failure carrying the capped Retry-After delay. The JSON code may be
        /// organization_suspended, which both loops return without failover.
        /// </summary>
        private static async Task<PlatformApiResult<T>> MapTransientFailureAsync<T>(
            HttpResponseMessage response,
            Uri endpoint,
            CancellationToken cancellationToken,
            CancellationToken callerCancellationToken)
        {
            ServerRequestFeedback feedback = null;
            var code = "server_unavailable";
            var message = "The endpoint returned a retryable response.";
            if (HasJsonContentType(response.Content))
            {
                try
                {
                    var body = await ReadLimitedAsync(response.Content, cancellationToken).ConfigureAwait(false);
                    feedback = OptionalDisplayJson.ReadError(body);
                    code = feedback.Error.Code;
                    message = feedback.Error.Message;
                }
                catch (OperationCanceledException) when (!callerCancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception exception) when (
                    exception is SerializationException ||
                    exception is XmlException ||
                    exception is InvalidDataException ||
                    exception is IOException ||
                    exception is HttpRequestException)
                {
                    // The documented status has no trustworthy optional display text.
                }
            }
            callerCancellationToken.ThrowIfCancellationRequested();
            return WithRequestFeedback(
                PlatformApiResult<T>.Failed(
                    PlatformApiOutcome.TransientFailure, endpoint, code, message, ReadRetryAfter(response)),
                feedback);
        }

        /// <summary>
        /// Sets the feedback, which may be null, on the same result instance and returns it, so the
        /// mappers can attach it inline.
        /// </summary>
        private static PlatformApiResult<T> WithRequestFeedback<T>(
            PlatformApiResult<T> result,
            ServerRequestFeedback feedback)
        {
            result.RequestFeedback = feedback;
            return result;
        }

        /// <summary>
        /// Returns null when the headers match, otherwise a message. Content-Length must be present
        /// and equal ByteLength, so a response without a declared length is rejected. The whole
        /// Content-Type string, parameters included, is compared case-insensitively with MediaType.
        /// Identity headers may repeat, and one ordinal match per header is enough.
        /// </summary>
        private static string ValidateResultHeaders(HttpResponseMessage response, PlatformResultMetadata metadata)
        {
            if (response.Content == null ||
                !response.Content.Headers.ContentLength.HasValue ||
                response.Content.Headers.ContentLength.Value != metadata.ByteLength ||
                response.Content.Headers.ContentType == null ||
                !string.Equals(response.Content.Headers.ContentType.ToString(), metadata.MediaType, StringComparison.OrdinalIgnoreCase))
            {
                return "Result content headers do not match status metadata.";
            }
            IEnumerable<string> checksum;
            IEnumerable<string> version;
            if (!response.Headers.TryGetValues("x-welnonia-sha256", out checksum) ||
                !response.Headers.TryGetValues("x-welnonia-calculation-version", out version) ||
                !checksum.Any(value => string.Equals(value, metadata.Sha256, StringComparison.Ordinal)) ||
                !version.Any(value => string.Equals(value, metadata.CalculationVersion, StringComparison.Ordinal)))
            {
                return "Result identity headers do not match status metadata.";
            }
            return null;
        }

        /// <summary>
        /// Copies the body to temporaryPath while hashing it with SHA-256, and throws
        /// InvalidDataException on overrun, truncation or checksum mismatch.
        /// </summary>
        private static async Task StreamResultAsync(
            HttpContent content,
            string temporaryPath,
            PlatformResultMetadata metadata,
            CancellationToken cancellationToken)
        {
            // A missing directory throws DirectoryNotFoundException, which DownloadResultAsync
            // reports as result_spool_unavailable.
            var destination = Path.GetDirectoryName(temporaryPath);
            if (string.IsNullOrEmpty(destination) || !Directory.Exists(destination))
            {
                throw new DirectoryNotFoundException("The result spool directory is unavailable.");
            }
            using (var source = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var target = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
            using (var hash = SHA256.Create())
            {
                var buffer = new byte[64 * 1024];
                long received = 0;
                while (true)
                {
                    var count = await ReadResponseBytesAsync(source, buffer, cancellationToken).ConfigureAwait(false);
                    if (count == 0) break;
                    // The bound is checked before the chunk is hashed or written, so the file
                    // never grows past the declared length or 64 MiB. With ByteLength 100000,
                    // reads of 65536 and 34464 bytes pass, and any further byte throws.
                    if (received + count > metadata.ByteLength || received + count > MaximumResultBytes)
                    {
                        throw new InvalidDataException("The result exceeded its declared length.");
                    }
                    hash.TransformBlock(buffer, 0, count, null, 0);
                    await target.WriteAsync(buffer, 0, count, cancellationToken).ConfigureAwait(false);
                    received += count;
                }
                hash.TransformFinalBlock(new byte[0], 0, 0);
                // Fewer bytes than declared means the stream ended early.
                if (received != metadata.ByteLength) throw new InvalidDataException("The result was truncated.");
                // The computed hash is lowercase hex compared ordinally, so metadata.Sha256
                // matches only when written in lowercase.
                if (!string.Equals(ToLowerHex(hash.Hash), metadata.Sha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The result checksum did not match metadata.");
                }
                // Together with WriteThrough, this puts the bytes on disk before the file is
                // closed and moved into place.
                target.Flush(true);
            }
        }

        /// <summary>
        /// File.Move fails with IOException when finalPath already exists. In that case an existing
        /// file with the same length and hash is accepted and the temporary copy dropped; otherwise
        /// the IOException is rethrown.
        /// </summary>
        private static void CommitResultFile(string temporaryPath, string finalPath, PlatformResultMetadata metadata)
        {
            try
            {
                File.Move(temporaryPath, finalPath);
            }
            catch (IOException)
            {
                if (!File.Exists(finalPath) || !ValidateExistingResult(finalPath, metadata)) throw;
                DeleteTemporary(temporaryPath);
            }
        }

        /// <summary>
        /// Size and hash are checked first, so bundle parsing runs only on bytes that match
        /// metadata. Only InvalidDataException becomes false; other read errors propagate to the
        /// caller.
        /// </summary>
        private static bool ValidateExistingBundle(string path, PlatformResultMetadata metadata, JobRecord record)
        {
            if (!ValidateExistingResult(path, metadata)) return false;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    LdsOutputBundle.Validate(stream, LdsOutputBundle.StemName(record));
                }
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// The length test comes first so a file that cannot match is never hashed.
        /// </summary>
        private static bool ValidateExistingResult(string path, PlatformResultMetadata metadata)
        {
            if (!File.Exists(path)) return false;
            if (new FileInfo(path).Length != metadata.ByteLength) return false;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var hash = SHA256.Create())
            {
                return string.Equals(ToLowerHex(hash.ComputeHash(stream)), metadata.Sha256, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Reports only the file name, not the spool path, with the remaining fields taken from
        /// metadata.
        /// </summary>
        private static DownloadedPlatformResult CreateDownloadedResult(string finalPath, PlatformResultMetadata metadata)
        {
            return new DownloadedPlatformResult(Path.GetFileName(finalPath), metadata.ByteLength, metadata.Sha256, metadata.MediaType, metadata.CalculationVersion);
        }

        private static PlatformApiResult<DownloadedPlatformResult> TransientDownloadFailure(
            Uri endpoint, string code, string message, TimeSpan? retryAfter = null)
        {
            return PlatformApiResult<DownloadedPlatformResult>.Failed(PlatformApiOutcome.TransientFailure, endpoint, code, message, retryAfter);
        }

        /// <summary>
        /// 503, 408 and 429 are retryable here; 400 and 404 are not.
        /// </summary>
        private static bool IsTransientStatus(HttpStatusCode status)
        {
            var code = (int)status;
            return code >= 500 || status == HttpStatusCode.RequestTimeout || code == 429;
        }

        /// <summary>
        /// Only the delta form of Retry-After is used, capped at five minutes, so 900 seconds
        /// becomes 300. The date form, or no header, yields null.
        /// </summary>
        private static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
        {
            if (response.Headers.RetryAfter == null) return null;
            if (response.Headers.RetryAfter.Delta.HasValue)
            {
                var delta = response.Headers.RetryAfter.Delta.Value;
                return delta > TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5) : delta;
            }
            return null;
        }

        /// <summary>
        /// Enforces two limits: a declared Content-Length above the cap is rejected before reading,
        /// and an undeclared or understated length is caught while copying. With the 64 KiB
        /// default, a declared 70000-byte body fails at once, and an undeclared one fails as soon
        /// as the total would pass 65536 bytes. Missing content is also InvalidDataException.
        /// </summary>
        private static async Task<byte[]> ReadLimitedAsync(HttpContent content, CancellationToken cancellationToken, int maximumResponseBytes = MaximumJsonResponseBytes)
        {
            if (content == null) throw new InvalidDataException("The response body is missing.");
            if (content.Headers.ContentLength.HasValue && content.Headers.ContentLength.Value > maximumResponseBytes)
            {
                throw new InvalidDataException("The JSON response is too large.");
            }
            using (var source = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var target = new MemoryStream())
            {
                var buffer = new byte[4096];
                while (true)
                {
                    var read = await ReadResponseBytesAsync(source, buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0) return target.ToArray();
                    if (target.Length + read > maximumResponseBytes) throw new InvalidDataException("The JSON response is too large.");
                    target.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>
        /// Reads one chunk under the given token. The registration disposes the stream on
        /// cancellation, so a read that ignores the token is unblocked. Any listed error while the
        /// token is cancelled becomes OperationCanceledException for that token, and other
        /// IOExceptions become HttpRequestException, which callers treat as an interrupted
        /// connection.
        /// </summary>
        private static async Task<int> ReadResponseBytesAsync(
            Stream source, byte[] buffer, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (cancellationToken.Register(source.Dispose))
            {
                try
                {
                    var read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                    // Checked again after the read, so a read that completes after cancellation is
                    // taken neither as data nor as end of stream.
                    cancellationToken.ThrowIfCancellationRequested();
                    return read;
                }
                catch (Exception exception) when (
                    cancellationToken.IsCancellationRequested &&
                    (exception is IOException || exception is ObjectDisposedException ||
                     exception is HttpRequestException || exception is OperationCanceledException))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                catch (IOException exception)
                {
                    throw new HttpRequestException("The response stream was interrupted.", exception);
                }
            }
        }

        /// <summary>
        /// Compares only the media type, so "application/json; charset=utf-8" also qualifies.
        /// </summary>
        private static bool HasJsonContentType(HttpContent content)
        {
            return content != null && content.Headers.ContentType != null &&
                string.Equals(content.Headers.ContentType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Covers the InvalidOperationException that CreateRequest throws for a bad credential,
        /// plus cryptographic, I/O and access errors raised while obtaining it.
        /// </summary>
        private static bool IsCredentialException(Exception exception)
        {
            return exception is InvalidOperationException ||
                exception is CryptographicException ||
                exception is IOException ||
                exception is UnauthorizedAccessException;
        }

        private static PlatformApiResult<T> CredentialFailure<T>(Uri endpoint)
        {
            return PlatformApiResult<T>.Failed(
                PlatformApiOutcome.AuthenticationFailure, endpoint,
                "credential_unavailable", "The protected installation credential is unavailable or invalid.");
        }

        /// <summary>
        /// Two characters per byte, high nibble first: 0xAB becomes "ab", and a 32-byte SHA-256
        /// becomes 64 characters.
        /// </summary>
        private static string ToLowerHex(byte[] bytes)
        {
            var chars = new char[bytes.Length * 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                chars[i * 2] = "0123456789abcdef"[bytes[i] >> 4];
                chars[i * 2 + 1] = "0123456789abcdef"[bytes[i] & 0xf];
            }
            return new string(chars);
        }

        /// <summary>
        /// Null or blank input gives fallback; other input is trimmed, has CR, LF and tab replaced
        /// with spaces and is cut to maximumLength, so "bad\nzip" becomes "bad zip".
        /// </summary>
        private static string SafeText(string value, int maximumLength, string fallback)
        {
            var safe = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            safe = safe.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            return safe.Length <= maximumLength ? safe : safe.Substring(0, maximumLength);
        }

        /// <summary>
        /// Delete errors are swallowed so that cleanup cannot replace the failure being reported; a
        /// leftover file is removed before the next download writes.
        /// </summary>
        private static void DeleteTemporary(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException)
            {
                // The temporary file is non-authoritative.
            }
            catch (UnauthorizedAccessException)
            {
                // The temporary file is non-authoritative.
            }
        }

        /// <summary>
        /// Accepts only transport-generation-2 LDS jobs at calculation version 1 with non-empty
        /// ids, server acceptance and a canonical request. The public methods that are not async
        /// call this before returning a task, so they throw directly. In DownloadResultAsync the
        /// exception is instead stored in the returned task.
        /// </summary>
        private static void ValidatePlatformRecord(JobRecord record)
        {
            if (record == null ||
                record.JobId == Guid.Empty ||
                record.InstallationId == Guid.Empty ||
                record.TransportGeneration != 2 ||
                !string.Equals(record.Operation, JobOperations.Lds, StringComparison.Ordinal) ||
                !string.Equals(record.CalculationContract, JobOperations.Lds, StringComparison.Ordinal) ||
                record.CalculationVersion != 1 ||
                !record.HasValidServerAcceptance() ||
                string.IsNullOrEmpty(record.CanonicalRequest))
            {
                throw new ArgumentException("A valid LDS job is required.", "record");
            }
        }
    }
}
