/*
 * Builds the service's views of recent jobs from job snapshots: a filtered, sorted, paged history
 * list plus a detail view for a single job. Query drops jobs that have left history, applies the
 * name search, orders the rest, turns each into a row through ProjectOne and optionally keeps only
 * rows needing attention. It then clears CanRetry on originals that already have a retry, and
 * clamps the page offset. ProjectOne reads cached display metadata through the JobDisplayStore
 * passed to the constructor, while Details receives a view its caller has already read. Status
 * text, archive state, message counts and error codes are derived by the static helpers that
 * follow.
 */
using Caldaro.Core.Control;
using Caldaro.Core.Files;
using Caldaro.Core.Network;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caldaro.Core.Jobs
{
    internal sealed class RecentJobProjector
    {
        /// <summary>
        /// Page size for Query, taken from ServiceHistoryQuery so the projector and the query agree
        /// on page boundaries.
        /// </summary>
        internal const int MaximumJobs = ServiceHistoryQuery.JobPageSize;

        private readonly JobDisplayStore display;

        internal RecentJobProjector(JobDisplayStore display)
        {
            this.display = display ?? throw new ArgumentNullException("display");
        }

        internal ServiceJobProjection[] Project(IEnumerable<JobSnapshot> jobs)
        {
            // Uses a default-constructed query and the current UTC time, and returns only the page
            // rows, not the total count or offset.
            return Query(jobs, new ServiceHistoryQuery(), DateTime.UtcNow).Jobs;
        }

        internal ServiceHistoryProjection Query(IEnumerable<JobSnapshot> jobs, ServiceHistoryQuery query, DateTime now)
        {
            if (query == null || !query.IsValid())
            {
                throw new ArgumentException("The history query is invalid.");
            }
            // A null search becomes empty and surrounding spaces are trimmed, so a search made
            // only of whitespace matches every job.
            var search = (query.Search ?? string.Empty).Trim();
            // The input is enumerated once here because the retry set and the row pipeline both
            // walk it.
            var values = jobs.ToArray();
            // Holds the ids of jobs that some other job names as its RetryOfJobId; it is built
            // from all jobs, including those that have already dropped out of history.
            var retriedOriginals = new HashSet<Guid>(values.Where(job => job.Record.RetryOfJobId.HasValue)
                .Select(job => job.Record.RetryOfJobId.Value));
            // Newest acceptance comes first, and JobId breaks ties so paging stays stable between
            // calls. The attention filter runs after projection because NeedsAttention is only
            // known once a row is built.
            var rows = values
                .Where(job => InHistory(job, now))
                .Where(job => search.Length == 0 ||
                    (job.Record.JobName ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(job => job.Record.AcceptedAtUtc)
                .ThenBy(job => job.Record.JobId)
                .Select(ProjectOne)
                .Where(row => !query.AttentionOnly || row.NeedsAttention)
                .ToArray();
            foreach (var row in rows)
            {
                // A job that is otherwise retryable loses CanRetry once any retry of it exists, so
                // it can be retried at most once from this list.
                row.CanRetry = row.CanRetry && !retriedOriginals.Contains(row.JobId);
            }
            // Clamps the offset to the start of the last page. For example, with a page size of 20
            // and 45 rows the last page starts at (44 / 20) * 20 = 40, so a requested offset of
            // 100 becomes 40, while 5 is used unchanged. With no rows the offset is 0.
            var offset = rows.Length == 0 ? 0 : Math.Min(query.JobOffset, ((rows.Length - 1) / MaximumJobs) * MaximumJobs);
            // JobCount counts every matching row, not just the rows returned on this page.
            return new ServiceHistoryProjection
            {
                AsOfUtc = now.ToUniversalTime(),
                JobCount = rows.Length,
                JobOffset = offset,
                Jobs = rows.Skip(offset).Take(MaximumJobs).ToArray()
            };
        }

        /// <summary>
        /// Active jobs, and finished jobs that are neither archived nor a retry (whose input stays
        /// with its original attempt), stay visible however old they are. Other finished jobs drop
        /// out 24 hours after acknowledgement, or failing that after archiving, or failing that
        /// after acceptance.
        /// </summary>
        internal static bool InHistory(JobSnapshot job, DateTime now)
        {
            // Every state other than Completed and Failed counts as active.
            if (job.State != JobState.Completed && job.State != JobState.Failed)
            {
                return true;
            }
            if (!job.Record.ArchiveCompletedAtUtc.HasValue && !job.Record.RetryOfJobId.HasValue)
            {
                return true;
            }
            // Example: a job acknowledged 30 hours before now is hidden even if it was archived 10
            // hours ago, because acknowledgement takes precedence.
            var reference = job.Record.AcknowledgedAtUtc ??
                job.Record.ArchiveCompletedAtUtc ?? job.Record.AcceptedAtUtc;
            // Only now is converted to UTC; the stored reference time is compared as it is.
            return reference >= now.ToUniversalTime().AddHours(-24);
        }

        private ServiceJobProjection ProjectOne(JobSnapshot job)
        {
            var record = job.Record;
            var view = display.Read(record);
            var metadata = view.Record;
            // A terminal_failed server status counts as failure even when the local state is not
            // Failed.
            var failed = job.State == JobState.Failed || record.ServerStatus == "terminal_failed";
            // Only the severities warning and error count as problems; other severities leave
            // HasWarnings false.
            var hasProblems = metadata != null && metadata.Feedback != null &&
                metadata.Feedback.Items.Any(item => item.Severity == "warning" || item.Severity == "error");
            // ErrorCode checks the archive error first, unlike Details, which leaves the archive
            // code out. The conditional operator binds looser than ??, so Rx is empty when there
            // is no metadata, and also when CloneRx returns null.
            return new ServiceJobProjection
            {
                JobId = record.JobId,
                JobName = record.JobName,
                AcceptedAtUtc = record.AcceptedAtUtc,
                Status = StatusFor(job),
                Successful = job.State == JobState.Completed && !failed,
                ErrorCode = SafeCode(record.ArchiveErrorCode ?? record.ReviewCode ?? record.ErrorCode ?? record.LastAttemptErrorCode),
                HasWarnings = hasProblems,
                NeedsAttention = failed || job.State == JobState.NeedsReview || hasProblems ||
                    record.ArchiveErrorCode != null || record.LastAttemptErrorCode != null ||
                    view.CacheState == "invalid" || view.CacheState == "write_failed" ||
                    (metadata != null &&
                       (metadata.FeedbackState == "invalid" || metadata.FeedbackState == "conflict")),
                MessageCount = MessageCount(metadata),
                DisplayState = view.CacheState == "saved" ? metadata.FeedbackState : view.CacheState,
                FeedbackTruncated = metadata != null && metadata.Feedback != null && metadata.Feedback.Truncated,
                ArchiveState = ArchiveStateFor(job),
                CanRetry = JobStore.IsRetryableFailure(record),
                RetryOfJobId = record.RetryOfJobId,
                Rx = metadata == null ? new EyeRxSummary[0] : JobDisplayStore.CloneRx(metadata.OriginalRx) ??
                    new EyeRxSummary[0]
            };
        }

        /// <summary>
        /// The checks run in priority order: a retry reports "original_attempt", because only an
        /// original attempt archives the input they share.
        /// </summary>
        private static string ArchiveStateFor(JobSnapshot job)
        {
            // A retry gets "original_attempt" even if it has archive fields of its own, because
            // this check runs before the others.
            if (job.Record.RetryOfJobId.HasValue)
            {
                return "original_attempt";
            }
            if (job.Record.ArchiveCompletedAtUtc.HasValue)
            {
                return "archived";
            }
            if (job.Record.ArchiveErrorCode != null)
            {
                return "error";
            }
            // Whether archiving is due is decided by InputArchiver.Eligible from the job state and
            // record.
            return InputArchiver.Eligible(job.State, job.Record) ? "pending" : "awaiting_delivery";
        }

        /// <summary>
        /// Unlike ProjectOne, this takes a display view its caller has already read. Without
        /// metadata, FeedbackState is "missing", DetailsUnavailable is true and the calculation
        /// version is 0.
        /// </summary>
        internal static ServiceJobDetails Details(JobSnapshot job, JobDisplayView view)
        {
            var record = job.Record;
            var metadata = view.Record;
            // Feedback is cloned and the request error is copied into a new ApiError, so the
            // returned details share no metadata objects with the view.
            return new ServiceJobDetails
            {
                JobId = record.JobId,
                JobName = record.JobName,
                SourceFileName = SourceName(record.SourcePath),
                ArchivePath = record.ArchivePath,
                ArchiveState = ArchiveStateFor(job),
                ArchiveErrorCode = record.ArchiveErrorCode,
                Status = StatusFor(job),
                DesignName = metadata == null ? null : metadata.DesignName,
                RetryOfJobId = record.RetryOfJobId,
                CalculationContract = metadata == null || metadata.Calculation == null ?
                    null : metadata.Calculation.Contract,
                CalculationVersion = metadata == null || metadata.Calculation == null ?
                    0 : metadata.Calculation.Version,
                ServerAcceptedAtUtc = record.ServerAcceptedAtUtc,
                ErrorCode = SafeCode(record.ReviewCode ?? record.ErrorCode ?? record.LastAttemptErrorCode),
                Feedback = metadata == null || metadata.Feedback == null ? null : metadata.Feedback.Clone(),
                FeedbackState = metadata == null ? "missing" : metadata.FeedbackState,
                CacheState = view.CacheState,
                ObservedAtUtc = metadata == null ? (DateTime?)null : metadata.ObservedAtUtc,
                FeedbackAtUtc = metadata == null ? null : metadata.FeedbackAtUtc,
                DetailsUnavailable = metadata == null || metadata.DetailsUnavailable,
                RequestError = metadata == null || metadata.RequestError == null ? null :
                    new ApiError
                    {
                        Code = metadata.RequestError.Code,
                        Message = metadata.RequestError.Message
                    }
            };
        }

        /// <summary>
        /// Checks run in priority order, so failure outranks completion, and a Completed job whose
        /// server status is terminal_failed shows as "Failed".
        /// </summary>
        private static string StatusFor(JobSnapshot job)
        {
            var record = job.Record;
            if (job.State == JobState.Failed || record.ServerStatus == "terminal_failed")
            {
                return "Failed";
            }
            if (job.State == JobState.Completed)
            {
                return "Complete";
            }
            if (job.State == JobState.NeedsReview)
            {
                return "Needs review";
            }
            // "Retrying" needs both a positive retry count and a scheduled next attempt; either
            // one alone falls through.
            if (record.RetryCount > 0 && record.NextAttemptUtc.HasValue)
            {
                return "Retrying";
            }
            // Any state not matched above other than Pending, for example a job awaiting delivery,
            // shows as "Publishing".
            return job.State == JobState.Pending ?
                (record.ServerAcceptedAtUtc.HasValue ? "Calculating" : "Queued") :
                "Publishing";
        }

        /// <summary>
        /// Returns null when there is no metadata, or when the metadata holds neither feedback nor
        /// a request error, so callers can tell the difference between having no information and
        /// having zero messages.
        /// </summary>
        private static int? MessageCount(JobDisplayRecord record)
        {
            if (record == null || record.Feedback == null && record.RequestError == null)
            {
                return null;
            }
            var feedback = record.Feedback == null ? 0 : record.Feedback.Items.Length;
            // The request error adds one message unless a feedback item has the same code and
            // message. For example, 3 items plus a matching error gives 3, a non-matching error
            // gives 4, and an error with no feedback gives 1.
            var displayedError = record.RequestError == null || record.Feedback != null &&
                record.Feedback.Items.Any(item => item.Code == record.RequestError.Code &&
                    item.Message == record.RequestError.Message)
                    ? 0 : 1;
            return feedback + displayedError;
        }

        private static string SourceName(string path)
        {
            // Splits on whichever separator comes last, either backslash or slash, so
            // "C:\in/a.lds" gives "a.lds". With no separator the index is -1 and the whole path is
            // returned.
            return path == null ? null : path.Substring(Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/')) + 1);
        }

        private static string SafeCode(string value)
        {
            // A code is returned only if it is 1 to 64 characters of lowercase ASCII letters,
            // digits or underscores; "Timeout" or a code with a space becomes null rather than
            // being shown.
            if (string.IsNullOrEmpty(value) || value.Length > 64 ||
                !value.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'))
            {
                return null;
            }
            return value;
        }

    }
}
