/*
 * Drives jobs from the job store through Platform submission, status polling, result download,
 * output publication, delivery acknowledgement and input archiving, one step per call. Each
 * ProcessOneAsync call first gives any due input-archive candidate one archive attempt; otherwise
 * it takes the oldest active job and dispatches on its state. Pending jobs are submitted or
 * polled, and the server status decides whether to wait, download, record a terminal failure or
 * require review. Publication then acknowledgement then completion follow, each stage skipped once
 * recorded. Failed requests go to backoff retry or review, and the shared credentialGeneration
 * counter lets authentication failures raised under a replaced credential be ignored.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Files;
using Caldaro.Core.Network;
using Caldaro.Core.Runtime;
using Caldaro.Core.Security;

namespace Caldaro.Core.Jobs
{
    /// <summary>
    /// Drives durable LDS jobs through the Platform submission, status,
    /// result-spool, publication, acknowledgement, input-archive, and error
    /// lanes.
    /// </summary>
    public sealed partial class PlatformJobProcessor : IJobProcessor
    {
        /// <summary>
        /// States that make a job eligible for the state dispatch in ProcessOneAsync and for the
        /// wait calculation. Archive candidates are chosen separately by InputArchiver.Eligible,
        /// not by this list.
        /// </summary>
        private static readonly JobState[] ActiveStates =
        {
            JobState.Pending, JobState.ResultReceived, JobState.Publishing,
            JobState.TerminalReceived, JobState.TerminalPublishing
        };

        private readonly JobStore jobStore;
        private readonly PlatformApiClient platformApiClient;
        private readonly PlatformOutputWriter platformOutputWriter;
        private readonly string outputDirectory;
        private readonly ProcessingPolicy policy;
        private readonly IClock clock;
        private readonly IDelay delay;
        /// <summary>
        /// Bumped by NotifyCredentialChanged and read before each API request. A differing value
        /// after an authentication failure shows the credential changed while the request was in
        /// flight. Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms.
        /// </summary>
        private long credentialGeneration;

        /// <summary>
        /// Invalidates any server response already started under the old
        /// credential.  A response that thereafter reports authentication
        /// failure cannot strand jobs under a replacement secret.
        /// </summary>
        public void NotifyCredentialChanged()
        {
            // Atomic, so a concurrent reader in a request path sees either the old or the new
            // generation, never a torn value.
            Interlocked.Increment(ref credentialGeneration);
        }

        /// <summary>Initializes the production processor.</summary>
        public PlatformJobProcessor(JobStore jobStore,
            PlatformApiClient platformApiClient,
            PlatformOutputWriter platformOutputWriter, string outputDirectory,
            ProcessingPolicy policy, IClock clock, IDelay delay)
        {
            this.jobStore = jobStore ?? throw new ArgumentNullException(nameof(jobStore));
            this.platformApiClient = platformApiClient ?? throw new ArgumentNullException(
                nameof(platformApiClient));
            this.platformOutputWriter = platformOutputWriter ?? throw new ArgumentNullException(
                nameof(platformOutputWriter));
            // Resolved to a full path once, so DestinationFor's fallback stays absolute even if
            // the process working directory changes later.
            this.outputDirectory = string.IsNullOrWhiteSpace(outputDirectory)
                ? throw new ArgumentException("An output directory is required.",
                    nameof(outputDirectory))
                : System.IO.Path.GetFullPath(outputDirectory);
            this.policy = policy ?? throw new ArgumentNullException(nameof(policy));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.delay = delay ?? throw new ArgumentNullException(nameof(delay));
        }

        /// <summary>Occurs for non-authoritative observations.</summary>
        public event EventHandler<ActivityEventArgs> Activity;

        /// <summary>Runs the cooperative processor loop until cancelled.</summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A true result means work was done, so the loop runs again at once to drain the
                // backlog. Only an idle pass pays the computed delay.
                if (await ProcessOneAsync(cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }
                await delay.DelayAsync(
                    await GetWaitDurationAsync(cancellationToken).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>Performs one bounded unit of work.</summary>
        public async Task<bool> ProcessOneAsync(CancellationToken cancellationToken)
        {
            // A null filter loads every job, because archive candidates are not limited to
            // ActiveStates.
            var jobs = await jobStore.GetJobsAsync(null, cancellationToken)
                .ConfigureAwait(false);
            // Archiving takes priority over state work. A candidate must be eligible, not yet
            // archived, and past its archive backoff. For example, an ArchiveNextAttemptUtc of
            // 10:05 with the clock at 10:00 skips that job.
            var archiveCandidate = jobs.FirstOrDefault(item =>
                InputArchiver.Eligible(item.State, item.Record)
                && !item.Record.ArchiveCompletedAtUtc.HasValue
                && (!item.Record.ArchiveNextAttemptUtc.HasValue
                    || item.Record.ArchiveNextAttemptUtc.Value <= clock.UtcNow));
            if (archiveCandidate != null)
            {
                // The attempt is begun in the store first. The snapshot it returns, not the
                // earlier list entry, supplies the record handed to the archiver.
                var pendingArchive = await jobStore.BeginArchiveAsync(
                    archiveCandidate.Record.JobId, clock.UtcNow, cancellationToken)
                    .ConfigureAwait(false);
                string archiveError;
                try
                {
                    // MoveOrRecover returns null on success or an error code. A
                    // NetworkAccessException is mapped to a code too, so the attempt is always
                    // finished in the store rather than escaping.
                    archiveError = NetworkWorkAccess.Run(
                        pendingArchive.Record.SourcePath,
                        () => new InputArchiver().MoveOrRecover(
                            pendingArchive.Record, cancellationToken),
                        cancellationToken);
                }
                catch (NetworkAccessException)
                {
                    archiveError = "archive_unavailable";
                }
                // The error code, null on success, is passed to the store, which records the
                // outcome of this attempt.
                await jobStore.FinishArchiveAttemptAsync(pendingArchive.Record.JobId,
                    archiveError, clock.UtcNow, cancellationToken)
                    .ConfigureAwait(false);
                RaiseActivity(pendingArchive,
                    archiveError == null ? "Archived" : "ArchivePending",
                    archiveError == null
                        ? "The captured LDS input was archived."
                        : "Input archiving will retry. Code: " + archiveError,
                    archiveError == null
                        ? ActivitySeverity.Information
                        : ActivitySeverity.Warning);
                // Returns true whether archiving succeeded or not, so a call that archives does no
                // state work.
                return true;
            }
            // Oldest acceptance first, with JobId as a tie-breaker so the order is deterministic
            // when acceptance times match.
            var job = jobs.Where(item => ActiveStates.Contains(item.State))
                .OrderBy(item => item.Record.AcceptedAtUtc)
                .ThenBy(item => item.Record.JobId)
                .FirstOrDefault();
            if (job == null)
            {
                return false;
            }
            // Only the head job's backoff is checked. If it is not yet due, the call reports idle
            // and no later job is considered, so jobs advance strictly in acceptance order.
            if (job.Record.NextAttemptUtc.HasValue
                && job.Record.NextAttemptUtc.Value > clock.UtcNow)
            {
                return false;
            }

            switch (job.State)
            {
                case JobState.Pending:
                    return await ProcessPlatformPendingAsync(job, cancellationToken)
                        .ConfigureAwait(false);

                case JobState.ResultReceived:
                    return await PreparePlatformResultAsync(job, cancellationToken)
                        .ConfigureAwait(false);

                case JobState.TerminalReceived:
                    return await PreparePlatformTerminalAsync(job, cancellationToken)
                        .ConfigureAwait(false);

                case JobState.Publishing:
                    return await FinishPlatformPublicationAsync(job, false,
                        cancellationToken).ConfigureAwait(false);

                case JobState.TerminalPublishing:
                    return await FinishPlatformPublicationAsync(job, true,
                        cancellationToken).ConfigureAwait(false);

                // Unreachable while the switch covers every entry of ActiveStates. Any other state
                // is treated as a store inconsistency.
                default:
                    throw new JobStoreException(
                        "The active Platform job state is unsupported.");
            }
        }

        /// <summary>
        /// Picks the same head job as ProcessOneAsync and waits until its next attempt, capped at
        /// DirectoryRescanInterval. With a 30 s interval: a retry due in 12 s waits 12 s, a retry
        /// due in 45 s waits 30 s, and an overdue retry waits 1 ms. No active job, or no retry
        /// time, waits the full interval.
        /// </summary>
        private async Task<TimeSpan> GetWaitDurationAsync(CancellationToken cancellationToken)
        {
            var active = await jobStore.GetJobsAsync(ActiveStates, cancellationToken)
                .ConfigureAwait(false);
            var nearest = active.OrderBy(item => item.Record.AcceptedAtUtc)
                .ThenBy(item => item.Record.JobId)
                .FirstOrDefault();
            if (nearest == null || !nearest.Record.NextAttemptUtc.HasValue)
            {
                return policy.DirectoryRescanInterval;
            }
            var remaining = nearest.Record.NextAttemptUtc.Value - clock.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return TimeSpan.FromMilliseconds(1);
            }
            return remaining < policy.DirectoryRescanInterval
                ? remaining
                : policy.DirectoryRescanInterval;
        }

        private async Task<bool> ProcessPlatformPendingAsync(JobSnapshot job,
            CancellationToken cancellationToken)
        {
            // Captured before the request so HandlePlatformFailureAsync can tell whether the
            // credential changed while the request was outstanding.
            var requestGeneration = Interlocked.Read(ref credentialGeneration);
            // True when no server acceptance is recorded yet: the job is submitted. Otherwise its
            // status is polled.
            var submitted = !job.Record.ServerAcceptedAtUtc.HasValue;
            var response = submitted
                ? await platformApiClient.SubmitAsync(job.Record, cancellationToken)
                    .ConfigureAwait(false)
                : await platformApiClient.GetStatusAsync(job.Record, cancellationToken)
                    .ConfigureAwait(false);
            if (response.Outcome != PlatformApiOutcome.Success)
            {
                return await HandlePlatformFailureAsync(job, response,
                    requestGeneration, cancellationToken).ConfigureAwait(false);
            }
            var projection = response.Value;
            // Throws before any store write if a successful response lacks an endpoint, so nothing
            // partial is persisted.
            var endpoint = RequireEndpoint(response.Endpoint);
            var communicationUtc = clock.UtcNow;
            // Server-directed poll time, for example 10:00:00 plus 15 seconds gives 10:00:15.
            var nextPollUtc = communicationUtc.AddSeconds(projection.PollAfterSeconds);
            // Display capture happens before state writes. A capture failure only raises a
            // DisplayUnavailable warning and does not stop processing.
            CaptureDisplay(job, projection.Display, communicationUtc);
            var persisted = job;
            if (submitted)
            {
                // persisted replaces job, so the branches below work from the record that includes
                // the new acceptance.
                persisted = await jobStore.RecordServerAcceptedAsync(job.Record.JobId,
                    projection, endpoint, communicationUtc, nextPollUtc, cancellationToken)
                    .ConfigureAwait(false);
                RaiseActivity(persisted, "ServerAccepted",
                    "The server acceptance is durable locally.",
                    ActivitySeverity.Information);
            }

            // On a submit, the projection was already passed to RecordServerAcceptedAsync, so the
            // separate status write is made only for a poll.
            if (IsWaitingStatus(projection.Status))
            {
                if (!submitted)
                {
                    persisted = await jobStore.RecordServerStatusAsync(job.Record.JobId,
                        projection.Status, endpoint, communicationUtc, nextPollUtc,
                        cancellationToken).ConfigureAwait(false);
                }
                RaiseActivity(persisted, "WaitingForServer",
                    "The accepted job remains queued or calculating on the server.",
                    ActivitySeverity.Information);
                return true;
            }
            if (string.Equals(projection.Status, "succeeded", StringComparison.Ordinal))
            {
                // The download uses persisted, so a job accepted and already succeeded in the same
                // response downloads with its acceptance data.
                return await DownloadPlatformResultAsync(persisted, projection.Result,
                    endpoint, cancellationToken).ConfigureAwait(false);
            }
            if (string.Equals(projection.Status, "terminal_failed", StringComparison.Ordinal))
            {
                // The server's failure code and message are stored with the communication time and
                // endpoint.
                await jobStore.RecordTerminalFailureAsync(persisted.Record.JobId,
                    projection.Failure.Code, projection.Failure.Message,
                    communicationUtc, endpoint, cancellationToken).ConfigureAwait(false);
                RaiseActivity(persisted, "TerminalFailureReceived",
                    "The safe terminal failure is durable and ready for publication.",
                    ActivitySeverity.Warning);
                return true;
            }

            // Catches every status not matched above, including unknown strings, and sends it to
            // review. submissionRejected is false here.
            await jobStore.RequireReviewAsync(persisted.Record.JobId,
                "unexpected_delivered_status",
                "The server reports delivery before this installation recorded publication.",
                cancellationToken, false).ConfigureAwait(false);
            RaiseActivity(persisted, "NeedsReview",
                "Server and local delivery state disagree and require operator review.",
                ActivitySeverity.Error);
            return true;
        }

        private async Task<bool> DownloadPlatformResultAsync(JobSnapshot job,
            PlatformResultMetadata metadata, string statusEndpoint,
            CancellationToken cancellationToken)
        {
            // Captured before the download for the same credential-change check as the status
            // request.
            var requestGeneration = Interlocked.Read(ref credentialGeneration);
            // The store supplies both the temporary path and the spool path for this job, so
            // download files sit where publication later reads the spool.
            var response = await platformApiClient.DownloadResultAsync(job.Record, metadata,
                jobStore.GetResultTemporaryPath(job.Record.JobId),
                jobStore.GetResultSpoolPath(job.Record.JobId), cancellationToken)
                .ConfigureAwait(false);
            if (response.Outcome != PlatformApiOutcome.Success)
            {
                return await HandlePlatformFailureAsync(job, response,
                    requestGeneration, cancellationToken).ConfigureAwait(false);
            }
            var downloaded = response.Value;
            await jobStore.RecordPlatformResultAsync(job.Record.JobId, downloaded.MediaType,
                downloaded.ByteLength, downloaded.Sha256, downloaded.CalculationVersion,
                downloaded.SpoolFileName, clock.UtcNow,
                response.Endpoint == null ? statusEndpoint : response.Endpoint.AbsoluteUri,
                cancellationToken).ConfigureAwait(false);
            // Uses the pre-download snapshot, because the store's return value is not kept here.
            RaiseActivity(job, "ResultReceived",
                "The validated server result is durable locally.",
                ActivitySeverity.Information);
            return true;
        }

        private async Task<bool> PreparePlatformTerminalAsync(JobSnapshot job,
            CancellationToken cancellationToken)
        {
            OutputPreparationResult outcome;
            // I/O, access and Win32 errors mean the destination is unreachable, so the job is
            // retried. A NeedsReview outcome goes to review.
            try
            {
                outcome = platformOutputWriter.PrepareTerminalFailure(job.Record,
                    DestinationFor(job.Record), cancellationToken);
            }
            catch (Exception exception) when
                (exception is System.IO.IOException
                 || exception is UnauthorizedAccessException
                 || exception is System.ComponentModel.Win32Exception)
            {
                return await ScheduleOutputRetryAsync(job, exception, cancellationToken).ConfigureAwait(false);
            }
            if (outcome.Outcome == OutputPreparationOutcome.NeedsReview)
            {
                return await MovePlatformToReviewAsync(job, outcome.ErrorCode,
                    outcome.ErrorMessage, cancellationToken).ConfigureAwait(false);
            }
            // After preparation succeeds, the job enters terminal publishing. Publication
            // continues in the same call with the snapshot the store returns.
            var publishing = await jobStore.BeginTerminalPublishingAsync(job.Record.JobId,
                cancellationToken).ConfigureAwait(false);
            return await FinishPlatformPublicationAsync(publishing, true, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Runs two recorded stages, publication then acknowledgement, each skipped once its stage
        /// value is set, then completes the job. After a transient acknowledgement failure, for
        /// example, the next pass skips publishing and only re-acknowledges.
        /// </summary>
        private async Task<bool> FinishPlatformPublicationAsync(JobSnapshot job,
            bool terminalFailure, CancellationToken cancellationToken)
        {
            var current = job;
            if (!string.Equals(current.Record.DeliveryStage, "published", StringComparison.Ordinal))
            {
                PublicationResult publication;
                try
                {
                    // The flag selects between terminal error output and the downloaded result
                    // spool. Both writer calls handle an earlier partial publication.
                    publication = terminalFailure
                        ? platformOutputWriter.PublishTerminalFailureOrRecover(current.Record,
                            DestinationFor(current.Record), cancellationToken)
                        : platformOutputWriter.PublishResultOrRecover(current.Record,
                            jobStore.GetResultSpoolPath(current.Record.JobId),
                            DestinationFor(current.Record), cancellationToken);
                }
                catch (System.IO.InvalidDataException)
                {
                    // A spool that fails validation is not retried; the job goes to review.
                    return await MovePlatformToReviewAsync(current, "invalid_result_spool",
                        "The protected result spool failed validation.", cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception exception) when
                    (exception is System.IO.IOException
                     || exception is UnauthorizedAccessException
                     || exception is System.ComponentModel.Win32Exception)
                {
                    return await ScheduleOutputRetryAsync(current, exception, cancellationToken).ConfigureAwait(false);
                }
                if (publication.Outcome == PublicationOutcome.NeedsReview)
                {
                    return await MovePlatformToReviewAsync(current, publication.ErrorCode,
                        publication.ErrorMessage, cancellationToken).ConfigureAwait(false);
                }
                // Publication is recorded before acknowledging, so a failed acknowledgement does
                // not cause the output to be written again.
                current = await jobStore.MarkPublishedAsync(current.Record.JobId,
                    cancellationToken).ConfigureAwait(false);
                RaiseActivity(current, "Published", terminalFailure
                    ? "The terminal error output is durably published."
                    : "The result output is durably published.", ActivitySeverity.Information);
            }

            if (!string.Equals(current.Record.AcknowledgementStage, "acknowledged", StringComparison.Ordinal))
            {
                // Captured before acknowledging, for the credential-change check on failure.
                var requestGeneration = Interlocked.Read(ref credentialGeneration);
                var response = await platformApiClient.AcknowledgeAsync(current.Record,
                    terminalFailure, cancellationToken).ConfigureAwait(false);
                if (response.Outcome != PlatformApiOutcome.Success)
                {
                    return await HandlePlatformFailureAsync(current, response,
                        requestGeneration, cancellationToken).ConfigureAwait(false);
                }
                // Stores the server's acknowledgement time. A success without an endpoint throws
                // before anything is written.
                current = await jobStore.RecordAcknowledgedAsync(current.Record.JobId,
                    response.Value.AcknowledgedAtUtc, RequireEndpoint(response.Endpoint),
                    cancellationToken).ConfigureAwait(false);
            }
            // Reached only once both the publication and acknowledgement stages are recorded.
            await jobStore.CompletePlatformAsync(current.Record.JobId,
                cancellationToken).ConfigureAwait(false);
            RaiseActivity(current, "Completed",
                "Publication and delivery acknowledgement are durable.",
                ActivitySeverity.Information);
            return true;
        }

        /// <summary>
        /// Captures any server feedback, then routes the failure. On an authentication failure, a
        /// generation that changed since the request means the rejection belongs to the old
        /// credential: it is dropped and the job is left untouched. Otherwise the job goes to
        /// credential review. Transient failures retry, and every other outcome goes to review.
        /// </summary>
        private async Task<bool> HandlePlatformFailureAsync<T>(JobSnapshot job,
            PlatformApiResult<T> response, long requestGeneration,
            CancellationToken cancellationToken)
        {
            if (response.RequestFeedback != null)
            {
                CaptureDisplay(job, null, clock.UtcNow, response.RequestFeedback);
            }

            if (response.Outcome == PlatformApiOutcome.AuthenticationFailure)
            {
                if (requestGeneration != Interlocked.Read(ref credentialGeneration))
                {
                    return true;
                }
                await MovePlatformToReviewAsync(job, "credential_blocked",
                    "Installation access was rejected or is unavailable. Contact the owner; this durable job is retained.",
                    cancellationToken).ConfigureAwait(false);
                // Covers a credential change that lands between the first check and the review
                // write. Blocked jobs are resumed, so they are not stranded under the new
                // credential.
                if (requestGeneration != Interlocked.Read(ref credentialGeneration))
                {
                    await jobStore.ResumeCredentialBlockedJobsAsync(
                        clock.UtcNow, cancellationToken).ConfigureAwait(false);
                }
                return true;
            }
            if (response.Outcome == PlatformApiOutcome.TransientFailure)
            {
                // When feedback was captured, a generic message replaces the client's, pointing to
                // the job details instead.
                return await SchedulePlatformRetryAsync(job, response.ErrorCode,
                    response.RequestFeedback == null
                        ? response.ErrorMessage
                        : "The server request did not complete. See job details for available server feedback.",
                    response.Endpoint, response.RetryAfter, cancellationToken).ConfigureAwait(false);
            }
            // submissionRejected is set only for a permanent failure on a job the server never
            // accepted.
            return await MovePlatformToReviewAsync(job, response.ErrorCode,
                response.RequestFeedback == null
                    ? response.ErrorMessage
                    : "The server rejected this request. See job details for available server feedback.",
                cancellationToken,
                submissionRejected: response.Outcome == PlatformApiOutcome.PermanentFailure
                    && !job.Record.ServerAcceptedAtUtc.HasValue).ConfigureAwait(false);
        }

        private async Task<bool> SchedulePlatformRetryAsync(JobSnapshot job,
            string errorCode, string errorMessage, Uri endpoint, TimeSpan? retryAfter,
            CancellationToken cancellationToken)
        {
            // checked makes an exhausted retry count throw OverflowException instead of wrapping
            // negative.
            var nextRetryCount = checked(job.Record.RetryCount + 1);
            // A server Retry-After replaces the policy delay only when it is longer, and then at
            // most MaximumRetryDelay. Policy 20 s with Retry-After 90 s and a 60 s maximum gives
            // 60 s. Retry-After 10 s keeps 20 s.
            var delay = policy.GetRetryDelay(job.Record.JobId, nextRetryCount);
            if (retryAfter.HasValue && retryAfter.Value > delay)
            {
                delay = retryAfter.Value > policy.MaximumRetryDelay
                    ? policy.MaximumRetryDelay
                    : retryAfter.Value;
            }
            var nextAttemptUtc = clock.UtcNow + delay;
            await jobStore.RecordPlatformRetryAsync(job.Record.JobId, nextAttemptUtc,
                errorCode, errorMessage, endpoint?.AbsoluteUri, cancellationToken)
                .ConfigureAwait(false);
            // Maps the code to an activity status: an exact sign-in code, then the output_ or
            // network_ prefixes, then Retrying for anything else, including null.
            var retryStatus = errorCode == "waiting_for_windows_sign_in"
                ? "WaitingForWindowsSignIn"
                : errorCode != null
                    && (errorCode.StartsWith("output_", StringComparison.Ordinal)
                        || errorCode.StartsWith("network_", StringComparison.Ordinal))
                ? "OutputUnavailable"
                : "Retrying";
            RaiseActivity(job, retryStatus,
                "The durable job will retry automatically. Code: " + SafeActivityCode(errorCode),
                ActivitySeverity.Warning);
            return true;
        }

        /// <summary>
        /// Takes the code and message from a NetworkAccessException or WorkFolderAccessException
        /// when the exception is one, otherwise generic output values. With no endpoint or
        /// Retry-After, only the policy backoff applies.
        /// </summary>
        private Task<bool> ScheduleOutputRetryAsync(JobSnapshot job, Exception exception, CancellationToken cancellationToken)
        {
            return SchedulePlatformRetryAsync(job,
                (exception as NetworkAccessException)?.Code
                    ?? (exception as WorkFolderAccessException)?.Code
                    ?? "output_unavailable",
                (exception as NetworkAccessException)?.Message
                    ?? (exception as WorkFolderAccessException)?.Message
                    ?? "The frozen output destination is unavailable; this job remains queued.",
                null, null, cancellationToken);
        }

        /// <summary>
        /// Always returns true, so callers report the pass as work done.
        /// </summary>
        private async Task<bool> MovePlatformToReviewAsync(JobSnapshot job,
            string errorCode, string errorMessage, CancellationToken cancellationToken,
            bool submissionRejected = false)
        {
            await jobStore.RequireReviewAsync(job.Record.JobId, errorCode, errorMessage,
                cancellationToken, submissionRejected).ConfigureAwait(false);
            RaiseActivity(job, "NeedsReview",
                "The job requires review. Code: " + SafeActivityCode(errorCode),
                ActivitySeverity.Error);
            return true;
        }

        private void CaptureDisplay(JobSnapshot job, JobDisplayUpdate update,
            DateTime observedAtUtc, ServerRequestFeedback request = null)
        {
            // A non-null diagnostic means the server details were not saved. It is reported as a
            // warning, never thrown.
            var diagnostic = jobStore.Display.Capture(job.Record, update, observedAtUtc, request);
            if (diagnostic != null)
            {
                RaiseActivity(job, "DisplayUnavailable",
                    "Server details could not be saved. Code: " + diagnostic,
                    ActivitySeverity.Warning);
            }
        }

        private static string SafeActivityCode(string code)
        {
            // Codes are embedded in activity text only when IsToken accepts them within 64
            // characters. Anything else becomes a fixed placeholder.
            return ServerFeedbackSnapshot.IsToken(code, 64) ? code : "unspecified_error";
        }

        /// <summary>
        /// Without a canonical request, the configured output directory is used. Otherwise the
        /// output goes to the directory of the input's output stem; for example, a stem of
        /// C:\out\job1 gives C:\out.
        /// </summary>
        private string DestinationFor(JobRecord record)
        {
            if (string.IsNullOrEmpty(record.CanonicalRequest))
            {
                return outputDirectory;
            }
            var input = LdsOutputBundle.ReadInput(record);
            return System.IO.Path.GetDirectoryName(input.OutputStem);
        }

        private void RaiseActivity(JobSnapshot job, string status, string message,
            ActivitySeverity severity)
        {
            // Invoked synchronously on the processing path, so an exception thrown by a subscriber
            // propagates to the caller. With no subscribers, nothing happens.
            Activity?.Invoke(this, new ActivityEventArgs(clock.UtcNow, job.Record.JobId,
                status, SafeMessage(message), severity));
        }

        private static bool IsWaitingStatus(string status)
        {
            // Comparisons are ordinal and case-sensitive, so "Accepted" does not match and would
            // reach the review branch.
            return string.Equals(status, "accepted", StringComparison.Ordinal)
                || string.Equals(status, "calculating", StringComparison.Ordinal)
                || string.Equals(status, "retry_waiting", StringComparison.Ordinal);
        }

        private static string RequireEndpoint(Uri endpoint)
        {
            if (endpoint == null)
            {
                throw new InvalidOperationException(
                    "A successful API response requires an endpoint identity.");
            }
            return endpoint.AbsoluteUri;
        }

        private static string SafeMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "An unspecified processing error occurred.";
            }
            // Line breaks and tabs become spaces so each message stays single-line, then the
            // result is trimmed and cut to 512 characters; a 600-character message keeps its first
            // 512.
            var normalized = message.Replace('\r', ' ').Replace('\n', ' ')
                .Replace('\t', ' ').Trim();
            return normalized.Length > 512 ? normalized.Substring(0, 512) : normalized;
        }
    }
}
