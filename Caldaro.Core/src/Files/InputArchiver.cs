using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Caldaro.Core.Jobs;
using Caldaro.Core.Network;
using Caldaro.Core.Security;

namespace Caldaro.Core.Files
{
    /// <summary>
    /// Moves a finished job's input out of the input folder into "archive" beside it, or
    /// "archive\failed" for a job that failed. A manual retry reuses its parent's input, so only
    /// original attempts are archived.
    /// </summary>
    internal sealed class InputArchiver
    {
        internal const string FolderName = "archive";

        internal static bool Eligible(JobState state, JobRecord record)
        {
            return (state == JobState.Completed || state == JobState.Failed) && !record.RetryOfJobId.HasValue;
        }

        /// <summary>
        /// No archive fields before the first attempt; afterwards a rooted path, at least one
        /// attempt, and either a completion time or the time of the next attempt (with the last
        /// error code, if any).
        /// </summary>
        internal static bool ValidProgress(JobRecord record, JobState state)
        {
            if (record.ArchivePath == null)
            {
                return !record.ArchiveCompletedAtUtc.HasValue && !record.ArchiveNextAttemptUtc.HasValue
                    && record.ArchiveErrorCode == null && record.ArchiveAttemptCount == 0;
            }
            if (!Eligible(state, record) || record.ArchiveAttemptCount < 1 || !Path.IsPathRooted(record.ArchivePath)) return false;
            if (record.ArchiveCompletedAtUtc.HasValue)
            {
                return record.ArchiveCompletedAtUtc.Value.Kind == DateTimeKind.Utc && !record.ArchiveNextAttemptUtc.HasValue && record.ArchiveErrorCode == null;
            }
            return record.ArchiveNextAttemptUtc.HasValue && record.ArchiveNextAttemptUtc.Value.Kind == DateTimeKind.Utc
                && (record.ArchiveErrorCode == null || ServerFeedbackSnapshot.IsToken(record.ArchiveErrorCode, 64));
        }

        /// <summary>
        /// The archived copy keeps the input's name; after a name conflict the alternate name adds
        /// the job id and the attempt number, so each retry of the move picks a new name.
        /// </summary>
        internal static string PathFor(JobRecord record, JobState state, bool alternate)
        {
            string name = Path.GetFileName(record.SourcePath);
            if (alternate)
            {
                name = Path.GetFileNameWithoutExtension(name) + "." + record.JobId.ToString("N") + "-"
                    + (record.ArchiveAttemptCount + 1).ToString(CultureInfo.InvariantCulture) + Path.GetExtension(name);
            }
            string folder = Path.Combine(Path.GetDirectoryName(record.SourcePath), FolderName);
            // A job the platform ended as terminal_failed completes locally, yet it failed.
            bool failed = state == JobState.Failed || record.ServerStatus == "terminal_failed";
            return Path.Combine(failed ? Path.Combine(folder, "failed") : folder, name);
        }

        /// <summary>
        /// Moves the input to the recorded archive path. Returns null when the input is archived,
        /// including when an earlier attempt already moved it, or an error code to retry later.
        /// </summary>
        internal string MoveOrRecover(JobRecord record, CancellationToken cancellationToken)
        {
            try
            {
                NetworkWorkAccess.ThrowIfCancellationRequested(cancellationToken);
                bool sourceExists = WorkFile.Exists(record.SourcePath);
                if (WorkFile.Exists(record.ArchivePath))
                {
                    return !sourceExists && Matches(record.ArchivePath, record) ? null : "archive_destination_conflict";
                }
                if (!sourceExists) return "archive_source_missing";
                // A file replaced or edited since capture is not this job's input.
                if (!Matches(record.SourcePath, record)) return "archive_source_changed";
                Directory.CreateDirectory(Path.GetDirectoryName(record.ArchivePath));
                File.Move(record.SourcePath, record.ArchivePath);
                return null;
            }
            catch (UnauthorizedAccessException) { return "archive_access_denied"; }
            catch (IOException) { return "archive_unavailable"; }
        }

        private static bool Matches(string path, JobRecord record)
        {
            var info = new FileInfo(path);
            if (info.Length != record.SourceLength || info.LastWriteTimeUtc.Ticks != record.SourceLastWriteUtc.Ticks) return false;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return SourceIdentity.ComputeSha256Hex(stream) == record.SourceSha256;
            }
        }
    }
}
