/*
 * Stores each job as one JSON record file inside a directory per JobState, keeps request and
 * result bytes in spool directories, and holds an in-memory index of what was loaded at
 * initialization. A single-slot SemaphoreSlim serializes every read and write. It is not
 * reentrant, so TransitionWithinGate, GetEntry, PersistInPlace and AddNew expect the caller to
 * hold it already. Initialization first inspects and applies the recovery plan, then creates the
 * directories and loads every state. A state change writes a validated clone over the job's
 * current file and then moves that file, so a crash in between leaves a record whose delivery
 * stage names its intended state. ValidateRecord holds the per-state rules and is applied on load,
 * before every write and during recovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Caldaro.Core.Files;
using Caldaro.Core.Network;

namespace Caldaro.Core.Jobs
{
    public sealed partial class JobStore
    {
        /// <summary>
        /// The largest accepted record file, 32 MiB (33,554,432 bytes); ReadRecord and ReadIntake
        /// both apply it.
        /// </summary>
        private const long MaximumJobRecordBytes = 32L * 1024L * 1024L;

        /// <summary>
        /// Fixed order in which state directories are created, loaded and scanned. Each state
        /// appears once, so a job file found in two directories is caught as a duplicate id.
        /// </summary>
        private static readonly JobState[] AllStates = new JobState[]
        {
            JobState.Pending,
            JobState.ResultReceived,
            JobState.Publishing,
            JobState.Completed,
            JobState.Failed,
            JobState.NeedsReview,
            JobState.TerminalReceived,
            JobState.TerminalPublishing
        };

        /// <summary>
        /// Admits one holder at a time; every public operation waits here, so queue access is fully
        /// serialized.
        /// </summary>
        private readonly SemaphoreSlim mutationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Every loaded job by id, together with the state directory its file is currently in.
        /// </summary>
        private readonly Dictionary<Guid, JobEntry> jobs = new Dictionary<Guid, JobEntry>();
        /// <summary>
        /// Maps a source identity to its job id, for original jobs only; retries share their
        /// parent's identity and are left out. Intake lookups here keep a source from being queued
        /// twice.
        /// </summary>
        private readonly Dictionary<SourceIdentity, Guid> sourceIndex = new Dictionary<SourceIdentity, Guid>();
        /// <summary>
        /// Reset to false at the start of each initialization, so a failed initialization leaves
        /// the store refusing every call.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Set when an intake commit fails partway; the next EnsureInitialized reruns recovery from
        /// disk instead of trusting memory.
        /// </summary>
        private bool recoveryRequired;

        public JobStore(string localDataDirectory)
        {
            if (string.IsNullOrWhiteSpace(localDataDirectory))
            {
                throw new ArgumentException("A local data directory is required.", "localDataDirectory");
            }

            // GetFullPath resolves a relative directory against the current directory, and every
            // other path below is built on the result.
            LocalDataDirectory = Path.GetFullPath(localDataDirectory);
            JobsDirectory = Path.Combine(LocalDataDirectory, "jobs");
            RequestSpoolDirectory = Path.Combine(LocalDataDirectory, "spool", "requests");
            ResultSpoolDirectory = Path.Combine(LocalDataDirectory, "spool", "results");
            Display = new JobDisplayStore(LocalDataDirectory);
        }

        public string LocalDataDirectory { get; private set; }
        internal JobDisplayStore Display { get; private set; }
        public string JobsDirectory { get; private set; }
        public string RequestSpoolDirectory { get; private set; }
        public string ResultSpoolDirectory { get; private set; }

        public string GetStateDirectory(JobState state)
        {
            return Path.Combine(JobsDirectory, GetDirectoryName(state));
        }

        /// <summary>
        /// Must complete before any other operation; EnsureInitialized throws until it has.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                InitializeWithinGate(cancellationToken);
            }
            finally
            {
                mutationGate.Release();
            }
        }

        /// <summary>
        /// Memory is cleared first, so a throw anywhere below leaves initialized false and no stale
        /// entries behind. The recovery plan is fully inspected before any of its actions run, so
        /// an inconsistency found anywhere stops the process before a file moves. The directories
        /// are created only after recovery, and LoadState then revalidates every record in its
        /// final place.
        /// </summary>
        private void InitializeWithinGate(CancellationToken cancellationToken)
        {
            initialized = false;
            jobs.Clear();
            sourceIndex.Clear();

            RecoveryPlan recovery = InspectRecovery(cancellationToken);
            recovery.Apply(cancellationToken);

            Directory.CreateDirectory(JobsDirectory);
            Directory.CreateDirectory(RequestSpoolDirectory);
            Directory.CreateDirectory(ResultSpoolDirectory);

            foreach (JobState state in AllStates)
            {
                Directory.CreateDirectory(GetStateDirectory(state));
            }

            foreach (JobState state in AllStates)
            {
                LoadState(state);
            }

            initialized = true;
            recoveryRequired = false;
        }

        /// <summary>
        /// Records the intent to archive before the archive work starts. An unknown id throws
        /// KeyNotFoundException from the dictionary indexer. The path is chosen once, and chosen
        /// again with the alternate flag only after a previous attempt ended in
        /// archive_destination_conflict.
        /// </summary>
        internal async Task<JobSnapshot> BeginArchiveAsync(Guid jobId, DateTime now, CancellationToken token)
        {
            await mutationGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                JobEntry entry = jobs[jobId];
                if (!InputArchiver.Eligible(entry.State, entry.Record) || entry.Record.ArchiveCompletedAtUtc.HasValue)
                {
                    throw new JobStoreException("The job is not ready for archiving.");
                }

                JobRecord next = entry.Record.Clone();
                if (next.ArchivePath == null)
                {
                    next.ArchivePath = InputArchiver.PathFor(next, entry.State, false);
                }
                else if (next.ArchiveErrorCode == "archive_destination_conflict")
                {
                    next.ArchivePath = InputArchiver.PathFor(next, entry.State, true);
                }
                // The counter is capped so it never overflows: 999999 becomes 1000000, and 1000000
                // stays 1000000.
                next.ArchiveAttemptCount = Math.Min(next.ArchiveAttemptCount, 999999) + 1;
                next.ArchiveNextAttemptUtc = now.ToUniversalTime();
                next.ArchiveErrorCode = null;
                PersistInPlace(entry, next);
                return CreateSnapshot(entry);
            }
            finally
            {
                mutationGate.Release();
            }
        }

        /// <summary>
        /// Closes the intent set by BeginArchiveAsync. A null errorCode marks the archive complete
        /// at now with no next attempt; any code keeps it open and schedules the next attempt one
        /// minute later, so 10:00 UTC gives 10:01 UTC. The chosen path is kept either way, for
        /// BeginArchiveAsync to reuse or replace.
        /// </summary>
        internal async Task FinishArchiveAttemptAsync(Guid jobId, string errorCode, DateTime now, CancellationToken token)
        {
            await mutationGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                JobEntry entry = jobs[jobId];
                JobRecord next = entry.Record.Clone();
                if (next.ArchivePath == null || next.ArchiveCompletedAtUtc.HasValue)
                {
                    throw new JobStoreException("The archive attempt has no pending intent.");
                }

                next.ArchiveErrorCode = errorCode;
                next.ArchiveCompletedAtUtc = errorCode != null ? (DateTime?)null : now.ToUniversalTime();
                next.ArchiveNextAttemptUtc = errorCode != null
                    ? now.ToUniversalTime().AddMinutes(1d)
                    : (DateTime?)null;
                PersistInPlace(entry, next);
            }
            finally
            {
                mutationGate.Release();
            }
        }

        /// <summary>
        /// Moves ResultReceived to Publishing; destination validation rechecks the result file on
        /// disk before the record moves.
        /// </summary>
        public Task<JobSnapshot> BeginPublishingAsync(Guid jobId, CancellationToken cancellationToken)
        {
            return TransitionAsync(
                jobId,
                JobState.ResultReceived,
                JobState.Publishing,
                record => { record.DeliveryStage = "publishing"; },
                cancellationToken);
        }

        /// <summary>
        /// Moves any active job to NeedsReview and clears its schedule and last-attempt error.
        /// submissionRejected is stored only when the server never accepted the job. A rejected
        /// submission whose review code is credential_blocked fails ValidateRecord, and then
        /// nothing moves.
        /// </summary>
        public async Task<JobSnapshot> RequireReviewAsync(
            Guid jobId,
            string errorCode,
            string errorMessage,
            CancellationToken cancellationToken,
            bool submissionRejected = false)
        {
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureInitialized();

                JobEntry entry;
                if (!jobs.TryGetValue(jobId, out entry))
                {
                    throw new JobStoreException("Unknown job: " + jobId.ToString("D"));
                }

                if (entry.State != JobState.Pending
                    && entry.State != JobState.ResultReceived
                    && entry.State != JobState.Publishing
                    && entry.State != JobState.TerminalReceived
                    && entry.State != JobState.TerminalPublishing)
                {
                    throw new JobStoreException("Job " + jobId.ToString("D")
                        + " cannot move from " + entry.State
                        + " to NeedsReview.");
                }

                return TransitionWithinGate(entry, JobState.NeedsReview, delegate(JobRecord record)
                {
                    record.DeliveryStage = "needs_review";
                    record.SubmissionRejected = submissionRejected && !record.ServerAcceptedAtUtc.HasValue;
                    SetSafeReview(record, errorCode, errorMessage);
                    ClearLastAttemptError(record);
                    record.NextAttemptUtc = null;
                });
            }
            finally
            {
                mutationGate.Release();
            }
        }

        /// <summary>
        /// A null states argument returns every job; otherwise only jobs in the listed states, so
        /// an empty list returns nothing. Ties in AcceptedAtUtc are ordered by JobId, which gives a
        /// stable order.
        /// </summary>
        public async Task<IReadOnlyList<JobSnapshot>> GetJobsAsync(
            IEnumerable<JobState> states,
            CancellationToken cancellationToken)
        {
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                HashSet<JobState> requested = states == null ? null : new HashSet<JobState>(states);
                return jobs.Values
                    .Where(entry => requested == null || requested.Contains(entry.State))
                    .OrderBy(entry => entry.Record.AcceptedAtUtc)
                    .ThenBy(entry => entry.Record.JobId)
                    .Select(CreateSnapshot)
                    .ToList();
            }
            finally
            {
                mutationGate.Release();
            }
        }

        /// <summary>
        /// An unknown id returns null instead of throwing.
        /// </summary>
        public async Task<JobSnapshot> GetJobAsync(Guid jobId, CancellationToken cancellationToken)
        {
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                JobEntry entry;
                return jobs.TryGetValue(jobId, out entry) ? CreateSnapshot(entry) : null;
            }
            finally
            {
                mutationGate.Release();
            }
        }

        private async Task<JobSnapshot> TransitionAsync(
            Guid jobId,
            JobState expectedState,
            JobState destinationState,
            Action<JobRecord> mutation,
            CancellationToken cancellationToken)
        {
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                JobEntry entry = GetEntry(jobId, expectedState);
                return TransitionWithinGate(entry, destinationState, mutation);
            }
            finally
            {
                mutationGate.Release();
            }
        }

        /// <summary>
        /// The mutated clone is validated for the destination first, so a bad change throws before
        /// the disk is touched. The record is then rewritten in its current directory and the file
        /// moved. A crash between the write and the move leaves the new content in the old
        /// directory, which GetInterruptedTransitionDestination recognises by its delivery stage
        /// during recovery. The in-memory entry changes only after the move succeeds.
        /// </summary>
        private JobSnapshot TransitionWithinGate(
            JobEntry entry,
            JobState destinationState,
            Action<JobRecord> mutation)
        {
            JobRecord next = entry.Record.Clone();
            if (mutation != null)
            {
                mutation(next);
            }

            ValidateRecord(next, destinationState, GetRecordPath(destinationState, next.JobId));

            string sourcePath = GetRecordPath(entry.State, next.JobId);
            string destinationPath = GetRecordPath(destinationState, next.JobId);

            // An existing destination file means the directories disagree with memory; the move is
            // refused with the path named, rather than touching another record.
            if (File.Exists(destinationPath))
            {
                throw new JobStoreException("Destination job record already exists: " + destinationPath);
            }

            AtomicFile.WriteOrReplace(sourcePath, Serialization.ToJsonBytes(next));
            File.Move(sourcePath, destinationPath);

            entry.Record = next;
            entry.State = destinationState;

            return CreateSnapshot(entry);
        }

        /// <summary>
        /// Validates for the unchanged state, replaces the file atomically, then swaps the
        /// in-memory record; a validation failure leaves both untouched.
        /// </summary>
        private void PersistInPlace(JobEntry entry, JobRecord record)
        {
            string path = GetRecordPath(entry.State, record.JobId);
            ValidateRecord(record, entry.State, path);
            AtomicFile.WriteOrReplace(path, Serialization.ToJsonBytes(record));
            entry.Record = record;
        }

        /// <summary>
        /// Commits a brand-new record. Validation runs in intake mode, where the captured bytes are
        /// hashed because the request spool does not exist yet. If CommitIntake fails partway, the
        /// job is left out of memory and the store is flagged, so the next call reruns
        /// initialization, which finishes or sets aside the journaled intake.
        /// </summary>
        private JobAcceptance AddNew(JobRecord record, JobState state, byte[] capturedInput)
        {
            if (record.JobId == Guid.Empty || jobs.ContainsKey(record.JobId))
            {
                throw new JobStoreException("Job IDs must be non-empty and unique.");
            }

            // Inputs above InputParser.MaximumInputBytes are refused here, and recovery and
            // retries check spools against the same bound.
            if (capturedInput != null && capturedInput.Length > InputParser.MaximumInputBytes)
            {
                throw new JobStoreException("Captured input exceeds the supported durable intake bound.");
            }
            if (capturedInput != null)
            {
                record.RequestSpoolFile = GetRequestSpoolFileName(record.JobId);
            }

            string recordPath = GetRecordPath(state, record.JobId);
            ValidateRecord(record, state, recordPath, capturedInput, true);
            PopulateJobName(record, capturedInput);
            try
            {
                CommitIntake(record, state, capturedInput);
            }
            catch
            {
                initialized = false;
                recoveryRequired = true;
                throw;
            }

            JobEntry entry = new JobEntry(state, record);
            jobs.Add(record.JobId, entry);
            // Retries share their parent's source identity, so indexing them would collide with
            // the parent.
            if (!record.RetryOfJobId.HasValue)
            {
                sourceIndex.Add(record.GetSourceIdentity(), record.JobId);
            }
            return new JobAcceptance(true, CreateSnapshot(entry));
        }

        /// <summary>
        /// Loads one state directory after recovery has run. Read and validation failures of the
        /// listed kinds are rethrown as JobStoreException naming the file. The file name must be
        /// the job id plus .json, compared case-insensitively. An id or original source identity
        /// already loaded from another state throws, so no job can sit in two directories.
        /// </summary>
        private void LoadState(JobState state)
        {
            string directory = GetStateDirectory(state);
            foreach (string path in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
            {
                JobRecord record;
                string expectedFileName;
                SourceIdentity sourceIdentity;

                try
                {
                    record = ReadRecord(path);
                    ValidateRecord(record, state, path);
                    PopulateJobName(record, null);
                }
                catch (Exception exception)
                    when (exception is IOException
                          || exception is UnauthorizedAccessException
                          || exception is SerializationException
                          || exception is XmlException
                          || exception is JobStoreException
                          || exception is ArgumentException)
                {
                    throw new JobStoreException("Invalid job record at " + path + ". " + exception.Message, exception);
                }

                expectedFileName = GetRecordFileName(record.JobId);
                if (!string.Equals(Path.GetFileName(path), expectedFileName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new JobStoreException("Job record filename does not match its job ID: " + path);
                }

                if (jobs.ContainsKey(record.JobId))
                {
                    throw new JobStoreException("Duplicate job ID found while loading: " + record.JobId.ToString("D"));
                }

                sourceIdentity = record.GetSourceIdentity();
                if (!record.RetryOfJobId.HasValue && sourceIndex.ContainsKey(sourceIdentity))
                {
                    throw new JobStoreException("Duplicate source identity found while loading: " + path);
                }

                jobs.Add(record.JobId, new JobEntry(state, record));
                if (!record.RetryOfJobId.HasValue)
                {
                    sourceIndex.Add(sourceIdentity, record.JobId);
                }
            }
        }

        /// <summary>
        /// Recognises a record whose content was rewritten for a later state but whose move did not
        /// happen, and returns that later state; it returns null when content and directory agree.
        /// Examples: a Pending record holding a result spool name belongs in ResultReceived, a
        /// ResultReceived record with stage publishing belongs in Publishing, and a
        /// publishing-state record with stage completed belongs in Completed.
        /// </summary>
        private static JobState? GetInterruptedTransitionDestination(JobState state, JobRecord record)
        {
            if (state == JobState.Pending && !string.IsNullOrEmpty(record.ResultSpoolFile))
            {
                return JobState.ResultReceived;
            }

            if (state == JobState.Pending
                && string.Equals(record.DeliveryStage, "terminal_failure_received", StringComparison.Ordinal))
            {
                return JobState.TerminalReceived;
            }

            if (state == JobState.Pending && string.Equals(record.DeliveryStage, "failed", StringComparison.Ordinal))
            {
                return JobState.Failed;
            }

            if ((state == JobState.Pending
                    || state == JobState.ResultReceived
                    || state == JobState.Publishing
                    || state == JobState.TerminalReceived
                    || state == JobState.TerminalPublishing)
                && string.Equals(record.DeliveryStage, "needs_review", StringComparison.Ordinal))
            {
                return JobState.NeedsReview;
            }

            if (state == JobState.ResultReceived && string.Equals(record.DeliveryStage, "publishing", StringComparison.Ordinal))
            {
                return JobState.Publishing;
            }

            if (state == JobState.TerminalReceived
                && string.Equals(record.DeliveryStage, "publishing", StringComparison.Ordinal))
            {
                return JobState.TerminalPublishing;
            }

            if ((state == JobState.Publishing || state == JobState.TerminalPublishing)
                && string.Equals(record.DeliveryStage, "completed", StringComparison.Ordinal))
            {
                return JobState.Completed;
            }
            return null;
        }

        /// <summary>
        /// Calls EnsureInitialized itself, so gated callers need no separate check, and throws for
        /// an unknown job or one in a different state.
        /// </summary>
        private JobEntry GetEntry(Guid jobId, JobState expectedState)
        {
            EnsureInitialized();

            JobEntry entry;
            if (!jobs.TryGetValue(jobId, out entry))
            {
                throw new JobStoreException("Unknown job: " + jobId.ToString("D"));
            }

            if (entry.State != expectedState)
            {
                throw new JobStoreException("Job " + jobId.ToString("D") + " is " + entry.State
                     + ", not " + expectedState + ".");
            }

            return entry;
        }

        /// <summary>
        /// Copies the source identity into the record's flat fields. AcceptedAtUtc goes through
        /// ToUniversalTime, which reads an Unspecified kind as local time. Operation and transport
        /// fields are left for the caller to fill in.
        /// </summary>
        private static JobRecord CreateRecord(SourceIdentity source, DateTime acceptedAtUtc, Guid jobId)
        {
            return new JobRecord
            {
                SchemaVersion = JobRecord.CurrentSchemaVersion,
                JobId = jobId,
                AcceptedAtUtc = acceptedAtUtc.ToUniversalTime(),
                SourcePath = source.NormalizedPath,
                SourceLength = source.Length,
                SourceLastWriteUtc = source.LastWriteUtc,
                SourceSha256 = source.Sha256,
                RetryCount = 0
            };
        }

        /// <summary>
        /// The size is checked before reading, so an empty or oversized file is rejected without
        /// loading it. Top-level keys are checked against JobRecord before deserializing.
        /// </summary>
        private static JobRecord ReadRecord(string path)
        {
            long length = new FileInfo(path).Length;
            if (length < 1L || length > MaximumJobRecordBytes)
            {
                throw new JobStoreException("Job record size is invalid: " + path);
            }

            byte[] data = File.ReadAllBytes(path);
            Serialization.ValidateExactTopLevelObjectKeys<JobRecord>(data);
            return Serialization.FromJsonBytes<JobRecord>(data);
        }

        private static void SetSafeError(JobRecord record, string code, string message)
        {
            record.ErrorCode = Sanitize(code, 64, "unspecified_error");
            record.ErrorMessage = Sanitize(message, 512, "An unspecified error occurred.");
        }

        private static void SetSafeReview(JobRecord record, string code, string message)
        {
            record.ReviewCode = Sanitize(code, 64, "needs_review");
            record.ReviewMessage = Sanitize(message, 512, "The job requires operator review.");
        }

        private static void SetLastAttemptError(JobRecord record, string code, string message)
        {
            record.LastAttemptErrorCode = Sanitize(code, 64, "attempt_failed");
            record.LastAttemptErrorMessage = Sanitize(message, 512, "The last processing attempt failed.");
        }

        private static void ClearLastAttemptError(JobRecord record)
        {
            record.LastAttemptErrorCode = null;
            record.LastAttemptErrorMessage = null;
        }

        /// <summary>
        /// Blank input gives the fallback; otherwise the value is trimmed, CR and LF become spaces,
        /// and it is cut to maximumLength characters. For example, "  bad\r\nthing " becomes "bad
        /// thing".
        /// </summary>
        private static string Sanitize(string value, int maximumLength, string fallback)
        {
            string candidate = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            candidate = candidate.Replace('\r', ' ').Replace('\n', ' ');
            return candidate.Length <= maximumLength ? candidate : candidate.Substring(0, maximumLength);
        }

        /// <summary>
        /// The central rule set, applied on load, before every write and during recovery. intake
        /// true marks a new record whose intakeBytes are hashed against its source identity instead
        /// of reading a request spool. Checks run from general fields (schema, operation, identity,
        /// archive progress, retry links, source, schedule, last-attempt pair, calculation
        /// identity, UTC kinds and transport) to the per-state rules in the switch.
        /// </summary>
        private void ValidateRecord(
            JobRecord record,
            JobState state,
            string path,
            byte[] intakeBytes = null,
            bool intake = false)
        {
            if (record == null)
            {
                throw new JobStoreException("Job record is empty: " + path);
            }
            if (record.SchemaVersion != JobRecord.CurrentSchemaVersion)
            {
                throw new JobStoreException("Unsupported job schema version "
                    + record.SchemaVersion + " at " + path);
            }
            if (!JobOperations.IsSupported(record.Operation))
            {
                throw new JobStoreException("Job operation is invalid: " + path);
            }
            if (record.JobId == Guid.Empty || record.AcceptedAtUtc.Kind != DateTimeKind.Utc)
            {
                throw new JobStoreException("Job identity or acceptance timestamp is invalid: " + path);
            }
            if (!InputArchiver.ValidProgress(record, state))
            {
                throw new JobStoreException("Archive progress is invalid: " + path);
            }
            // Retry links: the parent id may be neither empty nor the job itself, and a retry must
            // have a saved input. SubmissionRejected is allowed only on a NeedsReview job that the
            // server never accepted and whose review code is not credential_blocked.
            if (record.RetryOfJobId == Guid.Empty || record.RetryOfJobId == record.JobId
                || (record.RetryOfJobId.HasValue && record.RequestSpoolFile == null)
                || (record.SubmissionRejected
                    && !(state == JobState.NeedsReview && record.ServerAcceptedAtUtc == null
                        && record.ReviewCode != "credential_blocked")))
            {
                throw new JobStoreException("Manual retry metadata is invalid.");
            }
            if (string.IsNullOrWhiteSpace(record.SourcePath)
                || !Path.IsPathRooted(record.SourcePath)
                || record.SourceLength < 0
                || record.SourceLastWriteUtc.Kind != DateTimeKind.Utc
                || !IsLowerHexSha256(record.SourceSha256)
                || record.RetryCount < 0)
            {
                throw new JobStoreException("Source or retry metadata is invalid: " + path);
            }
            // A Pending job that has been retried must know when to try next; other states may
            // drop the schedule.
            if (record.RetryCount > 0 && record.NextAttemptUtc == null && state == JobState.Pending)
            {
                throw new JobStoreException("A retried pending job requires next_attempt_utc: " + path);
            }
            if (record.NextAttemptUtc != null && record.NextAttemptUtc.Value.Kind != DateTimeKind.Utc)
            {
                throw new JobStoreException("next_attempt_utc must be UTC: " + path);
            }

            // The last-attempt code and message must be present together or absent together.
            bool hasLastErrorCode = !string.IsNullOrWhiteSpace(record.LastAttemptErrorCode);
            bool hasLastErrorMessage = !string.IsNullOrWhiteSpace(record.LastAttemptErrorMessage);
            if (hasLastErrorCode != hasLastErrorMessage)
            {
                throw new JobStoreException("Last-attempt metadata is incomplete: " + path);
            }

            if (!string.Equals(record.CalculationContract, record.Operation, StringComparison.Ordinal)
                || record.CalculationVersion != 1)
            {
                throw new JobStoreException("Calculation identity is invalid: " + path);
            }
            ValidateOptionalUtc(record.ServerAcceptedAtUtc, "server_accepted_at_utc", path);
            if (!record.HasValidServerAcceptance())
            {
                throw new JobStoreException("Server acceptance metadata is invalid: " + path);
            }
            ValidateOptionalUtc(record.LastServerCommunicationUtc, "last_server_communication_utc", path);
            ValidateOptionalUtc(record.ResultReceivedAtUtc, "result_received_at_utc", path);
            ValidateOptionalUtc(record.AcknowledgedAtUtc, "acknowledged_at_utc", path);
            ValidateTransportIdentity(record, state, path, intakeBytes, intake);

            switch (state)
            {
                case JobState.Pending:
                    RequireOperationAndCanonicalInput(record, path);
                    RequireNoResult(record, path);
                    RequireDeliveryStage(record, path, "awaiting_submission", "awaiting_server");
                    break;
                case JobState.ResultReceived:
                    RequireOperationAndCanonicalInput(record, path);
                    RequireResult(record, path);
                    RequireDeliveryStage(record, path, "result_received");
                    break;
                case JobState.Publishing:
                    RequireOperationAndCanonicalInput(record, path);
                    RequireResult(record, path);
                    RequireDeliveryStage(record, path, "publishing", "published");
                    break;
                case JobState.Completed:
                    RequireOperationAndCanonicalInput(record, path);
                    // A completed job either delivered a result, which is rechecked on disk, or
                    // published a terminal failure; both cases need the server acknowledgement.
                    if (HasResult(record))
                    {
                        RequireResult(record, path);
                    }
                    else
                    {
                        RequirePlatformTerminal(record, path);
                    }
                    RequireDeliveryStage(record, path, "completed");
                    if (!string.Equals(record.AcknowledgementStage, "acknowledged", StringComparison.Ordinal))
                    {
                        throw new JobStoreException("Completed Platform jobs require a durable acknowledgement: " + path);
                    }
                    break;
                case JobState.Failed:
                    RequireError(record, path);
                    RequireNoResult(record, path);
                    RequireDeliveryStage(record, path, "failed");
                    break;
                case JobState.NeedsReview:
                    RequireReviewMetadata(record, path);
                    if (HasResult(record))
                    {
                        RequireOperationAndCanonicalInput(record, path);
                        // invalid_result_spool marks a review caused by the spool file itself, so
                        // only the result fields are checked and the bad file does not stop
                        // loading.
                        if (string.Equals(record.ReviewCode, "invalid_result_spool", StringComparison.Ordinal))
                        {
                            RequirePlatformResultMetadata(record, path);
                        }
                        else
                        {
                            RequireResult(record, path);
                        }
                    }
                    else if (string.Equals(record.ServerStatus, "terminal_failed", StringComparison.Ordinal))
                    {
                        RequireOperationAndCanonicalInput(record, path);
                        RequirePlatformTerminal(record, path);
                    }
                    else
                    {
                        RequireOperationAndCanonicalInput(record, path);
                        RequireNoResult(record, path);
                    }
                    RequireDeliveryStage(record, path, "needs_review");
                    break;
                case JobState.TerminalReceived:
                    RequireOperationAndCanonicalInput(record, path);
                    RequirePlatformTerminal(record, path);
                    RequireDeliveryStage(record, path, "terminal_failure_received");
                    break;
                case JobState.TerminalPublishing:
                    RequireOperationAndCanonicalInput(record, path);
                    RequirePlatformTerminal(record, path);
                    RequireDeliveryStage(record, path, "publishing", "published");
                    break;
                default:
                    throw new ArgumentOutOfRangeException("state");
            }
        }

        /// <summary>
        /// Checks the fields every Platform record shares. A request spool must carry the exact
        /// name for this job. In intake mode its bytes come from intakeBytes; otherwise the file on
        /// disk must match SourceLength and SourceSha256. A record without a spool is allowed only
        /// as a Failed job validated without intake bytes.
        /// </summary>
        private void ValidateTransportIdentity(
            JobRecord record,
            JobState state,
            string path,
            byte[] intakeBytes,
            bool intake)
        {
            if (record.TransportGeneration != 2)
            {
                throw new JobStoreException("Transport generation is unsupported: " + path);
            }
            if (record.InstallationId == Guid.Empty)
            {
                throw new JobStoreException("Platform jobs require an installation ID: " + path);
            }
            bool pending = string.Equals(record.AcknowledgementStage, "pending", StringComparison.Ordinal);
            bool acknowledged = string.Equals(record.AcknowledgementStage, "acknowledged", StringComparison.Ordinal);
            bool notApplicable = string.Equals(record.AcknowledgementStage, "not_applicable", StringComparison.Ordinal);
            // not_applicable is accepted only for Failed jobs, and the acknowledged stage must
            // appear exactly when AcknowledgedAtUtc is set.
            if ((!pending && !acknowledged && !(state == JobState.Failed && notApplicable))
                || acknowledged != record.AcknowledgedAtUtc.HasValue)
            {
                throw new JobStoreException("Platform acknowledgement metadata is invalid: " + path);
            }
            // The stored endpoint must already be in canonical form; SanitizeEndpoint also throws
            // here if it is not a usable http(s) URI.
            if (!string.IsNullOrEmpty(record.ActiveEndpoint)
                && !string.Equals(record.ActiveEndpoint, SanitizeEndpoint(record.ActiveEndpoint), StringComparison.Ordinal))
            {
                throw new JobStoreException("The active endpoint is not canonical: " + path);
            }
            if (record.ServerAcceptedAtUtc.HasValue && string.IsNullOrWhiteSpace(record.ServerStatus))
            {
                throw new JobStoreException("Server acceptance requires a status: " + path);
            }
            if (!string.IsNullOrEmpty(record.RequestSpoolFile))
            {
                ValidateSpoolFileName(record.RequestSpoolFile, record.JobId, ".input");
                if (intake)
                {
                    if (intakeBytes == null
                        || !record.GetSourceIdentity().Equals(SourceIdentity.FromContents(
                            record.SourcePath, record.SourceLastWriteUtc, intakeBytes)))
                    {
                        throw new JobStoreException("The intake bytes do not match their source identity.");
                    }
                }
                else
                {
                    string spool = GetRequestSpoolPath(record.RequestSpoolFile);
                    // Length is compared before hashing, so a truncated spool is caught without
                    // reading the whole file.
                    if (!File.Exists(spool) || new FileInfo(spool).Length != record.SourceLength)
                    {
                        throw new JobStoreException("The durable request spool is missing or truncated.");
                    }
                    using (FileStream stream = File.OpenRead(spool))
                    {
                        if (SourceIdentity.ComputeSha256Hex(stream) != record.SourceSha256)
                        {
                            throw new JobStoreException("The durable request spool checksum is invalid.");
                        }
                    }
                }

                // A retained Failed record has completed its local terminal
                // outcome; its frozen request may no longer be reachable.
                if (state != JobState.Failed)
                {
                    // The Lds text frozen in the canonical request is re-encoded as UTF-8 and
                    // hashed, so it must reproduce the captured input byte for byte.
                    PlatformLdsInput frozen = LdsOutputBundle.ReadInput(record);
                    using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(frozen.Lds), false))
                    {
                        if (SourceIdentity.ComputeSha256Hex(stream) != record.SourceSha256)
                        {
                            throw new JobStoreException("The frozen request differs from its captured LDS bytes.");
                        }
                    }
                }
            }
            else if (state != JobState.Failed || intakeBytes != null)
            {
                // Reached when there is no spool: a non-Failed job, or an intake that carries
                // bytes, must always have named one.
                throw new JobStoreException("A durable request spool is required: " + path);
            }
        }

        /// <summary>
        /// Reads the frozen input, validates its output stem for this job id and reparses its LDS,
        /// then requires the stored CanonicalRequest to equal a fresh serialization of that input.
        /// </summary>
        private static void RequireOperationAndCanonicalInput(JobRecord record, string path)
        {
            RequireOperationInput(record, path);
            if (!string.Equals(record.CanonicalRequest, CreateCanonicalRequest(record), StringComparison.Ordinal))
            {
                throw new JobStoreException("The canonical request does not match the job input: " + path);
            }
        }

        /// <summary>
        /// Besides the result fields, reopens the spool, checks its length and SHA-256, and
        /// validates the bundle against the job's stem name. ResultReceived, Publishing and
        /// result-bearing Completed records therefore always point at an intact file.
        /// </summary>
        private void RequireResult(JobRecord record, string path)
        {
            RequirePlatformResultMetadata(record, path);

            string resultPath = Path.Combine(ResultSpoolDirectory, record.ResultSpoolFile);
            if (!File.Exists(resultPath) || new FileInfo(resultPath).Length != record.ResultByteLength.Value)
            {
                throw new JobStoreException("The validated result spool is missing or truncated: " + path);
            }
            using (FileStream stream = new FileStream(resultPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!string.Equals(
                    SourceIdentity.ComputeSha256Hex(stream),
                    record.ResultSha256,
                    StringComparison.Ordinal))
                {
                    throw new JobStoreException("The result spool checksum is invalid: " + path);
                }
            }
            using (FileStream stream = File.OpenRead(resultPath))
            {
                LdsOutputBundle.Validate(stream, LdsOutputBundle.StemName(record));
            }
        }

        private static void RequirePlatformResultMetadata(JobRecord record, string path)
        {
            // Reading ResultByteLength.Value is safe only because HasPlatformResultMetadata has
            // just confirmed that all six fields are present.
            if (!HasPlatformResultMetadata(record)
                || record.ResultByteLength.Value < 1L
                || record.ResultByteLength.Value > PlatformMetadata.MaximumResultBytes
                || !string.Equals(record.ResultMediaType, "application/zip", StringComparison.OrdinalIgnoreCase)
                || !IsLowerHexSha256(record.ResultSha256)
                || !PlatformMetadata.SafeText(record.ResultCalculationVersion, 64)
                || !record.ResultReceivedAtUtc.HasValue)
            {
                throw new JobStoreException("Platform result metadata is invalid: " + path);
            }
            ValidateSpoolFileName(record.ResultSpoolFile, record.JobId, ".result");
        }

        /// <summary>
        /// Requires a generation-2 record with ServerStatus terminal_failed, no result fields and
        /// non-blank error fields.
        /// </summary>
        private static void RequirePlatformTerminal(JobRecord record, string path)
        {
            if (record.TransportGeneration != 2
                || !string.Equals(record.ServerStatus, "terminal_failed", StringComparison.Ordinal))
            {
                throw new JobStoreException("Platform terminal metadata is invalid: " + path);
            }
            RequireNoResult(record, path);
            RequireError(record, path);
        }

        private static void RequireNoResult(JobRecord record, string path)
        {
            if (HasPlatformResultMetadata(record))
            {
                throw new JobStoreException("This job state cannot contain a result: " + path);
            }
        }

        private static bool HasResult(JobRecord record)
        {
            return HasPlatformResultMetadata(record);
        }

        /// <summary>
        /// All or nothing over six fields: 0 present means no result, 6 means a result, and
        /// anything in between, such as a spool name without a hash, throws. Every caller that asks
        /// whether a result exists therefore also rejects half-written result fields.
        /// </summary>
        private static bool HasPlatformResultMetadata(JobRecord record)
        {
            int present = (string.IsNullOrEmpty(record.ResultMediaType) ? 0 : 1)
                + (record.ResultByteLength == null ? 0 : 1)
                + (string.IsNullOrEmpty(record.ResultSha256) ? 0 : 1)
                + (string.IsNullOrEmpty(record.ResultCalculationVersion) ? 0 : 1)
                + (string.IsNullOrEmpty(record.ResultSpoolFile) ? 0 : 1)
                + (record.ResultReceivedAtUtc == null ? 0 : 1);
            if (present != 0 && present != 6)
            {
                throw new JobStoreException("Partial Platform result metadata is not valid.");
            }
            return present == 6;
        }

        private static void RequireDeliveryStage(JobRecord record, string path, params string[] allowed)
        {
            if (!allowed.Any(value => string.Equals(value, record.DeliveryStage, StringComparison.Ordinal)))
            {
                throw new JobStoreException("Delivery stage is invalid for this queue state: " + path);
            }
        }

        private static void ValidateOptionalUtc(DateTime? value, string field, string path)
        {
            if (value.HasValue && value.Value.Kind != DateTimeKind.Utc)
            {
                throw new JobStoreException(field + " must be UTC: " + path);
            }
        }

        private static void RequireOperationInput(JobRecord record, string path)
        {
            PlatformLdsInput input = LdsOutputBundle.ReadInput(record);
            LdsOutputBundle.ValidateOutputStem(input.OutputStem, record.JobId);
            if (!new InputParser().Parse(Encoding.UTF8.GetBytes(input.Lds)).Success)
            {
                throw new JobStoreException("A valid LDS routing envelope is required: " + path);
            }
        }

        private static void RequireError(JobRecord record, string path)
        {
            if (string.IsNullOrWhiteSpace(record.ErrorCode) || string.IsNullOrWhiteSpace(record.ErrorMessage))
            {
                throw new JobStoreException("This job state requires safe error metadata: " + path);
            }
        }

        private static void RequireReviewMetadata(JobRecord record, string path)
        {
            if (string.IsNullOrWhiteSpace(record.ReviewCode) || string.IsNullOrWhiteSpace(record.ReviewMessage))
            {
                throw new JobStoreException("This job state requires safe review metadata: " + path);
            }
        }

        /// <summary>
        /// Exactly 64 characters from 0-9 and a-f; an uppercase digest fails.
        /// </summary>
        private static bool IsLowerHexSha256(string value)
        {
            if (value == null || value.Length != 64)
            {
                return false;
            }
            return value.All(character =>
                (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));
        }

        private string GetRecordPath(JobState state, Guid jobId)
        {
            return Path.Combine(GetStateDirectory(state), GetRecordFileName(jobId));
        }

        private static string GetRecordFileName(Guid jobId)
        {
            return jobId.ToString("D").ToLowerInvariant() + ".json";
        }

        /// <summary>
        /// These names are the on-disk directory names and also the State values written into
        /// intake transactions. Changing one makes recovery reject the existing directories as
        /// unrecognised.
        /// </summary>
        private static string GetDirectoryName(JobState state)
        {
            switch (state)
            {
                case JobState.Pending:
                    return "pending";
                case JobState.ResultReceived:
                    return "result-received";
                case JobState.Publishing:
                    return "publishing";
                case JobState.Completed:
                    return "completed";
                case JobState.Failed:
                    return "failed";
                case JobState.NeedsReview:
                    return "needs-review";
                case JobState.TerminalReceived:
                    return "terminal-received";
                case JobState.TerminalPublishing:
                    return "terminal-publishing";
                default:
                    throw new ArgumentOutOfRangeException("state");
            }
        }

        /// <summary>
        /// Hands over the stored record object. Updates in this class replace the record with a
        /// modified clone instead of changing it, so this class does not alter that object
        /// afterwards.
        /// </summary>
        private static JobSnapshot CreateSnapshot(JobEntry entry)
        {
            return new JobSnapshot(entry.State, entry.Record);
        }

        /// <summary>
        /// Derives JobName from the canonical request when there is one, else from the captured
        /// input, else from the request spool on disk when it is within the input bound. If nothing
        /// readable is found, LdsJobName.Read is called with null text.
        /// </summary>
        private void PopulateJobName(JobRecord record, byte[] capturedInput)
        {
            string text = null;
            if (!string.IsNullOrEmpty(record.CanonicalRequest))
            {
                text = LdsOutputBundle.ReadInput(record).Lds;
            }
            else
            {
                if (capturedInput == null && record.RequestSpoolFile != null)
                {
                    string path = GetRequestSpoolPath(record.RequestSpoolFile);
                    if (new FileInfo(path).Length <= InputParser.MaximumInputBytes)
                    {
                        capturedInput = File.ReadAllBytes(path);
                    }
                }
                if (capturedInput != null)
                {
                    text = new InputParser().Parse(capturedInput).Text;
                }
            }
            record.JobName = LdsJobName.Read(text, out string _);
        }

        /// <summary>
        /// Called first by every gated operation. After a failed intake commit it reruns full
        /// initialization without a cancellation token, so a caller's token cannot stop recovery
        /// halfway. If that throws, the exception reaches the caller and recoveryRequired stays set
        /// for the next call.
        /// </summary>
        private void EnsureInitialized()
        {
            if (recoveryRequired)
            {
                InitializeWithinGate(CancellationToken.None);
            }
            if (!initialized)
            {
                throw new JobStoreException("JobStore must be initialized before use.");
            }
        }

        /// <summary>
        /// A mutable pair of state directory and current record; it is changed only while the gate
        /// is held.
        /// </summary>
        private sealed class JobEntry
        {
            public JobEntry(JobState state, JobRecord record)
            {
                State = state;
                Record = record;
            }

            public JobState State { get; set; }
            public JobRecord Record { get; set; }
        }
    }
}
