using System;
using System.Linq;
using Caldaro.Core.Jobs;

namespace Caldaro.Core.Network
{
    /// <summary>
    /// Rules for the text and metadata the platform sends. The Validate methods return null for a
    /// valid value, or the reason it is refused.
    /// </summary>
    internal static class PlatformMetadata
    {
        internal const long MaximumResultBytes = 64L * 1024 * 1024;
        internal const long MaximumPollAfterSeconds = 86400;
        private static readonly string[] KnownStatuses = { "accepted", "calculating", "retry_waiting", "succeeded", "terminal_failed", "delivered" };

        /// <summary>
        /// Non-blank text of at most maximumLength characters, without control characters or
        /// unpaired surrogates.
        /// </summary>
        internal static bool SafeText(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength || value.Any(char.IsControl)) return false;
            for (int index = 0; index < value.Length; index++)
            {
                if (char.IsHighSurrogate(value[index]) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1])) index++;
                else if (char.IsSurrogate(value[index])) return false;
            }
            return true;
        }

        /// <summary>A calculation contract name such as "lds": 1 to 32 lower-case letters, digits, '_', '.' or '-'.</summary>
        internal static bool SafeContract(string value)
        {
            return !string.IsNullOrEmpty(value) && value.Length <= 32
                && value.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-');
        }

        internal static bool IsKnownStatus(string status)
        {
            return KnownStatuses.Contains(status, StringComparer.Ordinal);
        }

        /// <summary>
        /// A projection must describe this job with a known status and a UTC acceptance time that
        /// does not change once recorded. A result comes only with succeeded (or delivered) and a
        /// failure only with terminal_failed, naming the same job.
        /// </summary>
        internal static string ValidateProjection(PlatformJobProjection projection, JobRecord record)
        {
            if (projection == null || record == null || projection.JobId != record.JobId) return "The job status does not name this job.";
            if (!IsKnownStatus(projection.Status)) return "The job status is not recognized.";
            if (projection.AcceptedAtUtc == default(DateTime) || projection.AcceptedAtUtc.Kind != DateTimeKind.Utc
                || (record.ServerAcceptedAtUtc.HasValue && projection.AcceptedAtUtc != record.ServerAcceptedAtUtc.Value))
                return "The job acceptance time is invalid or changed.";
            if (projection.PollAfterSeconds < 0 || projection.PollAfterSeconds > MaximumPollAfterSeconds) return "The poll interval is out of range.";
            bool succeeded = projection.Status == "succeeded", delivered = projection.Status == "delivered";
            if (succeeded && projection.Result == null) return "A succeeded job must describe its result.";
            if (projection.Result != null && !succeeded && !delivered) return "Only a succeeded job may carry a result.";
            if (projection.Result != null)
            {
                string result = ValidateResultMetadata(projection.Result);
                if (result != null) return result;
            }
            bool terminal = projection.Status == "terminal_failed";
            if (terminal != (projection.Failure != null)) return "A failure record must come with, and only with, a terminal failure.";
            if (terminal && (projection.Failure.JobId != record.JobId || string.IsNullOrWhiteSpace(projection.Failure.Code)
                || string.IsNullOrWhiteSpace(projection.Failure.Message) || projection.Failure.FailedAtUtc.Kind != DateTimeKind.Utc))
                return "The terminal failure record is invalid.";
            if (projection.DeliveredAtUtc.HasValue && (!delivered || projection.DeliveredAtUtc.Value.Kind != DateTimeKind.Utc))
                return "Only a delivered job may carry a delivery time.";
            return null;
        }

        /// <summary>A zip of 1 byte to 64 MiB, its lower-case SHA-256, a calculation version and a UTC creation time.</summary>
        internal static string ValidateResultMetadata(PlatformResultMetadata metadata)
        {
            if (metadata == null) return "The result metadata is missing.";
            if (!string.Equals(metadata.MediaType, "application/zip", StringComparison.OrdinalIgnoreCase)) return "The result is not a zip bundle.";
            if (metadata.ByteLength < 1 || metadata.ByteLength > MaximumResultBytes) return "The result size is out of range.";
            if (metadata.Sha256 == null || metadata.Sha256.Length != 64 || !metadata.Sha256.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                return "The result checksum is not a lower-case SHA-256.";
            if (!SafeText(metadata.CalculationVersion, 64)) return "The result calculation version is invalid.";
            if (metadata.CreatedAtUtc == default(DateTime) || metadata.CreatedAtUtc.Kind != DateTimeKind.Utc) return "The result creation time is invalid.";
            return null;
        }
    }
}
