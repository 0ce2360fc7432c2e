using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security;
using Caldaro.Core.Configuration;
using Caldaro.Core.Files;
using Caldaro.Core.History;
using Caldaro.Core.Network;
using Caldaro.Core.Runtime;
using Caldaro.Core.Security;

namespace Caldaro.Core.Control
{
    [DataContract]
    public sealed class ServiceHistoryQuery
    {
        /// <summary>
        /// Maximum rows per page, which ServiceHistoryProjection.IsValid enforces on replies.
        /// </summary>
        public const int JobPageSize = 30, ActivityPageSize = 20;
        [DataMember(Name = "job_offset", Order = 1)] public int JobOffset { get; set; }
        [DataMember(Name = "activity_offset", Order = 2)] public int ActivityOffset { get; set; }
        [DataMember(Name = "attention_only", Order = 3)] public bool AttentionOnly { get; set; }
        [DataMember(Name = "search", Order = 4)] public string Search { get; set; } = string.Empty;
        [DataMember(Name = "include_activity", Order = 5)] public bool IncludeActivity { get; set; }
        internal bool IsValid()
        {
            // Offsets are limited to 0 through 10,000,000 and search text to 64 safe characters;
            // an empty search means no filter.
            return JobOffset >= 0 && JobOffset <= 10000000 && ActivityOffset >= 0 && ActivityOffset <= 10000000
                && (string.IsNullOrEmpty(Search) || PlatformMetadata.SafeText(Search, 64));
        }
    }

    [DataContract]
    public sealed class ServiceHistoryProjection
    {
        [DataMember(Name = "jobs", Order = 1)] public ServiceJobProjection[] Jobs { get; set; } = new ServiceJobProjection[0];
        [DataMember(Name = "job_count", Order = 2)] public int JobCount { get; set; }
        [DataMember(Name = "job_offset", Order = 3)] public int JobOffset { get; set; }
        [DataMember(Name = "activity", Order = 4)] public ServiceActivityProjection[] Activity { get; set; } = new ServiceActivityProjection[0];
        [DataMember(Name = "activity_count", Order = 5)] public int ActivityCount { get; set; }
        [DataMember(Name = "activity_offset", Order = 6)] public int ActivityOffset { get; set; }
        [DataMember(Name = "as_of_utc", Order = 7)] public DateTime AsOfUtc { get; set; }
        [DataMember(Name = "activity_unavailable", Order = 8)] public bool ActivityUnavailable { get; set; }
        internal bool IsValid()
        {
            // Validate wire values without trusting folder text or UI copy.
            return AsOfUtc.Kind == DateTimeKind.Utc && AsOfUtc != default(DateTime) && ValidPage(JobOffset, JobCount, Jobs == null ? -1 : Jobs.Length, ServiceHistoryQuery.JobPageSize)
                && ValidPage(ActivityOffset, ActivityCount, Activity == null ? -1 : Activity.Length, ServiceHistoryQuery.ActivityPageSize)
                && Jobs.All(row => row != null && row.JobId != Guid.Empty && row.AcceptedAtUtc.Kind == DateTimeKind.Utc
                    && row.RetryOfJobId != Guid.Empty && row.RetryOfJobId != row.JobId
                    && (!row.CanRetry || (!row.Successful && (row.Status == "Failed" || row.Status == "Needs review")))
                    && (row.JobName == null || LdsJobName.IsPortableStem(row.JobName))
                    && PlatformMetadata.SafeText(row.Status, 32) && (row.ErrorCode == null || ServerFeedbackSnapshot.IsToken(row.ErrorCode, 64))
                    && (row.Rx != null && (row.Rx.Length == 0 || OptionalDisplayJson.ValidRx(row.Rx)) && (!row.MessageCount.HasValue || (row.MessageCount.Value >= 0 && row.MessageCount.Value <= 65)))
                    && PlatformMetadata.SafeText(row.DisplayState, 32) && PlatformMetadata.SafeText(row.ArchiveState, 32))
                && Jobs.Select(row => row.JobId).Distinct().Count() == Jobs.Length
                && Activity.All(row => row != null && row.TimestampUtc.Kind == DateTimeKind.Utc && (row.JobName == null || LdsJobName.IsPortableStem(row.JobName))
                    && (row.Severity == "Information" || row.Severity == "Warning" || row.Severity == "Error")
                    && (string.IsNullOrEmpty(row.Status) || PlatformMetadata.SafeText(row.Status, 64))
                    && (string.IsNullOrEmpty(row.Message) || PlatformMetadata.SafeText(row.Message, 256)));
        }
        /// <summary>
        /// A page is valid when it fits both the page size and the rows remaining after the offset;
        /// for example offset 25, total 30 allows at most 5 rows even with size 30.
        /// </summary>
        private static bool ValidPage(int offset, int total, int count, int size)
            => offset >= 0 && total >= 0 && offset <= total && count >= 0 && count <= size && count <= total - offset;
    }
}
