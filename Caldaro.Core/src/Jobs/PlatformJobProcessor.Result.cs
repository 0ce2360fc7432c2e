/*
 * Checks the output folder for a job whose result is spooled, then records the move to Publishing
 * and publishes. A bad spool or a conflicting file sends the job to review, while access failures
 * schedule a retry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Files;

namespace Caldaro.Core.Jobs
{
    public sealed partial class PlatformJobProcessor
    {
        /// <summary>
        /// The result lane's counterpart of PreparePlatformTerminalAsync: the output folder is
        /// checked against the spooled bundle before the job durably moves to Publishing.
        /// </summary>
        private async Task<bool> PreparePlatformResultAsync(JobSnapshot job, CancellationToken cancellationToken)
        {
            OutputPreparationResult outcome;
            try
            {
                // Nothing is written here, so any failure leaves the job in its current durable
                // state.
                outcome = platformOutputWriter.PrepareResult(job.Record, jobStore.GetResultSpoolPath(job.Record.JobId),
                    DestinationFor(job.Record), cancellationToken);
            }
            catch (System.IO.InvalidDataException)
            {
                return await MovePlatformToReviewAsync(job, "invalid_result_spool",
                    "The protected result spool failed validation.", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when
                (exception is System.IO.IOException
                 || exception is UnauthorizedAccessException
                 || exception is System.ComponentModel.Win32Exception)
            {
                // DirectoryNotFoundException is an IOException, so an unavailable output folder is
                // retried later rather than sent to review.
                return await ScheduleOutputRetryAsync(job, exception, cancellationToken).ConfigureAwait(false);
            }
            if (outcome.Outcome == OutputPreparationOutcome.NeedsReview)
            {
                return await MovePlatformToReviewAsync(job, outcome.ErrorCode,
                    outcome.ErrorMessage, cancellationToken).ConfigureAwait(false);
            }
            // The move to Publishing is recorded only after the folder has passed the check.
            var publishing = await jobStore.BeginPublishingAsync(job.Record.JobId,
                cancellationToken).ConfigureAwait(false);
            return await FinishPlatformPublicationAsync(publishing, false, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
