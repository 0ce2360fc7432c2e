/*
 * Decides when a watched source file has stopped changing and then reads it. It also checks
 * captured bytes as strict UTF-8 text and extracts a filename-safe JOB name from LDS text.
 * FileReadinessChecker keeps one observation per path across repeated TryCapture calls. A path is
 * read only after its length and last-write time have stayed the same over enough spaced calls,
 * and the read is confirmed by checking those attributes again afterwards. A successful capture
 * yields a CapturedInput with the bytes and a digest-based identity, or with only the identity and
 * an input_too_large error for oversized files. InputParser and LdsJobName are separate steps: one
 * turns bytes into text, the other reads the JOB key from that text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Caldaro.Core.Runtime;
using Caldaro.Core.Security;

namespace Caldaro.Core.Files
{
    /// <summary>
    /// A source file observed by watcher or startup reconciliation.
    /// </summary>
    public sealed class CapturedInput
    {
        /// <summary>
        /// Values are stored as given. A non-empty errorCode marks a capture that has an identity
        /// but no usable contents, as TryCapture produces for oversized files.
        /// </summary>
        public CapturedInput(string path, SourceIdentity identity, byte[] contents,
            string errorCode = null, string errorMessage = null)
        {
            Path = path;
            Identity = identity;
            Contents = contents;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public string Path { get; private set; }
        public SourceIdentity Identity { get; private set; }
        public byte[] Contents { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool HasCaptureError { get { return !string.IsNullOrEmpty(ErrorCode); } }
    }

    /// <summary>
    /// Waits for a file to be stable before reading it.
    /// 
    /// Each observation records the file length and last-write timestamp.
    /// Subsequent calls compare the current file attributes against the
    /// previous observation. When the file has stayed unchanged for the
    /// required number of observations, the file is read while it is held open.
    /// </summary>
    public sealed class FileReadinessChecker
    {
        private readonly ProcessingPolicy policy;
        /// <summary>
        /// Keyed by the logical path with case-insensitive comparison, so "A.lds" and "a.lds" share
        /// one observation. Entries are added on first sight and removed on success, on
        /// disappearance and on access failure.
        /// </summary>
        private readonly Dictionary<string, Observation> observations
            = new Dictionary<string, Observation>(StringComparer.OrdinalIgnoreCase);

        public FileReadinessChecker(ProcessingPolicy policy)
        {
            this.policy = policy ?? throw new ArgumentNullException("policy");
        }

        /// <summary>
        /// True if the checker currently has any files being observed
        /// (still pending a stabilization decision).
        /// </summary>
        public bool HasCandidates { get { return observations.Count > 0; } }
        /// <summary>
        /// Cleared at the start of every TryCapture call and filled only when that call fails on
        /// path validation or file access, so a false return with a null code means the file is
        /// simply not ready yet.
        /// </summary>
        public string LastFailureCode { get; private set; }

        /// <summary>
        /// Removes all current observations.
        /// </summary>
        public void Reset()
        {
            observations.Clear();
        }

        /// <summary>
        /// Stabilization-then-read cycle. Call this repeatedly (once per
        /// observation tick) for a given path.
        /// 
        /// Returns false until the file is considered stable. Specifically:
        ///   - First call: records the observation; returns false.
        ///   - Subsequent calls while the recorded values still match: returns
        ///     true only when enough time has elapsed since the last observation
        ///     and enough unchanged observations were made, and then reads the
        ///     file; otherwise updates the observation and returns false.
        ///   - If the file is missing: forgets the observation and returns false.
        /// 
        /// On success, returns the file's contents and a source identity
        /// (length, last write, SHA-256 digest).
        /// </summary>
        public bool TryCapture(string path, DateTime observedAtUtc, out CapturedInput captured,
            string accessPath = null)
        {
            captured = null;
            // accessPath lets the file be opened through another route, while validation,
            // observation keys and the returned identity still use path.
            string fileOpenPath = accessPath ?? path;
            LastFailureCode = null;
            FileInfo info;
            try
            {
                WorkPathPolicy.ValidateSourcePath(path);
                // Forgetting the observation means a file that reappears starts counting again
                // from one.
                if (!WorkFile.Exists(fileOpenPath)) { observations.Remove(path); return false; }
                info = new FileInfo(fileOpenPath);
                info.Refresh();
                if (!info.Exists) { observations.Remove(path); return false; }
            }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException || exception is ArgumentException
                || exception is NotSupportedException || exception is InvalidDataException)
            {
                observations.Remove(path);
                // Only an InvalidDataException raised by these checks is reported as an unsafe
                // path; every other exception listed in the filter becomes
                // input_access_unavailable.
                LastFailureCode = exception is InvalidDataException
                    ? "input_unsafe_path" : "input_access_unavailable";
                return false;
            }

            long observedLength = info.Length;
            DateTime observedWriteUtc = info.LastWriteTimeUtc;
            DateTime captureTimeUtc = observedAtUtc.ToUniversalTime();

            Observation previous;
            // Last-write times are compared by raw ticks, so any change, even below a second,
            // restarts the count at one.
            if (!observations.TryGetValue(path, out previous)
                || previous.Length != observedLength
                || previous.LastWriteUtc.Ticks != observedWriteUtc.Ticks)
            {
                // First observation, or the file changed: record and wait.
                observations[path] = new Observation(observedLength, observedWriteUtc,
                    captureTimeUtc, 1);
                return false;
            }

            // A call closer than the configured gap returns without touching the observation, so
            // the gap is measured from the last counted call. Example: with a 2 s gap and 3
            // required observations, calls at 0 s, 1 s, 2 s and 4 s give count 1, no change, count
            // 2 and count 3, and the file is read on the 4 s call.
            if (captureTimeUtc - previous.LastObservedUtc < policy.FileStabilityObservationGap)
                return false;

            var stable = new Observation(observedLength, observedWriteUtc,
                captureTimeUtc, previous.UnchangedObservationCount + 1);
            observations[path] = stable;

            // The raised count is stored before this check, so each spaced, unchanged call moves
            // the file one step closer to being read.
            if (stable.UnchangedObservationCount < policy.RequiredUnchangedObservations)
                return false;

            byte[] contents = null;
            string digest;
            try
            {
                // FileShare.Read admits other readers but no handle with write access while this
                // one is open, so the bytes come from one version of the file.
                using (var input = new FileStream(fileOpenPath, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                {
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        WindowsWorkDirectory.ValidateFileHandle(fileOpenPath, input.SafeFileHandle);
                    // The choice follows the length recorded at stabilization. An oversized file
                    // is hashed in 64 KiB blocks and never held in memory, so its identity can
                    // still be returned alongside the size error.
                    if (stable.Length > policy.MaximumInputFileBytes)
                    {
                        using (var hash = System.Security.Cryptography.SHA256.Create())
                        {
                            byte[] hashBuffer = new byte[65536];
                            int hashRead;
                            while ((hashRead = input.Read(hashBuffer, 0, hashBuffer.Length)) > 0)
                            {
                                NetworkWorkAccess.ThrowIfCancellationRequested();
                                hash.TransformBlock(hashBuffer, 0, hashRead, hashBuffer, 0);
                            }
                            hash.TransformFinalBlock(new byte[0], 0, 0);
                            digest = BitConverter.ToString(hash.Hash).Replace("-", "")
                                .ToLowerInvariant();
                        }
                    }
                    else
                    {
                        using (var loaded = new MemoryStream())
                        {
                            byte[] buffer = new byte[65536];
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                NetworkWorkAccess.ThrowIfCancellationRequested();
                                // Reading stops once the bytes would pass the limit, which can
                                // only happen if the file grew after its length was observed. The
                                // IOException is then reported as input_access_unavailable.
                                if (loaded.Length + read > policy.MaximumInputFileBytes)
                                    throw new IOException("The input changed during capture.");
                                loaded.Write(buffer, 0, read);
                            }
                            contents = loaded.ToArray();
                        }
                        digest = SourceIdentity.FromContents(path, stable.LastWriteUtc, contents).Sha256;
                    }
                    // This check runs after reading but while the handle is still open.
                    if (WorkPathPolicy.IsUnc(fileOpenPath))
                        WindowsWorkDirectory.RequireOnlineSmb(input.SafeFileHandle);
                }
                // After the handle closes, the file is checked again. A changed length or
                // last-write time, or a loaded byte count that differs from the recorded length,
                // means the bytes may belong to another version. The observation then restarts at
                // one with the new attributes, or is dropped if the file is gone.
                if (!WorkFile.Exists(fileOpenPath)) { observations.Remove(path); return false; }
                info.Refresh();
                if (!info.Exists || info.Length != stable.Length
                    || info.LastWriteTimeUtc.Ticks != stable.LastWriteUtc.Ticks
                    || (contents != null && contents.Length != stable.Length))
                {
                    if (info.Exists)
                    {
                        observations[path] = new Observation(info.Length,
                            info.LastWriteTimeUtc, captureTimeUtc, 1);
                    }
                    else observations.Remove(path);
                    return false;
                }
            }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException)
            {
                // Any read or access failure forgets the observation, so the next call starts a
                // fresh stabilization cycle.
                observations.Remove(path);
                LastFailureCode = "input_access_unavailable";
                return false;
            }

            var identity = new SourceIdentity(path, stable.Length, stable.LastWriteUtc, digest);
            // Removing the observation on success means a later call for the same path begins
            // counting again from one.
            observations.Remove(path);
            // An oversized file still returns true, with its computed identity, null contents and
            // the input_too_large code that HasCaptureError exposes.
            captured = stable.Length > policy.MaximumInputFileBytes
                ? new CapturedInput(path, identity, null, "input_too_large",
                    "Input exceeds the configured V1 size limit of "
                    + policy.MaximumInputFileBytes.ToString(CultureInfo.InvariantCulture) + " bytes.")
                : new CapturedInput(path, identity, contents);
            return true;
        }

        /// <summary>
        /// Drops observations for any path not still present in currentPaths.
        /// </summary>
        public void ForgetPathsNotIn(ISet<string> currentPaths)
        {
            // Stale keys are collected first because removing entries while enumerating the Keys
            // collection would throw. Membership is tested with currentPaths' own comparer, not
            // the checker's case-insensitive one.
            var stale = new List<string>();
            foreach (var path in observations.Keys)
            {
                if (!currentPaths.Contains(path)) stale.Add(path);
            }
            foreach (var path in stale) observations.Remove(path);
        }

        /// <summary>
        /// Immutable; a new instance replaces the stored one whenever the count advances or
        /// restarts.
        /// </summary>
        private sealed class Observation
        {
            public Observation(long length, DateTime lastWriteUtc, DateTime lastObservedUtc,
                int count)
            {
                Length = length;
                LastWriteUtc = lastWriteUtc.ToUniversalTime();
                LastObservedUtc = lastObservedUtc.ToUniversalTime();
                UnchangedObservationCount = count;
            }
            public long Length { get; private set; }
            public DateTime LastWriteUtc { get; private set; }
            public DateTime LastObservedUtc { get; private set; }
            public int UnchangedObservationCount { get; private set; }
        }
    }

    /// <summary>
    /// Recognised input encoded as UTF-8. Binary bytes or another text
    /// encoding are rejected without transliteration.
    /// </summary>
    public sealed class InputParseResult
    {
        private InputParseResult(bool success, string text, string errorCode, string errorMessage)
        {
            Success = success;
            Text = text;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public bool Success { get; private set; }
        public string Text { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }

        public static InputParseResult Valid(string text)
        {
            return new InputParseResult(true, text, null, null);
        }

        public static InputParseResult Invalid(string code, string message)
        {
            return new InputParseResult(false, null, code, message);
        }
    }

    /// <summary>
    /// Decodes recognised input as UTF-8 and otherwise leaves it opaque.
    /// </summary>
    public sealed class InputParser
    {
        /// <summary>Hard size limit of 4 MiB for input.</summary>
        public const int MaximumInputBytes = 4 * 1024 * 1024;
        /// <summary>
        /// The second argument makes malformed byte sequences throw DecoderFallbackException
        /// instead of being replaced, which Parse maps to invalid_encoding.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public InputParseResult Parse(byte[] contents)
        {
            if (contents == null) throw new ArgumentNullException("contents");
            // Empty input and input over the limit both return the same input_size code and
            // message.
            if (contents.Length == 0 || contents.Length > MaximumInputBytes)
                return Invalid("input_size", "LDS input must contain at most 4 MiB.");

            string text;
            try { text = StrictUtf8.GetString(contents); }
            catch (DecoderFallbackException)
            {
                return Invalid("invalid_encoding", "LDS input must be valid UTF-8 text for transport to the server.");
            }
            return InputParseResult.Valid(text);
        }

        private static InputParseResult Invalid(string code, string message)
        {
            return InputParseResult.Invalid(code, message);
        }
    }

    internal static class LdsJobName
    {
        /// <summary>
        /// Returns the JOB value, or null with errorCode set. errorCode starts as missing_job_name
        /// and is cleared only on the success path, so every null return carries a code.
        /// </summary>
        internal static string Read(string lds, out string errorCode)
        {
            errorCode = "missing_job_name";
            if (lds == null) return null;
            // U+001A ends the text. Only CR and LF may follow it, otherwise the name is ambiguous.
            // Example: "JOB=A" followed by U+001A and CRLF is read as "JOB=A".
            int terminator = lds.IndexOf('\u001A');
            if (terminator >= 0)
            {
                if (lds.Skip(terminator + 1).Any(c => c != '\r' && c != '\n'))
                {
                    errorCode = "ambiguous_job_name";
                    return null;
                }
                lds = lds.Substring(0, terminator);
            }

            string jobName = null;
            bool found = false;
            // A leading U+FEFF is trimmed so that a byte order mark does not stop the first line's
            // key from matching.
            using (var reader = new StringReader(lds.TrimStart('\uFEFF')))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int separator = line.IndexOf('=');
                    if (separator < 0) continue;
                    // The key is trimmed of spaces and tabs only and compared case-sensitively, so
                    // lines such as "job=X" or "JOBS=X" are skipped.
                    if (line.Substring(0, separator).Trim(' ', '\t') != "JOB") continue;
                    // A second JOB line is ambiguous even when it repeats the same value.
                    if (found)
                    {
                        errorCode = "ambiguous_job_name";
                        return null;
                    }
                    found = true;
                    string[] fields = line.Substring(separator + 1).Split(';');
                    // Fields after the first semicolon must be blank. Example: ` JOB = "A12" ;`
                    // gives the fields `"A12" ` and "" and the name A12, while "JOB=A12;B" is
                    // ambiguous.
                    if (fields.Skip(1).Any(field => field.Trim(' ', '\t').Length != 0))
                    {
                        errorCode = "ambiguous_job_name";
                        return null;
                    }
                    jobName = fields[0].Trim(' ', '\t');
                    // Only one enclosing pair of double quotes is removed, and the inner text is
                    // not trimmed again, so a value with inner spaces later fails IsPortableStem.
                    if (jobName.Length >= 2 && jobName[0] == '"'
                        && jobName[jobName.Length - 1] == '"')
                        jobName = jobName.Substring(1, jobName.Length - 2);
                }
            }
            // An absent, empty or "?" value keeps the missing_job_name code.
            if (string.IsNullOrEmpty(jobName) || jobName == "?") return null;
            if (!IsPortableStem(jobName))
            {
                errorCode = "unsafe_job_name";
                return null;
            }
            errorCode = null;
            return jobName;
        }

        internal static bool IsPortableStem(string value)
        {
            // Allows only ASCII letters, digits, hyphens and underscores, up to the configured
            // length.
            if (string.IsNullOrEmpty(value) || value.Length > WorkPathPolicy.MaximumJobNameLength
                || !value.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                    || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                return false;
            string upper = value.ToUpperInvariant();
            if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL")
                return false;
            // Reserved device names are compared upper-cased. "nul" and "com3" are rejected, while
            // "COM0" and "COM10" pass because the port rule needs exactly four characters ending
            // in 1 to 9.
            return !(upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal)
                || upper.StartsWith("LPT", StringComparison.Ordinal)) && upper[3] >= '1' && upper[3] <= '9');
        }

        internal static string FailureMessage(string code)
        {
            // Any code other than the two named ones, including unsafe_job_name and null, gets the
            // filename message.
            return code == "missing_job_name"
                ? "The LDS JOB identifier is missing. A job name is required for output filenames."
                : code == "ambiguous_job_name"
                    ? "The LDS JOB identifier is ambiguous. Supply one JOB identifier."
                    : "The LDS JOB identifier cannot be used as a filename. Use letters, digits, hyphens or underscores and avoid reserved Windows names.";
        }
    }
}
