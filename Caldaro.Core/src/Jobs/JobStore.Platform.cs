/*
 * Drives Platform jobs through the queue. New captured LDS input is accepted as Pending, or stored
 * at once as a Failed rejection. Later steps record server acceptance and status polls, a result
 * or terminal failure, publishing, acknowledgement and completion. The file also covers retries,
 * the resumption of credential-blocked reviews and the manual resubmission of failed jobs. Updates
 * take mutationGate, clone the stored JobRecord and change the clone, then either persist it in
 * its current state directory or move it to another one, so a throw during the change or its
 * validation leaves disk and memory as they were. A publishing job must be marked published, then
 * acknowledged, then completed, and ValidateRetryRelationships checks at recovery that every retry
 * points at a retryable parent that no other retry claims.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Files;
using Caldaro.Core.Network;

namespace Caldaro.Core.Jobs
{
    public sealed partial class JobStore
    {
        /// <summary>
        /// Checks run in a fixed order. Input that does not parse throws, while parseable input
        /// with no usable job name, or whose name cannot form a valid output stem, is stored as a
        /// Failed job. When the same source identity is already recorded, the result is accepted
        /// false with the existing job's snapshot, so handing over identical bytes again for the
        /// same path and timestamp creates nothing new.
        /// </summary>
        public async Task<JobAcceptance> AcceptPlatformPendingAsync(
            SourceIdentity source,
            byte[] capturedInput,
            string outputDirectory,
            DateTime acceptedAtUtc,
            Guid jobId,
            Guid installationId,
            CancellationToken cancellationToken)
        {
            if (source == null) { throw new ArgumentNullException("source"); }
            if (capturedInput == null) { throw new ArgumentNullException("capturedInput"); }
            InputParser parser = new InputParser();
            InputParseResult parsed = parser.Parse(capturedInput);
            if (!parsed.Success)
            {
                // Structurally invalid bytes are treated as a caller error, not as a stored
                // rejection.
                throw new ArgumentException("Valid LDS input is required.", "capturedInput");
            }
            string errorCode;
            // LdsJobName.Read returns null on failure and reports why through errorCode; that code
            // becomes both the stored error code and, through FailureMessage, the stored message.
            string jobName = LdsJobName.Read(parsed.Text, out errorCode);
            if (jobName == null)
            {
                // RejectPlatformInputAsync acquires mutationGate on its own, so it must be awaited
                // before this method enters the gate; SemaphoreSlim is not reentrant and calling
                // it from inside would wait forever.
                return await RejectPlatformInputAsync(source, capturedInput, acceptedAtUtc, jobId,
                    installationId, errorCode, LdsJobName.FailureMessage(errorCode), cancellationToken)
                    .ConfigureAwait(false);
            }
            // The stem is the absolute output folder joined with the job name, so a relative
            // outputDirectory is resolved against the current directory now and frozen into the
            // canonical request.
            string outputStem = Path.Combine(
                Path.GetFullPath(outputDirectory), jobName);
            try
            {
                // Only InvalidDataException turns into a Failed record with code
                // invalid_output_destination; any other exception from the stem check reaches the
                // caller.
                LdsOutputBundle.ValidateOutputStem(outputStem, jobId);
            }
            catch (InvalidDataException)
            {
                return await RejectPlatformInputAsync(source, capturedInput, acceptedAtUtc, jobId,
                    installationId, "invalid_output_destination",
                    "The JOB name and output folder cannot form a supported delivery path.",
                    cancellationToken).ConfigureAwait(false);
            }
            // Placed after the rejection branches because RejectPlatformInputAsync applies the
            // same test itself.
            if (installationId == Guid.Empty)
            {
                throw new ArgumentException("A non-empty installation ID is required.", "installationId");
            }
            // Recomputes the identity from the captured bytes with the caller's path and
            // timestamp. A mismatch means the bytes in hand are not the ones that were measured,
            // and the method throws instead of storing inconsistent data.
            SourceIdentity measured = SourceIdentity.FromContents(
                source.NormalizedPath, source.LastWriteUtc, capturedInput);
            if (!source.Equals(measured))
            {
                throw new JobStoreException("Captured input no longer matches its accepted source identity.");
            }

            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                Guid existing;
                // Deduplication is checked again inside the gate, so two concurrent calls for the
                // same source cannot both add a job.
                if (sourceIndex.TryGetValue(source, out existing))
                {
                    return new JobAcceptance(false, CreateSnapshot(jobs[existing]));
                }

                JobRecord record = CreateRecord(source, acceptedAtUtc, jobId);
                record.Operation = JobOperations.Lds;
                // The canonical request freezes the parsed LDS text and the stem.
                // ValidateTransportIdentity later hashes the UTF-8 bytes of this Lds text against
                // SourceSha256, so parsed.Text must re-encode to exactly the captured bytes, or
                // AddNew throws.
                record.CanonicalRequest =
                    Encoding.UTF8.GetString(Serialization.ToJsonBytes(
                        new PlatformLdsInput { Lds = parsed.Text, OutputStem = outputStem }));
                InitializeTransportMetadata(record, installationId);
                // AddNew names the request spool, validates the record against the captured bytes,
                // commits through the intake journal and indexes the source.
                return AddNew(record, JobState.Pending, capturedInput);
            }
            finally { mutationGate.Release(); }
        }

        /// <summary>
        /// Stores a Failed job directly, with no canonical request: Failed validation needs only
        /// error fields, stage failed and an acknowledgement stage of not_applicable, which no
        /// other state accepts. capturedInput may be null; then no request spool is written and
        /// IsRetryableFailure never lets the job be retried.
        /// </summary>
        public async Task<JobAcceptance> RejectPlatformInputAsync(
            SourceIdentity source,
            byte[] capturedInput,
            DateTime acceptedAtUtc,
            Guid jobId,
            Guid installationId,
            string errorCode,
            string errorMessage,
            CancellationToken cancellationToken)
        {
            if (source == null) { throw new ArgumentNullException("source"); }
            if (installationId == Guid.Empty)
            {
                throw new ArgumentException("A non-empty installation ID is required.", "installationId");
            }
            // The identity is checked only when bytes are supplied, because with null input
            // nothing is spooled or hashed.
            if (capturedInput != null && !source.Equals(SourceIdentity.FromContents(
                    source.NormalizedPath, source.LastWriteUtc, capturedInput)))
            {
                throw new JobStoreException("Captured input no longer matches its accepted source identity.");
            }
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                Guid existing;
                if (sourceIndex.TryGetValue(source, out existing))
                {
                    return new JobAcceptance(false, CreateSnapshot(jobs[existing]));
                }
                JobRecord record = CreateRecord(source, acceptedAtUtc, jobId);
                record.Operation = JobOperations.Lds;
                // These fields mirror InitializeTransportMetadata, except for the delivery and
                // acknowledgement stages, which differ for a record that starts out Failed.
                record.CalculationContract = JobOperations.Lds;
                record.CalculationVersion = 1;
                record.InstallationId = installationId;
                record.TransportGeneration = 2;
                record.DeliveryStage = "failed";
                record.AcknowledgementStage = "not_applicable";
                // Blank code or message gets a generic fallback and long values are cut, so the
                // fields RequireError demands are never blank.
                SetSafeError(record, errorCode, errorMessage);
                return AddNew(record, JobState.Failed, capturedInput);
            }
            finally { mutationGate.Release(); }
        }

        /// <summary>
        /// Runs only on a Pending job and leaves it in the pending directory. ValidateProjection
        /// returns non-null when the projection does not fit this record, which aborts before
        /// anything is written. The persisted ServerAcceptedAtUtc is what RecordServerStatusAsync
        /// later requires.
        /// </summary>
        public Task<JobSnapshot> RecordServerAcceptedAsync(
            Guid jobId,
            PlatformJobProjection projection,
            string activeEndpoint,
            DateTime communicationUtc,
            DateTime nextPollUtc,
            CancellationToken cancellationToken)
        {
            return UpdatePendingAsync(jobId, delegate(JobRecord record)
            {
                if (PlatformMetadata.ValidateProjection(projection, record) != null)
                {
                    throw new JobStoreException("The server acceptance does not match the job.");
                }
                record.ServerAcceptedAtUtc = projection.AcceptedAtUtc;
                record.ServerStatus = SanitizeServerStatus(projection.Status);
                // SanitizeEndpoint throws on a null or non-http(s) endpoint, so a valid endpoint
                // is mandatory here.
                record.ActiveEndpoint = SanitizeEndpoint(activeEndpoint);
                // ToUniversalTime reads an Unspecified DateTime as local time; the stored value
                // always has Kind Utc, as ValidateOptionalUtc demands.
                record.LastServerCommunicationUtc = communicationUtc.ToUniversalTime();
                record.NextAttemptUtc = nextPollUtc.ToUniversalTime();
                record.DeliveryStage = "awaiting_server";
                record.ErrorCode = null;
                record.ErrorMessage = null;
                // A successful server exchange wipes the error left by the previous failed
                // attempt, so the code and message pair disappear together.
                ClearLastAttemptError(record);
            }, cancellationToken);
        }

        /// <summary>
        /// Requires a persisted server acceptance, so RecordServerAcceptedAsync must have completed
        /// first. An unrecognised status string makes SanitizeServerStatus throw, and then the poll
        /// result is not stored.
        /// </summary>
        public Task<JobSnapshot> RecordServerStatusAsync(
            Guid jobId,
            string serverStatus,
            string activeEndpoint,
            DateTime communicationUtc,
            DateTime nextPollUtc,
            CancellationToken cancellationToken)
        {
            return UpdatePendingAsync(jobId, delegate(JobRecord record)
            {
                if (!record.ServerAcceptedAtUtc.HasValue)
                {
                    throw new JobStoreException("Server acceptance must be persisted before status polling.");
                }
                record.ServerStatus = SanitizeServerStatus(serverStatus);
                record.ActiveEndpoint = SanitizeEndpoint(activeEndpoint);
                record.LastServerCommunicationUtc = communicationUtc.ToUniversalTime();
                record.NextAttemptUtc = nextPollUtc.ToUniversalTime();
                record.DeliveryStage = "awaiting_server";
                record.ErrorCode = null;
                record.ErrorMessage = null;
                ClearLastAttemptError(record);
            }, cancellationToken);
        }

        /// <summary>
        /// Moves Pending to ResultReceived. The result file must already sit in
        /// ResultSpoolDirectory under the job's .result name with the given length and hash,
        /// because destination validation in RequireResult reopens it, checks length and SHA-256
        /// and validates the bundle before the record is written or moved.
        /// </summary>
        public Task<JobSnapshot> RecordPlatformResultAsync(
            Guid jobId,
            string mediaType,
            long byteLength,
            string sha256,
            string calculationVersion,
            string resultSpoolFile,
            DateTime receivedAtUtc,
            string activeEndpoint,
            CancellationToken cancellationToken)
        {
            // Argument checks run before the gate is taken. For example, a byteLength of 0, or a
            // hash containing an uppercase digit such as 'A', is rejected here.
            if (byteLength < 1L || !IsLowerHexSha256(sha256)
                || !PlatformMetadata.SafeText(calculationVersion, 64))
            {
                throw new ArgumentException("Result metadata is invalid.");
            }

            return TransitionAsync(jobId, JobState.Pending, JobState.ResultReceived, delegate(JobRecord record)
            {
                RequirePlatformRecord(record);
                // Destination validation accepts only application/zip, compared
                // case-insensitively, so any other media type makes the transition throw before
                // the record moves. That includes the octet-stream fallback used for a blank
                // value.
                record.ResultMediaType = Sanitize(mediaType, 128, "application/octet-stream");
                record.ResultByteLength = byteLength;
                record.ResultSha256 = sha256;
                record.ResultCalculationVersion = calculationVersion;
                // Only the exact name made of the lowercase D-format job id plus .result is
                // accepted, which ties the spool file to this job.
                record.ResultSpoolFile = ValidateSpoolFileName(resultSpoolFile, record.JobId, ".result");
                record.ResultReceivedAtUtc = receivedAtUtc.ToUniversalTime();
                // The status is set locally to succeeded. AcknowledgementStage pending means the
                // server has not yet been told the result was taken, which RecordAcknowledgedAsync
                // records after publishing.
                record.ServerStatus = "succeeded";
                record.ActiveEndpoint = SanitizeEndpoint(activeEndpoint);
                record.LastServerCommunicationUtc = receivedAtUtc.ToUniversalTime();
                // No further polling is scheduled once a result is held.
                record.NextAttemptUtc = null;
                record.ErrorCode = null;
                record.ErrorMessage = null;
                ClearLastAttemptError(record);
                record.DeliveryStage = "result_received";
                record.AcknowledgementStage = "pending";
            }, cancellationToken);
        }

        /// <summary>
        /// Moves Pending to TerminalReceived. That state demands ServerStatus terminal_failed, no
        /// result fields and non-blank error fields, all set here. The server's code and message
        /// are sanitized and replaced by generic fallbacks when blank.
        /// </summary>
        public Task<JobSnapshot> RecordTerminalFailureAsync(
            Guid jobId,
            string errorCode,
            string errorMessage,
            DateTime receivedAtUtc,
            string activeEndpoint,
            CancellationToken cancellationToken)
        {
            return TransitionAsync(jobId, JobState.Pending, JobState.TerminalReceived, delegate(JobRecord record)
            {
                RequirePlatformRecord(record);
                record.ServerStatus = "terminal_failed";
                record.ActiveEndpoint = SanitizeEndpoint(activeEndpoint);
                record.LastServerCommunicationUtc = receivedAtUtc.ToUniversalTime();
                record.NextAttemptUtc = null;
                record.DeliveryStage = "terminal_failure_received";
                record.AcknowledgementStage = "pending";
                SetSafeError(record, errorCode, errorMessage);
                ClearLastAttemptError(record);
            }, cancellationToken);
        }

        /// <summary>
        /// First step of the terminal publishing path. TerminalPublishing accepts the publishing
        /// and published stages, and the job enters with publishing.
        /// </summary>
        public Task<JobSnapshot> BeginTerminalPublishingAsync(Guid jobId, CancellationToken cancellationToken)
        {
            return TransitionAsync(jobId, JobState.TerminalReceived, JobState.TerminalPublishing, delegate(JobRecord record)
            {
                record.DeliveryStage = "publishing";
            }, cancellationToken);
        }

        /// <summary>
        /// Works for both the result and the terminal publishing states and leaves the job in its
        /// directory, only recording the published stage. RecordAcknowledgedAsync refuses to run
        /// until this stage is on disk.
        /// </summary>
        public async Task<JobSnapshot> MarkPublishedAsync(Guid jobId, CancellationToken cancellationToken)
        {
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                JobEntry entry;
                if (!jobs.TryGetValue(jobId, out entry) ||
                    (entry.State != JobState.Publishing && entry.State != JobState.TerminalPublishing))
                {
                    throw new JobStoreException("Only a publishing job can be marked published.");
                }
                JobRecord next = entry.Record.Clone();
                next.DeliveryStage = "published";
                next.NextAttemptUtc = null;
                ClearLastAttemptError(next);
                PersistInPlace(entry, next);
                return CreateSnapshot(entry);
            }
            finally { mutationGate.Release(); }
        }

        /// <summary>
        /// Order is enforced: the published stage first, then acknowledged.
        /// ValidateTransportIdentity requires the acknowledged stage exactly when AcknowledgedAtUtc
        /// is set, so both fields change together.
        /// </summary>
        public async Task<JobSnapshot> RecordAcknowledgedAsync(
            Guid jobId,
            DateTime acknowledgedAtUtc,
            string activeEndpoint,
            CancellationToken cancellationToken)
        {
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                JobEntry entry;
                if (!jobs.TryGetValue(jobId, out entry) ||
                    (entry.State != JobState.Publishing && entry.State != JobState.TerminalPublishing))
                {
                    throw new JobStoreException("Only a published Platform job can be acknowledged.");
                }
                if (!string.Equals(entry.Record.DeliveryStage, "published", StringComparison.Ordinal))
                {
                    throw new JobStoreException("Publication must be durable before acknowledgement.");
                }

                JobRecord next = entry.Record.Clone();
                // Checked on the clone, so a record from another transport generation throws
                // before anything is persisted.
                RequirePlatformRecord(next);
                next.AcknowledgementStage = "acknowledged";
                next.AcknowledgedAtUtc = acknowledgedAtUtc.ToUniversalTime();
                next.ActiveEndpoint = SanitizeEndpoint(activeEndpoint);
                next.LastServerCommunicationUtc = acknowledgedAtUtc.ToUniversalTime();
                next.NextAttemptUtc = null;
                ClearLastAttemptError(next);
                PersistInPlace(entry, next);
                return CreateSnapshot(entry);
            }
            finally { mutationGate.Release(); }
        }

        /// <summary>
        /// Final step: only an acknowledged publishing job moves to Completed, whose validation
        /// again requires the acknowledged stage. TransitionWithinGate is used because the gate is
        /// already held here.
        /// </summary>
        public async Task<JobSnapshot> CompletePlatformAsync(Guid jobId, CancellationToken cancellationToken)
        {
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                JobEntry entry;
                if (!jobs.TryGetValue(jobId, out entry) ||
                    (entry.State != JobState.Publishing && entry.State != JobState.TerminalPublishing))
                {
                    throw new JobStoreException("Only a published Platform job can complete.");
                }
                if (!string.Equals(entry.Record.AcknowledgementStage, "acknowledged", StringComparison.Ordinal))
                {
                    throw new JobStoreException("Server acknowledgement must be durable before completion.");
                }
                return TransitionWithinGate(entry, JobState.Completed, delegate(JobRecord record)
                {
                    record.DeliveryStage = "completed";
                });
            }
            finally { mutationGate.Release(); }
        }

        /// <summary>
        /// The path is fixed by job id, the lowercase D-format id plus .result in
        /// ResultSpoolDirectory. The empty id is rejected because ValidateRecord never lets a
        /// stored job have it.
        /// </summary>
        public string GetResultSpoolPath(Guid jobId)
        {
            if (jobId == Guid.Empty)
            {
                throw new ArgumentException("A non-empty job ID is required.", "jobId");
            }
            return Path.Combine(ResultSpoolDirectory, GetResultSpoolFileName(jobId));
        }

        /// <summary>
        /// The .part name is counted by InspectRecovery as owned by each recovered job, so a
        /// partial download left here does not stop recovery.
        /// </summary>
        public string GetResultTemporaryPath(Guid jobId)
        {
            return GetResultSpoolPath(jobId) + ".part";
        }

        public string GetRequestSpoolPath(Guid jobId)
        {
            if (jobId == Guid.Empty)
            {
                throw new ArgumentException("A non-empty job ID is required.", "jobId");
            }
            return Path.Combine(RequestSpoolDirectory, GetRequestSpoolFileName(jobId));
        }

        /// <summary>
        /// Allowed in every active state, including ResultReceived and both publishing states, and
        /// never changes the state directory. A Pending job with RetryCount above zero must carry
        /// NextAttemptUtc, which this method always sets.
        /// </summary>
        public async Task<JobSnapshot> RecordPlatformRetryAsync(
            Guid jobId,
            DateTime nextAttemptUtc,
            string errorCode,
            string errorMessage,
            string activeEndpoint,
            CancellationToken cancellationToken)
        {
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                JobEntry entry;
                if (!jobs.TryGetValue(jobId, out entry)
                    || (entry.State != JobState.Pending && entry.State != JobState.ResultReceived
                        && entry.State != JobState.Publishing && entry.State != JobState.TerminalReceived
                        && entry.State != JobState.TerminalPublishing))
                {
                    throw new JobStoreException("Only an active Platform job can record a retry.");
                }
                JobRecord next = entry.Record.Clone();
                RequirePlatformRecord(next);
                // Checked arithmetic throws OverflowException at int.MaxValue instead of wrapping
                // to a negative count, which ValidateRecord would reject.
                next.RetryCount = checked(next.RetryCount + 1);
                next.NextAttemptUtc = nextAttemptUtc.ToUniversalTime();
                // Code and message are set as a pair, matching the rule that both are present or
                // both absent.
                SetLastAttemptError(next, errorCode, errorMessage);
                // A blank endpoint keeps the previous value, since SanitizeEndpoint would throw on
                // it.
                if (!string.IsNullOrWhiteSpace(activeEndpoint))
                {
                    next.ActiveEndpoint = SanitizeEndpoint(activeEndpoint);
                }
                PersistInPlace(entry, next);
                return CreateSnapshot(entry);
            }
            finally
            {
                mutationGate.Release();
            }
        }

        /// <summary>
        /// Moves every NeedsReview job of transport generation 2 whose review code is
        /// credential_blocked back into work, oldest AcceptedAtUtc first with ties broken by JobId,
        /// and returns how many were moved. Each job is moved by its own TransitionWithinGate call,
        /// so a throw partway leaves earlier jobs resumed and later ones still in review, and no
        /// count is returned.
        /// </summary>
        public async Task<int> ResumeCredentialBlockedJobsAsync(DateTime resumeAtUtc, CancellationToken cancellationToken)
        {
            // The kind must be exactly Utc because the value is stored unchanged as
            // NextAttemptUtc, and ValidateRecord rejects any other kind.
            if (resumeAtUtc.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("The resume timestamp must be UTC.", "resumeAtUtc");
            }
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                // ToList fixes the set before the transitions below change the entries' states.
                List<JobEntry> blocked = jobs.Values
                    .Where(entry => entry.State == JobState.NeedsReview
                        && entry.Record.TransportGeneration == 2
                        && string.Equals(entry.Record.ReviewCode, "credential_blocked", StringComparison.Ordinal))
                    .OrderBy(entry => entry.Record.AcceptedAtUtc).ThenBy(entry => entry.Record.JobId).ToList();
                foreach (JobEntry entry in blocked)
                {
                    JobState destination = GetCredentialResumeState(entry.Record);
                    TransitionWithinGate(entry, destination, delegate(JobRecord record)
                    {
                        record.ReviewCode = null;
                        record.ReviewMessage = null;
                        ClearLastAttemptError(record);
                        if (destination == JobState.Pending)
                        {
                            // A job the server had already accepted resumes polling; otherwise it
                            // goes back to submission.
                            record.DeliveryStage = record.ServerAcceptedAtUtc.HasValue
                                ? "awaiting_server" : "awaiting_submission";
                            // A retried Pending job must carry a next attempt time, so resumeAtUtc
                            // is used only then. For example, RetryCount 2 gives NextAttemptUtc
                            // equal to resumeAtUtc, and RetryCount 0 leaves it null.
                            record.NextAttemptUtc = record.RetryCount > 0 ? resumeAtUtc : (DateTime?)null;
                        }
                        else
                        {
                            // Both publishing states accept the publishing stage, so the job
                            // starts publishing again from the beginning rather than at published.
                            record.DeliveryStage = "publishing";
                            record.NextAttemptUtc = null;
                        }
                    });
                }
                return blocked.Count;
            }
            finally
            {
                mutationGate.Release();
            }
        }

        /// <summary>
        /// A record with all result fields goes to Publishing, not ResultReceived; a terminal
        /// failure goes to TerminalPublishing; anything else goes to Pending.
        /// HasPlatformResultMetadata throws on partly filled result fields, so such a record stops
        /// the resume.
        /// </summary>
        static JobState GetCredentialResumeState(JobRecord record)
        {
            if (HasPlatformResultMetadata(record))
            {
                return JobState.Publishing;
            }
            if (string.Equals(record.ServerStatus, "terminal_failed", StringComparison.Ordinal))
            {
                return JobState.TerminalPublishing;
            }
            return JobState.Pending;
        }

        private Task<JobSnapshot> UpdatePendingAsync(
            Guid jobId,
            Action<JobRecord> mutation,
            CancellationToken cancellationToken)
        {
            return UpdateInPlaceAsync(jobId, JobState.Pending, mutation, cancellationToken);
        }

        /// <summary>
        /// The change runs on a clone, and PersistInPlace validates it for the unchanged state
        /// before writing. A throw inside the delegate or a failed validation therefore leaves disk
        /// and memory as before. GetEntry rejects a job in any state other than expectedState.
        /// </summary>
        private async Task<JobSnapshot> UpdateInPlaceAsync(
            Guid jobId,
            JobState expectedState,
            Action<JobRecord> mutation,
            CancellationToken cancellationToken)
        {
            await mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                JobEntry entry = GetEntry(jobId, expectedState);
                JobRecord next = entry.Record.Clone();
                mutation(next);
                PersistInPlace(entry, next);
                return CreateSnapshot(entry);
            }
            finally
            {
                mutationGate.Release();
            }
        }

        /// <summary>
        /// Sets the fields a new Platform Pending record needs to pass ValidateRecord: a contract
        /// equal to the operation, version 1, generation 2, the installation id, stage
        /// awaiting_submission and acknowledgement pending. Operation must be assigned before this
        /// call, since the contract copies it.
        /// </summary>
        private static void InitializeTransportMetadata(JobRecord record, Guid installationId)
        {
            record.CalculationContract = record.Operation;
            record.CalculationVersion = 1;
            record.InstallationId = installationId;
            record.TransportGeneration = 2;
            record.DeliveryStage = "awaiting_submission";
            record.AcknowledgementStage = "pending";
        }

        /// <summary>
        /// Re-serializes the input read back from the record. RequireOperationAndCanonicalInput
        /// compares the stored CanonicalRequest ordinally against this, so the stored text must
        /// already be in the serializer's own form.
        /// </summary>
        private static string CreateCanonicalRequest(JobRecord record)
        {
            PlatformLdsInput input = LdsOutputBundle.ReadInput(record);
            return Encoding.UTF8.GetString(Serialization.ToJsonBytes(input));
        }

        /// <summary>
        /// A lowercase D-format id keeps names predictable and matches the exact comparison in
        /// ValidateSpoolFileName.
        /// </summary>
        private static string GetRequestSpoolFileName(Guid jobId)
        {
            return jobId.ToString("D").ToLowerInvariant() + ".input";
        }

        private static string GetResultSpoolFileName(Guid jobId)
        {
            return jobId.ToString("D").ToLowerInvariant() + ".result";
        }

        private string GetRequestSpoolPath(string fileName)
        {
            return Path.Combine(RequestSpoolDirectory, fileName);
        }

        /// <summary>
        /// Used by the Platform-only operations to refuse a record from another transport
        /// generation or one without an installation.
        /// </summary>
        private static void RequirePlatformRecord(JobRecord record)
        {
            if (record.TransportGeneration != 2 || record.InstallationId == Guid.Empty)
            {
                throw new JobStoreException("This operation requires a Platform V1 queue record.");
            }
        }

        /// <summary>
        /// Blank input becomes accepted; otherwise the trimmed single-line value, cut to 32
        /// characters, must be one of six known statuses or this throws. For example, " calculating
        /// " gives calculating, while "Calculating" throws because the comparison is
        /// case-sensitive.
        /// </summary>
        private static string SanitizeServerStatus(string value)
        {
            string status = Sanitize(value, 32, "accepted");
            if (status != "accepted" && status != "calculating" && status != "retry_waiting"
                && status != "succeeded" && status != "terminal_failed" && status != "delivered")
            {
                throw new JobStoreException("The server status is not recognized.");
            }
            return status;
        }

        private static string SanitizeEndpoint(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri)
                || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new JobStoreException("The active endpoint is invalid.");
            }
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// An exact ordinal match against the lowercase id plus extension; any other name throws,
        /// even one that differs only in case.
        /// </summary>
        private static string ValidateSpoolFileName(string value, Guid jobId, string extension)
        {
            string expected = jobId.ToString("D").ToLowerInvariant() + extension;
            if (!string.Equals(value, expected, StringComparison.Ordinal))
            {
                throw new JobStoreException("The result spool filename is invalid.");
            }
            return value;
        }

        /// <summary>
        /// Decides whether RetryFailedJobAsync may resubmit a job, and ValidateRetryRelationships
        /// applies it again at recovery. A saved request spool is always required. Failed jobs
        /// qualify. Completed jobs qualify only if they were an acknowledged terminal failure.
        /// NeedsReview jobs qualify only if the server never accepted them, no result arrived, the
        /// review is not credential_blocked, and the submission was rejected or the review code is
        /// one of the listed input codes.
        /// </summary>
        internal static bool IsRetryableFailure(JobRecord record)
        {
            if (record.RequestSpoolFile == null)
            {
                return false;
            }
            if (record.DeliveryStage == "failed")
            {
                return true;
            }
            if (record.DeliveryStage == "completed")
            {
                return record.ServerStatus == "terminal_failed"
                    && record.AcknowledgementStage == "acknowledged";
            }
            if (record.DeliveryStage == "needs_review")
            {
                return record.ServerAcceptedAtUtc == null && record.ResultSpoolFile == null
                    && record.ReviewCode != "credential_blocked"
                    && (record.SubmissionRejected
                        || new[] { "immutable_conflict", "invalid_job", "invalid_lds", "unsupported_product_name",
                            "layout_erp_conflict", "unsupported_calculation" }.Contains(record.ReviewCode));
            }
            return false;
        }

        /// <summary>Durably link a new submission to one finished failed parent.</summary>
        public async Task<JobAcceptance> RetryFailedJobAsync(
            Guid parentId, Guid newId, Guid installationId, string outputDirectory,
            DateTime now, CancellationToken token)
        {
            // Runs entirely inside the gate, so the parent check, the one-retry-per-parent check
            // and the new record cannot interleave with other writers.
            await mutationGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                EnsureInitialized();
                JobEntry parent;
                if (!jobs.TryGetValue(parentId, out parent) || !IsRetryableFailure(parent.Record))
                    throw new InvalidOperationException(
                        "Only finished failed or rejected jobs with a saved LDS can be retried.");
                // The caller's installation must own the parent; an empty installation id is
                // refused outright.
                if (installationId == Guid.Empty || parent.Record.InstallationId != installationId)
                    throw new InvalidOperationException("This job belongs to a different installation.");
                // A parent takes only one retry: if any job already points at parentId, that job
                // is returned as not accepted, whatever newId was passed. This runs before newId
                // is checked, so repeated calls return the same child.
                foreach (JobEntry existing in jobs.Values)
                    if (existing.Record.RetryOfJobId == parentId)
                        return new JobAcceptance(false, CreateSnapshot(existing));
                if (newId == Guid.Empty || jobs.ContainsKey(newId))
                    throw new InvalidOperationException("The retry request identity is invalid.");
                byte[] input;
                // The parent's spool is reread and checked against the stored length, the intake
                // size bound and the stored SHA-256 identity; any mismatch throws and creates
                // nothing.
                using (FileStream source = File.OpenRead(GetRequestSpoolPath(parentId)))
                {
                    if (source.Length != parent.Record.SourceLength
                        || source.Length > InputParser.MaximumInputBytes)
                        throw new InvalidOperationException(
                            "The saved LDS cannot be validated; no retry was created.");
                    using (MemoryStream buffer = new MemoryStream()) { source.CopyTo(buffer); input = buffer.ToArray(); }
                }
                SourceIdentity identity = parent.Record.GetSourceIdentity();
                if (!identity.Equals(SourceIdentity.FromContents(identity.NormalizedPath,
                        identity.LastWriteUtc, input)))
                    throw new InvalidOperationException(
                        "The saved LDS cannot be validated; no retry was created.");
                // Last cancellation point: once record building starts, the call either completes
                // or throws from AddNew.
                token.ThrowIfCancellationRequested();
                // The child reuses the parent's source identity. AddNew leaves retries out of
                // sourceIndex, so this repeated source does not collide with the parent.
                JobRecord record = CreateRecord(identity, now, newId);
                record.RetryOfJobId = parentId;
                record.Operation = JobOperations.Lds;
                InitializeTransportMetadata(record, installationId);
                // The saved input must still parse, which also requires a job name, and the job
                // folder is derived from today's stored output setting.
                InputParser parser = new InputParser();
                InputParseResult stored = parser.Parse(input);
                // errorCode starts as the parser's code, is overwritten by LdsJobName.Read when
                // parsing succeeds, and becomes invalid_output_destination when the stem check
                // fails. Whatever code remains decides between a Failed and a Pending retry.
                string errorCode = stored.ErrorCode;
                string jobName = stored.Success
                    ? LdsJobName.Read(stored.Text, out errorCode) : null;
                string outputStem = null;
                if (jobName != null)
                {
                    // Uses the outputDirectory passed now, not the parent's stored stem, and
                    // validates the stem against the new id.
                    outputStem = Path.Combine(
                        Path.GetFullPath(outputDirectory), jobName);
                    try { LdsOutputBundle.ValidateOutputStem(outputStem, newId); }
                    catch (InvalidDataException)
                    {
                        errorCode = "invalid_output_destination";
                    }
                }
                // A failed retry still stores the input bytes, so as a Failed job with a saved
                // spool it is itself retryable, and chains can grow from it.
                if (errorCode != null)
                {
                    record.DeliveryStage = "failed";
                    record.AcknowledgementStage = "not_applicable";
                    SetSafeError(record, errorCode,
                        "The saved input cannot be submitted. Correct the LDS or "
                        + "output folder before submitting again.");
                    return AddNew(record, JobState.Failed, input);
                }
                record.CanonicalRequest = Encoding.UTF8.GetString(Serialization.ToJsonBytes(
                    new PlatformLdsInput { Lds = stored.Text, OutputStem = outputStem }));
                return AddNew(record, JobState.Pending, input);
            }
            finally { mutationGate.Release(); }
        }

        /// <summary>
        /// Runs over the recovered record set. For every retry, the parent must exist, be claimed
        /// by no other retry, still be retryable, and share the installation and source identity.
        /// The chain is then walked upward until it reaches a root or a job already proven; a
        /// repeat within the walk is a cycle, and a missing ancestor is an error. Example: for A
        /// &lt;- B &lt;- C, checking C walks C, B, A and proves all three, so a later check of B
        /// stops at once.
        /// </summary>
        private static void ValidateRetryRelationships(Dictionary<Guid, JobRecord> records)
        {
            HashSet<Guid> claimedParents = new HashSet<Guid>();
            HashSet<Guid> provenRetries = new HashSet<Guid>();
            foreach (JobRecord record in records.Values.Where(record => record.RetryOfJobId.HasValue))
            {
                JobRecord parent;
                if (!records.TryGetValue(record.RetryOfJobId.Value, out parent)
                    || !claimedParents.Add(parent.JobId) || !IsRetryableFailure(parent) || record.InstallationId != parent.InstallationId
                    || !record.GetSourceIdentity().Equals(parent.GetSourceIdentity()))
                {
                    throw RecoveryError("The retained retry does not have one matching failed parent attempt.");
                }
                HashSet<Guid> segment = new HashSet<Guid>();
                JobRecord current = record;
                // Proven jobs are already known to reach a root without a cycle, so the walk can
                // stop as soon as it meets one.
                while (!provenRetries.Contains(current.JobId))
                {
                    if (!segment.Add(current.JobId))
                    {
                        throw RecoveryError("The retained retry history contains a cycle.");
                    }
                    if (current.RetryOfJobId == null)
                    {
                        break;
                    }
                    if (!records.TryGetValue(current.RetryOfJobId.Value, out current))
                    {
                        throw RecoveryError("The retained retry parent is missing.");
                    }
                }
                provenRetries.UnionWith(segment);
            }
        }
    }
}
