/*
 * Keeps display metadata for each job (design name, calculation, original prescription, server
 * feedback and the last request error) as one JSON file per job id under the local data directory.
 * Records that fail to save are held in memory. Capture merges an update and/or a request outcome
 * into the latest known record, validates it and writes it. Read prefers the in-memory record and
 * otherwise loads the file, checking its size, field types, identity and invariants. Read, Capture
 * and TryPrune each try a single lock without waiting and report busy instead of blocking.
 * TryPrune deletes files for jobs outside the recent history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Caldaro.Core.Network;
using Caldaro.Core.Security;

namespace Caldaro.Core.Jobs
{
    [DataContract]
    internal sealed class JobDisplayRecord
    {
        [DataMember(Name = "schema_version", Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; } = 1;
        [DataMember(Name = "job_id", Order = 2, IsRequired = true)]
        public Guid JobId { get; set; }
        [DataMember(Name = "installation_id", Order = 3, IsRequired = true)]
        public Guid InstallationId { get; set; }
        [DataMember(Name = "observed_at_utc", Order = 4, IsRequired = true)]
        public DateTime ObservedAtUtc { get; set; }
        [DataMember(Name = "design_name", Order = 5, EmitDefaultValue = false)]
        public string DesignName { get; set; }
        [DataMember(Name = "calculation", Order = 6, EmitDefaultValue = false)]
        public PlatformCalculationIdentity Calculation { get; set; }
        [DataMember(Name = "original_rx", Order = 7, EmitDefaultValue = false)]
        public EyeRxSummary[] OriginalRx { get; set; }
        [DataMember(Name = "feedback", Order = 8, EmitDefaultValue = false)]
        public ServerFeedbackSnapshot Feedback { get; set; }
        [DataMember(Name = "feedback_state", Order = 9, IsRequired = true)]
        public string FeedbackState { get; set; } = "missing";
        [DataMember(Name = "feedback_at_utc", Order = 10, EmitDefaultValue = false)]
        public DateTime? FeedbackAtUtc { get; set; }
        [DataMember(Name = "details_unavailable", Order = 11, IsRequired = true)]
        public bool DetailsUnavailable { get; set; }
        [DataMember(Name = "request_error", Order = 12, EmitDefaultValue = false)]
        public ApiError RequestError { get; set; }

        /// <summary>
        /// Checks a record against the job and installation it is expected to belong to; both ids
        /// must be non-empty. It also checks the cross-field rules: the feedback timestamp is
        /// present exactly when feedback is, "missing" only without feedback, and "available",
        /// "retained" and "conflict" only with it. "invalid" allows either case. All timestamps
        /// must have Utc kind.
        /// </summary>
        internal bool IsValid(Guid jobId, Guid installationId)
        {
            if (SchemaVersion != 1 || JobId != jobId || jobId == Guid.Empty
                || InstallationId != installationId || installationId == Guid.Empty
                || ObservedAtUtc == default(DateTime) || ObservedAtUtc.Kind != DateTimeKind.Utc
                || (DesignName != null && !PlatformMetadata.SafeText(DesignName, 128))
                || (Calculation != null && (!PlatformMetadata.SafeContract(Calculation.Contract)
                    || Calculation.Version < 1))
                || (OriginalRx != null && !OptionalDisplayJson.ValidRx(OriginalRx))
                || (Feedback != null && !Feedback.IsValid())
                || FeedbackAtUtc.HasValue != (Feedback != null)
                || (FeedbackAtUtc.HasValue && FeedbackAtUtc.Value.Kind != DateTimeKind.Utc)
                || !IsFeedbackState(FeedbackState) || (FeedbackState == "missing" && Feedback != null)
                || ((FeedbackState == "available" || FeedbackState == "retained"
                    || FeedbackState == "conflict") && Feedback == null)
                || (RequestError != null && (!ServerFeedbackSnapshot.IsToken(RequestError.Code, 64)
                    || !ServerFeedbackSnapshot.IsMessage(RequestError.Message, 512))))
            {
                return false;
            }
            return true;
        }

        internal static bool IsFeedbackState(string value)
        {
            return value == "missing" || value == "available" || value == "retained"
                || value == "invalid" || value == "conflict";
        }
    }

    /// <summary>
    /// CacheState is "saved" for a file record, "missing", "invalid" or "busy". For an unsaved
    /// in-memory entry it is whatever Capture stored, "invalid" or "write_failed".
    /// </summary>
    internal sealed class JobDisplayView
    {
        internal JobDisplayRecord Record;
        internal string CacheState;
    }

    internal sealed class JobDisplayStore
    {
        internal const int MaximumRecordBytes = 65536;
        internal const int MaximumUnsavedEntries = 256;
        internal string DirectoryPath { get; private set; }
        private readonly object gate = new object();
        /// <summary>
        /// Holds records whose last Capture failed, keyed by job id. They take priority over the
        /// file in Read and as the merge base in Capture until a later Capture writes successfully.
        /// </summary>
        private readonly Dictionary<Guid, JobDisplayView> unsaved = new Dictionary<Guid, JobDisplayView>();

        internal JobDisplayStore(string localDataDirectory)
        {
            DirectoryPath = Path.Combine(localDataDirectory, MachineDataSecurity.OptionalDisplayDirectoryName);
        }

        internal JobDisplayView Read(JobRecord job)
        {
            // TryEnter has no timeout, so a concurrent call returns busy at once. The lock is
            // reentrant for the thread that holds it.
            if (!Monitor.TryEnter(gate))
                return new JobDisplayView { CacheState = "busy" };
            try
            {
                JobDisplayView memory;
                if (unsaved.TryGetValue(job.JobId, out memory))
                    return Clone(memory);
                JobDisplayRecord value = ReadFile(job.JobId, job.InstallationId);
                return new JobDisplayView
                {
                    Record = value,
                    CacheState = value == null ? "missing" : "saved"
                };
            }
            catch (Exception exception) when (IsCacheFailure(exception))
            {
                return new JobDisplayView { CacheState = "invalid" };
            }
            finally { Monitor.Exit(gate); }
        }

        internal string Capture(JobRecord job, JobDisplayUpdate update, DateTime observedAtUtc,
            ServerRequestFeedback request = null)
        {
            if (!Monitor.TryEnter(gate)) return "display_cache_busy";
            JobDisplayRecord next = null;
            try
            {
                JobDisplayView memory;
                // An unsaved record replaces the file contents as the base for the merge, because
                // it holds the latest values. Only without one is the file read; a corrupt file
                // then throws, next stays null and the failure is reported as "invalid".
                if (unsaved.TryGetValue(job.JobId, out memory) && memory.Record != null)
                    next = Clone(memory).Record;
                else next = ReadFile(job.JobId, job.InstallationId);
                // Without a usable base the job starts from an empty record whose defaults are
                // schema version 1 and feedback state "missing".
                next = next ?? new JobDisplayRecord { JobId = job.JobId, InstallationId = job.InstallationId };
                next.ObservedAtUtc = observedAtUtc.ToUniversalTime();
                if (update != null)
                {
                    next.DesignName = update.DesignName;
                    next.Calculation = update.Calculation == null
                        ? null
                        : new PlatformCalculationIdentity
                        {
                            Contract = update.Calculation.Contract,
                            Version = update.Calculation.Version
                        };
                    next.OriginalRx = CloneRx(update.OriginalRx);
                    // Details count as unavailable when the update marks them invalid or lacks any
                    // of the three values. Every update replaces them, so a later complete update
                    // clears the flag.
                    next.DetailsUnavailable = update.InvalidDetails || update.DesignName == null
                        || update.Calculation == null || update.OriginalRx == null;
                    ApplyFeedback(next, update.Feedback, update.InvalidFeedback, observedAtUtc);
                    // An update clears an earlier request error; a request passed in the same call
                    // sets it again below.
                    next.RequestError = null;
                }
                if (request != null)
                {
                    next.RequestError = new ApiError
                    {
                        Code = request.Error.Code,
                        Message = request.Error.Message
                    };
                    // Comparing a nullable id with a Guid is false when the id is null, so
                    // feedback is accepted only from a response naming this job. A null id
                    // supplies no feedback without marking it invalid, while a different id marks
                    // it invalid.
                    var accepted = request.JobId == job.JobId ? request.Feedback : null;
                    var invalid = request.InvalidFeedback
                        || (request.JobId.HasValue && request.JobId.Value != job.JobId);
                    ApplyFeedback(next, accepted, invalid, observedAtUtc);
                }
                if (!next.IsValid(job.JobId, job.InstallationId))
                    throw new InvalidDataException("Display metadata is invalid.");
                var bytes = Serialization.ToJsonBytes(next);
                if (bytes.Length > MaximumRecordBytes)
                    throw new InvalidDataException("Display metadata exceeds its storage bound.");
                ValidateDirectory();
                MachineDataSecurity.EnsureProtectedDirectory(DirectoryPath);
                // The unsaved entry is removed only after both the write and the protection
                // succeed.
                AtomicFile.WriteOrReplace(PathFor(job.JobId), bytes);
                MachineDataSecurity.ProtectMachineFile(PathFor(job.JobId));
                unsaved.Remove(job.JobId);
                return null;
            }
            catch (Exception exception) when (IsCacheFailure(exception))
            {
                // When the map is full and this job is not in it, one other entry, the first the
                // dictionary enumerates, is dropped to keep at most 256 entries.
                if (unsaved.Count >= MaximumUnsavedEntries && !unsaved.ContainsKey(job.JobId))
                    unsaved.Remove(unsaved.Keys.First());
                // next is null only if reading the base failed, which is recorded as invalid.
                // Otherwise the state is write_failed, and the merged record is kept only if it
                // passes IsValid.
                unsaved[job.JobId] = new JobDisplayView
                {
                    Record = next != null && next.IsValid(job.JobId, job.InstallationId) ? next : null,
                    CacheState = next == null ? "invalid" : "write_failed"
                };
                return next == null ? "display_cache_invalid" : "display_cache_write_failed";
            }
            finally { Monitor.Exit(gate); }
        }

        /// <summary>
        /// Feedback state rules, in which "conflict" stays in place until a newer revision arrives.
        /// Example with stored revision 3: receiving 2 gives retained; receiving a different 3
        /// gives conflict; receiving 4 replaces the feedback, sets its time and gives available.
        /// Invalid input sets invalid, and no input gives missing or retained depending on whether
        /// feedback is stored.
        /// </summary>
        private static void ApplyFeedback(JobDisplayRecord next, ServerFeedbackSnapshot received,
            bool invalid, DateTime observedAtUtc)
        {
            if (invalid)
            {
                if (next.FeedbackState != "conflict")
                    next.FeedbackState = "invalid";
                return;
            }
            if (received == null)
            {
                if (next.FeedbackState != "conflict")
                    next.FeedbackState = next.Feedback == null ? "missing" : "retained";
                return;
            }
            if (!received.IsValid())
            {
                if (next.FeedbackState != "conflict")
                    next.FeedbackState = "invalid";
                return;
            }
            // A newer revision replaces stored feedback even after a conflict, which is the only
            // way out of that state.
            if (next.Feedback == null || received.Revision > next.Feedback.Revision)
            {
                next.Feedback = received.Clone();
                next.FeedbackAtUtc = observedAtUtc.ToUniversalTime();
                next.FeedbackState = "available";
                return;
            }
            if (received.Revision < next.Feedback.Revision)
            {
                if (next.FeedbackState != "conflict") next.FeedbackState = "retained";
                return;
            }
            // An identical revision refreshes the timestamp unless a conflict is already recorded.
            if (!next.Feedback.Same(received)) next.FeedbackState = "conflict";
            else if (next.FeedbackState != "conflict")
            {
                next.FeedbackState = "available";
                next.FeedbackAtUtc = observedAtUtc.ToUniversalTime();
            }
        }

        /// <summary>
        /// Returns null only when the file or its directory is absent. Every other problem throws,
        /// and callers map it to an invalid cache state.
        /// </summary>
        private JobDisplayRecord ReadFile(Guid jobId, Guid installationId)
        {
            ValidateDirectory();
            string path = PathFor(jobId);
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            // An entry that is a directory or a reparse point is rejected rather than followed.
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new InvalidDataException("Display cache entry is redirected.");
            // FileShare.Delete lets other handles delete or rename the file while this read is
            // open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete))
            {
                // Sizes from 1 to 65536 bytes are accepted, matching the bound Capture applies
                // before writing.
                if (stream.Length < 1 || stream.Length > MaximumRecordBytes)
                    throw new InvalidDataException("Display cache size is invalid.");
                var bytes = new byte[(int)stream.Length];
                for (int offset = 0; offset < bytes.Length;)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    // EndOfStreamException derives from IOException, so a file truncated during
                    // the read counts as a cache failure.
                    if (read == 0) throw new EndOfStreamException();
                    offset += read;
                }
                // Keys and JSON value types are checked before deserialization. IsValid then
                // rejects a file whose ids name another job or installation.
                Serialization.ValidateExactTopLevelObjectKeys<JobDisplayRecord>(bytes);
                if (!ValidStoredTypes(bytes))
                    throw new InvalidDataException("Display cache field types are invalid.");
                JobDisplayRecord record = Serialization.FromJsonBytes<JobDisplayRecord>(bytes);
                if (!record.IsValid(jobId, installationId))
                    throw new InvalidDataException("Display cache identity or content is invalid.");
                return record;
            }
        }

        /// <summary>
        /// Checks the JSON value type of each field: the root is an object, schema_version is an
        /// integer, ids, observed time and state are strings, and details_unavailable is a boolean.
        /// The fields written only when non-default are checked by shape when present.
        /// </summary>
        private static bool ValidStoredTypes(byte[] bytes)
        {
            var root = OptionalDisplayJson.ReadValue(bytes);
            return OptionalDisplayJson.TypeIs(root, "object")
                && OptionalDisplayJson.IntegerField(root, "schema_version")
                && OptionalDisplayJson.FieldsAre(root, "string", "job_id", "installation_id",
                    "observed_at_utc", "feedback_state")
                && OptionalDisplayJson.FieldsAre(root, "boolean", "details_unavailable")
                && new[] { "design_name", "calculation", "original_rx", "feedback" }.All(key =>
                    OptionalDisplayJson.OptionalField(root, key,
                        value => OptionalDisplayJson.DisplayShape(key, value)))
                && OptionalDisplayJson.OptionalField(root, "feedback_at_utc",
                    value => OptionalDisplayJson.TypeIs(value, "string"))
                && OptionalDisplayJson.OptionalField(root, "request_error", value =>
                    OptionalDisplayJson.TypeIs(value, "object")
                    && OptionalDisplayJson.FieldsAre(value, "string", "code", "message"));
        }

        /// <summary>
        /// An absent directory is accepted here. An existing path must be a real directory and not
        /// a reparse point; Capture calls EnsureProtectedDirectory after this check.
        /// </summary>
        private void ValidateDirectory()
        {
            try
            {
                var attributes = File.GetAttributes(DirectoryPath);
                if ((attributes & FileAttributes.Directory) == 0
                    || (attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Display cache directory is invalid.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Returns false when the lock is busy or any job could not be pruned. A failure for one
        /// job does not stop the loop over the rest.
        /// </summary>
        internal bool TryPrune(IEnumerable<JobSnapshot> jobs, DateTime now)
        {
            if (!Monitor.TryEnter(gate)) return false;
            bool complete = true;
            try
            {
                ValidateDirectory();
                foreach (var job in jobs.Where(item => !RecentJobProjector.InHistory(item, now)))
                {
                    try
                    {
                        // Reading first confirms that the file parses and belongs to this job and
                        // installation. An invalid file throws, stays in place and marks the prune
                        // incomplete, and its unsaved entry is kept.
                        if (ReadFile(job.Record.JobId, job.Record.InstallationId) != null)
                            File.Delete(PathFor(job.Record.JobId));
                        unsaved.Remove(job.Record.JobId);
                    }
                    catch (Exception exception) when (IsCacheFailure(exception)) { complete = false; }
                }
            }
            catch (Exception exception) when (IsCacheFailure(exception)) { complete = false; }
            finally { Monitor.Exit(gate); }
            return complete;
        }

        private string PathFor(Guid id)
        {
            // The "D" format gives the 36-character hyphenated id, so each file is named like that
            // id plus ".json".
            return Path.Combine(DirectoryPath, id.ToString("D") + ".json");
        }

        /// <summary>
        /// The record is deep-copied by a JSON round trip, so the copy shares no nested objects
        /// with the stored one.
        /// </summary>
        private static JobDisplayView Clone(JobDisplayView value)
        {
            return new JobDisplayView
            {
                CacheState = value.CacheState,
                Record = value.Record == null ? null
                    : Serialization.FromJsonBytes<JobDisplayRecord>(Serialization.ToJsonBytes(value.Record))
            };
        }

        /// <summary>
        /// Copies each prescription entry field by field so the stored record does not share array
        /// elements with the update.
        /// </summary>
        internal static EyeRxSummary[] CloneRx(EyeRxSummary[] values)
        {
            return values == null ? null : values.Select(rx => new EyeRxSummary
            {
                Eye = rx.Eye, Sphere = rx.Sphere, Cylinder = rx.Cylinder,
                Axis = rx.Axis, Addition = rx.Addition
            }).ToArray();
        }

        /// <summary>
        /// Exceptions of these types are caught and reported as cache states. Any other exception
        /// propagates, with the lock still released by the finally blocks.
        /// </summary>
        private static bool IsCacheFailure(Exception exception)
        {
            return exception is InvalidDataException || exception is InvalidOperationException
                || exception is FormatException || exception is OverflowException
                || exception is IOException
                || exception is UnauthorizedAccessException
                || exception is SerializationException
                || exception is System.Xml.XmlException
                || exception is System.Security.SecurityException
                || exception is ArgumentException;
        }
    }
}
