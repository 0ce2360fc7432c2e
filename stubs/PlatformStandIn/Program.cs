// STAND-IN, NOT THE PLATFORM. A small working replacement for the remote calculation platform
// that Caldaro's service talks to, written from the client's side of the contract so that the
// service can be run and tested on this machine. It serves http://127.0.0.1:<port>/ and keeps its
// state (issued site keys, activated installations, jobs and result bundles) in a state folder.
//
//   PlatformStandIn.exe serve <port> <state folder>
//   PlatformStandIn.exe issue-key <state folder>      prints a fresh site key and records it
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PlatformStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "serve" && int.TryParse(args[1], out int port))
            {
                using (var stop = new CancellationTokenSource())
                {
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };
                    Console.WriteLine("Platform stand-in listening on http://127.0.0.1:" + port + "/");
                    new Server(args[2]).RunAsync(port, stop.Token).GetAwaiter().GetResult();
                }
                return 0;
            }
            if (args.Length == 2 && args[0] == "issue-key")
            {
                Console.WriteLine(new Server(args[1]).IssueKey());
                return 0;
            }
            Console.Error.WriteLine("usage: PlatformStandIn.exe serve <port> <state folder> | issue-key <state folder>");
            return 2;
        }
    }

    /// <summary>The platform's behaviour; every request is handled under one lock against the saved state.</summary>
    public sealed class Server
    {
        private const string SiteKeyPrefix = "annatar_site.";
        private const string CredentialPrefix = "annatar_installation.";
        private const string ChecksumHeader = "x-welnonia-sha256";
        private const string VersionHeader = "x-welnonia-calculation-version";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        private readonly object gate = new object();
        private readonly string stateFolder;
        private readonly object[] catalogue;

        public Server(string stateFolder)
        {
            this.stateFolder = Path.GetFullPath(stateFolder);
            Directory.CreateDirectory(Path.Combine(this.stateFolder, "results"));
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.json");
            catalogue = (object[])Map(Json.DeserializeObject(File.ReadAllText(path)))["designs"];
        }

        public string IssueKey()
        {
            lock (gate)
            {
                var state = Load();
                var secret = new byte[32];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
                string key = SiteKeyPrefix + Guid.NewGuid().ToString("D") + "." + Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                Map(state["keys"])[key] = new Dictionary<string, object> { { "used_by", null } };
                Save(state);
                return key;
            }
        }

        public async Task RunAsync(int port, CancellationToken cancellationToken)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            listener.Start();
            using (cancellationToken.Register(listener.Stop))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) when (cancellationToken.IsCancellationRequested) { break; }
                    var ignored = Task.Run(() => Handle(context));
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                lock (gate) reply = Route(context.Request.HttpMethod, path, Bearer(context.Request), body);
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidCastException || exception is InvalidOperationException || exception is FormatException || exception is KeyNotFoundException || exception is NullReferenceException)
            {
                reply = Error(400, "invalid_request", "The request could not be read.");
            }
            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                foreach (var header in reply.Headers) response.AddHeader(header.Key, header.Value);
                response.ContentType = reply.ContentType;
                response.ContentLength64 = reply.Body.Length;
                if (context.Request.HttpMethod != "HEAD") response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (HttpListenerException) { }
            catch (IOException) { }
        }

        private Reply Route(string method, string[] path, string bearer, string body)
        {
            var state = Load();
            if (path.Length < 3 || path[0] != "api" || path[1] != "v1") return Error(404, "not_found", "No such resource.");
            if (path[2] == "activations" && path.Length == 3 && method == "POST") return Activate(state, bearer, body);
            var installation = Maps(state["installations"]).FirstOrDefault(item => (string)item["credential"] == bearer);
            if (installation == null) return Error(401, "authentication_failed", "The installation credential is not recognized.");
            if (path[2] == "installation" && path.Length == 3 && method == "GET") return Ok(200, Access(installation));
            if (path[2] == "designs" && path.Length == 3 && (method == "GET" || method == "HEAD")) return Ok(200, new Dictionary<string, object> { { "designs", catalogue } });
            if (path[2] != "jobs") return Error(404, "not_found", "No such resource.");
            if (path.Length == 3 && method == "POST") return Submit(state, installation, body);
            Guid jobId;
            var job = path.Length >= 4 && Guid.TryParse(path[3], out jobId) && Map(state["jobs"]).ContainsKey(jobId.ToString("D")) ? Map(Map(state["jobs"])[jobId.ToString("D")]) : null;
            if (job == null || (string)job["installation_id"] != (string)installation["installation_id"]) return Error(404, "job_not_found", "No such job for this installation.");
            if (path.Length == 4 && method == "GET") { Advance(job); Save(state); return Ok(200, Projection(job)); }
            if (path.Length == 5 && path[4] == "result" && method == "GET") return Result(job);
            if (path.Length == 5 && path[4] == "delivery-ack" && method == "PUT") return Acknowledge(state, job, installation, body);
            return Error(404, "not_found", "No such resource.");
        }

        private Reply Activate(Dictionary<string, object> state, string siteKey, string body)
        {
            var keys = Map(state["keys"]);
            if (siteKey == null || !keys.ContainsKey(siteKey)) return Error(401, "authentication_failed", "The site key is not recognized.");
            var request = Map(Json.DeserializeObject(body));
            string installationId = Guid.Parse((string)request["installation_id"]).ToString("D");
            string credential = (string)request["credential"];
            string[] parts = credential.Split('.');
            Guid credentialId;
            if (!credential.StartsWith(CredentialPrefix, StringComparison.Ordinal) || parts.Length != 3 || !Guid.TryParse(parts[1], out credentialId) || parts[2].Length != 43)
                return Error(400, "invalid_request", "The installation credential is malformed.");
            var key = Map(keys[siteKey]);
            if (key["used_by"] != null && (string)key["used_by"] != installationId) return Error(409, "site_key_already_activated", "This site key already activated another installation.");
            var existing = Maps(state["installations"]).FirstOrDefault(item => (string)item["installation_id"] == installationId);
            if (existing != null)
            {
                return (string)existing["credential"] == credential ? Ok(200, Access(existing))
                    : Error(409, "installation_already_activated", "This installation is already activated with another credential.");
            }
            var installation = new Dictionary<string, object>
            {
                { "site_id", state["site_id"] }, { "installation_id", installationId },
                { "activation_key_id", siteKey.Split('.')[1] }, { "credential_id", credentialId.ToString("D") },
                { "credential", credential }, { "activated_at", Timestamp(DateTime.UtcNow) }, { "access_enabled", true }, { "access_revision", 1 }
            };
            state["installations"] = Maps(state["installations"]).Concat(new[] { installation }).ToArray();
            key["used_by"] = installationId;
            Save(state);
            return Ok(201, Access(installation));
        }

        private static Dictionary<string, object> Access(Dictionary<string, object> installation)
        {
            return new[] { "site_id", "installation_id", "activation_key_id", "credential_id", "activated_at", "access_enabled", "access_revision" }
                .ToDictionary(name => name, name => installation[name]);
        }

        /// <summary>
        /// Takes a job in, idempotently on its id. The LDS is read for real: its JOB record, its
        /// lens name (LNAM) against the catalogue, and its per-eye SPH, CYL, AX and ADD values.
        /// </summary>
        private Reply Submit(Dictionary<string, object> state, Dictionary<string, object> installation, string body)
        {
            var request = Map(Json.DeserializeObject(body));
            string jobId = Guid.Parse((string)request["job_id"]).ToString("D");
            if (Guid.Parse((string)request["installation_id"]).ToString("D") != (string)installation["installation_id"])
                return Error(409, "installation_mismatch", "The job names another installation.");
            var calculation = Map(request["calculation"]);
            if ((string)calculation["contract"] != "lds" || Convert.ToInt32(calculation["version"], CultureInfo.InvariantCulture) != 1)
                return Error(400, "unsupported_calculation", "Only the lds contract, version 1, is offered.");
            string lds = (string)Map(calculation["input"])["lds"];
            string fingerprint = Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes((string)installation["installation_id"] + "\n" + lds)));
            var jobs = Map(state["jobs"]);
            if (jobs.ContainsKey(jobId))
            {
                var known = Map(jobs[jobId]);
                return (string)known["fingerprint"] == fingerprint ? Ok(202, Projection(known))
                    : Error(409, "immutable_conflict", "This job id was already submitted with other content.");
            }
            var records = Records(lds);
            if (records.Count == 0) return Error(400, "invalid_lds", "The LDS holds no records.");
            string jobName = JobName(records);
            if (jobName == null) return Error(400, "invalid_job", "The LDS has no usable JOB record.");
            string[] lensNames = Value(records, "LNAM").Split(';').Select(name => name.Trim()).Where(name => name.Length > 0).ToArray();
            var design = catalogue.Select(Map).FirstOrDefault(item => lensNames.Length > 0 && lensNames.All(name => string.Equals(name, (string)item["name"], StringComparison.OrdinalIgnoreCase)));
            if (design == null) return Error(400, "unsupported_product_name", "The lens name is not a design in the catalogue.");
            string problem;
            var rx = Prescription(records, out problem);
            var job = new Dictionary<string, object>
            {
                { "job_id", jobId }, { "installation_id", installation["installation_id"] }, { "fingerprint", fingerprint }, { "lds", lds }, { "job_name", jobName },
                { "design", design["name"] }, { "algorithm_version", design["algorithm_version"] }, { "original_rx", rx }, { "problem", problem },
                { "status", "accepted" }, { "accepted_at", Timestamp(DateTime.UtcNow) }
            };
            UpdateFeedback(job);
            jobs[jobId] = job;
            Save(state);
            return Ok(202, Projection(job));
        }

        /// <summary>Each status poll moves a job one step: accepted, calculating, then succeeded or terminal_failed.</summary>
        private void Advance(Dictionary<string, object> job)
        {
            string status = (string)job["status"];
            if (status == "accepted") job["status"] = "calculating";
            else if (status == "calculating" && job["problem"] != null)
            {
                job["status"] = "terminal_failed";
                job["failure"] = new Dictionary<string, object> { { "code", "invalid_prescription" }, { "message", job["problem"] }, { "failed_at", Timestamp(DateTime.UtcNow) } };
            }
            else if (status == "calculating")
            {
                byte[] bundle = Bundle(job);
                string id = Key(job);
                File.WriteAllBytes(Path.Combine(stateFolder, "results", id + ".zip"), bundle);
                job["status"] = "succeeded";
                job["result"] = new Dictionary<string, object>
                {
                    { "media_type", "application/zip" }, { "byte_length", bundle.Length }, { "sha256", Hex(SHA256.Create().ComputeHash(bundle)) },
                    { "calculation_version", job["algorithm_version"] }, { "created_at", Timestamp(DateTime.UtcNow) }
                };
            }
            UpdateFeedback(job);
        }

        /// <summary>
        /// The feedback that status replies carry, worked out from the job: each eye's spherical
        /// equivalent, a warning for an eye with an addition on a design that is not progressive, and
        /// the failure once the job has failed. The revision goes up only when the items change.
        /// </summary>
        private void UpdateFeedback(Dictionary<string, object> job)
        {
            var design = catalogue.Select(Map).FirstOrDefault(item => (string)item["name"] == (string)job["design"]);
            bool progressive = design != null && ((object[])design["capabilities"]).Contains("progressive");
            var items = new List<object>();
            foreach (var eye in ((object[])job["original_rx"]).Select(Map))
            {
                string side = (string)eye["eye"], name = side == "R" ? "right" : "left";
                items.Add(Item("information", "spherical_equivalent", "SPHEQ", side, "The spherical equivalent for the " + name + " eye is "
                    + SphericalEquivalent(eye).ToString("0.00", CultureInfo.InvariantCulture) + " D."));
                double addition = Convert.ToDouble(eye["addition_d"], CultureInfo.InvariantCulture);
                if (addition != 0 && !progressive)
                    items.Add(Item("warning", "addition_not_supported", "ADD", side, "An addition of " + addition.ToString("0.00", CultureInfo.InvariantCulture)
                        + " D is given for the " + name + " eye, but " + job["design"] + " is not a progressive design."));
            }
            if (job.ContainsKey("failure")) items.Add(Item("error", (string)Map(job["failure"])["code"], null, null, (string)Map(job["failure"])["message"]));
            var previous = job.ContainsKey("feedback") ? Map(job["feedback"]) : null;
            if (previous != null && Json.Serialize(previous["items"]) == Json.Serialize(items)) return;
            long revision = previous == null ? 1 : Convert.ToInt64(previous["revision"], CultureInfo.InvariantCulture) + 1;
            job["feedback"] = new Dictionary<string, object> { { "revision", revision }, { "items", items }, { "truncated", false } };
        }

        private static Dictionary<string, object> Item(string severity, string code, string tag, string eye, string message)
        {
            var item = new Dictionary<string, object> { { "severity", severity }, { "code", code }, { "message", message } };
            if (tag != null) item["tag"] = tag;
            if (eye != null) item["eye"] = eye;
            return item;
        }

        private static double SphericalEquivalent(Dictionary<string, object> eye)
        {
            return Convert.ToDouble(eye["sphere_d"], CultureInfo.InvariantCulture) + Convert.ToDouble(eye["cylinder_d"], CultureInfo.InvariantCulture) / 2;
        }

        private Dictionary<string, object> Projection(Dictionary<string, object> job)
        {
            var projection = new Dictionary<string, object>
            {
                { "job_id", Key(job) }, { "status", job["status"] }, { "accepted_at", job["accepted_at"] }, { "poll_after_seconds", 1 },
                { "design_name", job["design"] }, { "calculation", new Dictionary<string, object> { { "contract", "lds" }, { "version", 1 } } },
                { "original_rx", job["original_rx"] }
            };
            if (job.ContainsKey("result")) projection["result"] = job["result"];
            if (job.ContainsKey("feedback")) projection["feedback"] = job["feedback"];
            if (job.ContainsKey("failure"))
            {
                var failure = new Dictionary<string, object>(Map(job["failure"]));
                failure["job_id"] = Key(job);
                projection["failure"] = failure;
            }
            return projection;
        }

        private Reply Result(Dictionary<string, object> job)
        {
            if ((string)job["status"] != "succeeded") return Error(409, "result_not_ready", "The job has no result.");
            var result = Map(job["result"]);
            var reply = new Reply { Status = 200, ContentType = "application/zip", Body = File.ReadAllBytes(Path.Combine(stateFolder, "results", Key(job) + ".zip")) };
            reply.Headers[ChecksumHeader] = (string)result["sha256"];
            reply.Headers[VersionHeader] = (string)result["calculation_version"];
            return reply;
        }

        private Reply Acknowledge(Dictionary<string, object> state, Dictionary<string, object> job, Dictionary<string, object> installation, string body)
        {
            var request = Map(Json.DeserializeObject(body));
            string outcome = (string)request["outcome"];
            string expected = (string)job["status"] == "succeeded" ? "result" : (string)job["status"] == "terminal_failed" ? "terminal_failure" : null;
            if (Guid.Parse((string)request["installation_id"]).ToString("D") != (string)installation["installation_id"] || outcome != expected
                || (job.ContainsKey("acknowledged_outcome") && (string)job["acknowledged_outcome"] != outcome))
                return Error(409, "invalid_acknowledgement", "The acknowledgement does not match the job's outcome.");
            if (!job.ContainsKey("acknowledged_at"))
            {
                job["acknowledged_at"] = Timestamp(DateTime.UtcNow);
                job["acknowledged_outcome"] = outcome;
                Save(state);
            }
            return Ok(200, new Dictionary<string, object> { { "job_id", Key(job) }, { "outcome", outcome }, { "acknowledged_at", job["acknowledged_at"] } });
        }

        /// <summary>
        /// The result bundle: one entry "JOB.lds" holding the job's records with its JOB record first,
        /// followed by the design and each eye's spherical equivalent (SPH + CYL/2). Fixed entry
        /// times keep the bytes the same for the same input.
        /// </summary>
        private static byte[] Bundle(Dictionary<string, object> job)
        {
            var records = Records((string)job["lds"]);
            var text = new StringBuilder("JOB=" + job["job_name"] + "\r\n");
            foreach (var record in records.Where(record => record.Key != "JOB")) text.Append(record.Key).Append('=').Append(record.Value).Append("\r\n");
            var eyes = ((object[])job["original_rx"]).Select(Map).ToDictionary(eye => (string)eye["eye"], SphericalEquivalent);
            text.Append("DESIGN=").Append(job["design"]).Append("\r\n");
            text.Append("SPHEQ=").Append(string.Join(";", new[] { "R", "L" }.Select(eye => eyes.ContainsKey(eye) ? eyes[eye].ToString("0.00", CultureInfo.InvariantCulture) : "?"))).Append("\r\n");
            using (var buffer = new MemoryStream())
            {
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    var entry = archive.CreateEntry(job["job_name"] + ".lds", CompressionLevel.Optimal);
                    entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using (var stream = entry.Open())
                    {
                        byte[] bytes = new UTF8Encoding(false).GetBytes(text.ToString());
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                return buffer.ToArray();
            }
        }

        /// <summary>The LABEL=value records of an LDS, in order; text after an end-of-file mark is ignored.</summary>
        private static List<KeyValuePair<string, string>> Records(string lds)
        {
            int end = lds.IndexOf('\u001A');
            return (end >= 0 ? lds.Substring(0, end) : lds).TrimStart('\uFEFF').Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.IndexOf('=') > 0)
                .Select(line => new KeyValuePair<string, string>(line.Substring(0, line.IndexOf('=')).Trim(' ', '\t'), line.Substring(line.IndexOf('=') + 1)))
                .ToList();
        }

        private static string Value(List<KeyValuePair<string, string>> records, string label)
        {
            return records.Where(record => record.Key == label).Select(record => record.Value).FirstOrDefault() ?? "";
        }

        private static string JobName(List<KeyValuePair<string, string>> records)
        {
            var jobs = records.Where(record => record.Key == "JOB").ToArray();
            if (jobs.Length != 1) return null;
            string name = jobs[0].Value.Split(';')[0].Trim(' ', '\t');
            if (name.Length >= 2 && name[0] == '"' && name[name.Length - 1] == '"') name = name.Substring(1, name.Length - 2);
            return name.Length > 0 && name.Length <= 60 && name.All(c => char.IsLetterOrDigit(c) && c < 128 || c == '-' || c == '_') ? name : null;
        }

        /// <summary>
        /// Each eye with a sphere value becomes an original_rx entry (missing CYL, AX and ADD count
        /// as 0). A value that is not a number, an axis outside 0 to 180, or no eye at all makes the
        /// prescription unusable, and problem says why.
        /// </summary>
        private static object[] Prescription(List<KeyValuePair<string, string>> records, out string problem)
        {
            problem = null;
            var eyes = new List<object>();
            string[] names = { "R", "L" };
            for (int side = 0; side < 2; side++)
            {
                string sphere = Side(records, "SPH", side);
                if (sphere.Length == 0) continue;
                var values = new Dictionary<string, object> { { "eye", names[side] } };
                foreach (var field in new[] { new[] { "SPH", "sphere_d" }, new[] { "CYL", "cylinder_d" }, new[] { "AX", "axis_deg" }, new[] { "ADD", "addition_d" } })
                {
                    string text = Side(records, field[0], side);
                    double number = 0;
                    if (text.Length > 0 && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                        problem = field[0] + " for the " + (side == 0 ? "right" : "left") + " eye is not a number.";
                        return new object[0];
                    }
                    values[field[1]] = number;
                }
                double axis = (double)values["axis_deg"];
                if (axis < 0 || axis > 180) { problem = "The axis for the " + (side == 0 ? "right" : "left") + " eye is outside 0 to 180 degrees."; return new object[0]; }
                eyes.Add(values);
            }
            if (eyes.Count == 0) problem = "The LDS gives no sphere value for either eye.";
            return eyes.ToArray();
        }

        private static string Side(List<KeyValuePair<string, string>> records, string label, int side)
        {
            string[] values = Value(records, label).Split(';');
            return (values.Length > side ? values[side] : values.Length == 1 ? values[0] : "").Trim();
        }

        private Dictionary<string, object> Load()
        {
            string path = Path.Combine(stateFolder, "state.json");
            if (File.Exists(path)) return Map(Json.DeserializeObject(File.ReadAllText(path)));
            return new Dictionary<string, object>
            {
                { "site_id", Guid.NewGuid().ToString("D") }, { "keys", new Dictionary<string, object>() },
                { "installations", new object[0] }, { "jobs", new Dictionary<string, object>() }
            };
        }

        private void Save(Dictionary<string, object> state)
        {
            string path = Path.Combine(stateFolder, "state.json");
            File.WriteAllText(path + ".tmp", Json.Serialize(state));
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null); else File.Move(path + ".tmp", path);
        }

        private static string Key(Dictionary<string, object> job)
        {
            return (string)job["job_id"];
        }

        private static string Bearer(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
        }

        private static Dictionary<string, object> Map(object value) { return (Dictionary<string, object>)value; }

        private static IEnumerable<Dictionary<string, object>> Maps(object value) { return ((object[])value).Select(Map); }

        private static string Timestamp(DateTime value) { return value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }

        private static string Hex(byte[] bytes) { return string.Concat(bytes.Select(value => value.ToString("x2", CultureInfo.InvariantCulture))); }

        private static Reply Ok(int status, object value)
        {
            return new Reply { Status = status, ContentType = "application/json", Body = Encoding.UTF8.GetBytes(Json.Serialize(value)) };
        }

        private static Reply Error(int status, string code, string message)
        {
            return Ok(status, new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } } });
        }

        private sealed class Reply
        {
            public int Status;
            public string ContentType;
            public byte[] Body;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        }
    }
}
