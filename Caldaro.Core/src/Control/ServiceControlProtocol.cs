/*
 * Defines the data-contract messages for a service control channel. A response envelope carries
 * one or more optional payloads: a status snapshot, a design list, job details, a history page or
 * a command diagnostic, along with the projections these contain. The `Name` values set the
 * snake_case wire names, and `Order` fixes member order on the wire, whatever the declaration
 * order. The `IsValid` methods on job details, history query and history projection check values
 * against length limits, token rules, fixed state strings and UTC kinds.
 * `ServiceCommandAvailability` works out the save, enable and disable permissions from a status
 * snapshot and two caller flags. The query page sizes also cap the row counts the history
 * projection accepts.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

using Caldaro.Core.Configuration;
using Caldaro.Core.Jobs;
using Caldaro.Core.Network;
using Caldaro.Core.Security;

using Caldaro.Core.Files;

namespace Caldaro.Core.Control
{
    /// <summary>
    /// Envelope for every reply. Payload members use `EmitDefaultValue = false`, so a null payload
    /// is left out of the output rather than written as null.
    /// </summary>
    [DataContract]
    public sealed class ServiceControlResponse
    {
        [DataMember(Name = "protocol_version", Order = 1)] public int ProtocolVersion { get; set; }
        [DataMember(Name = "request_id", Order = 2)] public Guid RequestId { get; set; }
        [DataMember(Name = "success", Order = 3)] public bool Success { get; set; }
        /// <summary>
        /// Error code and message are omitted when null, while `success`, `request_id` and
        /// `protocol_version` are always written.
        /// </summary>
        [DataMember(Name = "error_code", Order = 4, EmitDefaultValue = false)] public string ErrorCode { get; set; }
        [DataMember(Name = "error_message", Order = 5, EmitDefaultValue = false)] public string ErrorMessage { get; set; }
        [DataMember(Name = "status", Order = 6, EmitDefaultValue = false)] public ServiceStatusProjection Status { get; set; }
        [DataMember(Name = "designs", Order = 7, EmitDefaultValue = false)] public PlatformDesignList Designs { get; set; }
        [DataMember(Name = "job_details", Order = 8, EmitDefaultValue = false)] public ServiceJobDetails JobDetails { get; set; }
        /// <summary>
        /// Diagnostic is declared before History but has the higher `Order`, so history (9) is
        /// written before diagnostic (10).
        /// </summary>
        [DataMember(Name = "diagnostic", Order = 10, EmitDefaultValue = false)] public ServiceCommandDiagnostic Diagnostic { get; set; }
        [DataMember(Name = "history", Order = 9, EmitDefaultValue = false)] public ServiceHistoryProjection History { get; set; }
    }

    /// <summary>
    /// Records one command's outcome: which folder role and stage it touched, the access mode, and
    /// the resulting outcome and settings state.
    /// </summary>
    [DataContract]
    public sealed class ServiceCommandDiagnostic
    {
        [DataMember(Name = "request_id", Order = 1)] public Guid RequestId { get; set; }
        [DataMember(Name = "timestamp_utc", Order = 2)] public DateTime TimestampUtc { get; set; }
        [DataMember(Name = "command", Order = 3)] public string Command { get; set; }
        [DataMember(Name = "error_code", Order = 4)] public string ErrorCode { get; set; }
        [DataMember(Name = "folder_role", Order = 5)] public string FolderRole { get; set; }
        [DataMember(Name = "stage", Order = 6)] public string Stage { get; set; }
        [DataMember(Name = "access_mode", Order = 7)] public string AccessMode { get; set; }
        /// <summary>
        /// Only this member and no other member of the diagnostic is dropped when unset. The string
        /// members are written even when null.
        /// </summary>
        [DataMember(Name = "native_error_code", Order = 8, EmitDefaultValue = false)] public int? NativeErrorCode { get; set; }
        [DataMember(Name = "outcome", Order = 9)] public string Outcome { get; set; }
        [DataMember(Name = "settings_state", Order = 10)] public string SettingsState { get; set; }
    }

    /// <summary>
    /// One activity log row. `ServiceHistoryProjection.IsValid` accepts only `Information`,
    /// `Warning` or `Error` as `Severity`.
    /// </summary>
    [DataContract]
    public sealed class ServiceActivityProjection
    {
        [DataMember(Name = "timestamp_utc", Order = 1)] public DateTime TimestampUtc { get; set; }
        [DataMember(Name = "severity", Order = 2)] public string Severity { get; set; }
        [DataMember(Name = "job_id", Order = 3, EmitDefaultValue = false)] public Guid? JobId { get; set; }
        [DataMember(Name = "status", Order = 4)] public string Status { get; set; }
        [DataMember(Name = "message", Order = 5)] public string Message { get; set; }
        [DataMember(Name = "job_name", Order = 6, EmitDefaultValue = false)] public string JobName { get; set; }
    }

    /// <summary>
    /// One job row, used for `RecentJobs` in the status snapshot and for `Jobs` in a history page.
    /// </summary>
    [DataContract]
    public sealed class ServiceJobProjection
    {
        [DataMember(Name = "job_id", Order = 1)] public Guid JobId { get; set; }
        [DataMember(Name = "accepted_at_utc", Order = 2)] public DateTime AcceptedAtUtc { get; set; }
        [DataMember(Name = "status", Order = 3)] public string Status { get; set; }
        [DataMember(Name = "successful", Order = 4)] public bool Successful { get; set; }
        [DataMember(Name = "error_code", Order = 5, EmitDefaultValue = false)] public string ErrorCode { get; set; }
        /// <summary>
        /// History validation requires this array to be non-null. An empty array passes without the
        /// `Rx` check.
        /// </summary>
        [DataMember(Name = "rx", Order = 6)] public EyeRxSummary[] Rx { get; set; }
        /// <summary>
        /// When present, history validation accepts only values from 0 to 65 inclusive. Null
        /// passes.
        /// </summary>
        [DataMember(Name = "message_count", Order = 7)] public int? MessageCount { get; set; }
        [DataMember(Name = "display_state", Order = 8)] public string DisplayState { get; set; }
        [DataMember(Name = "feedback_truncated", Order = 9)] public bool FeedbackTruncated { get; set; }
        [DataMember(Name = "job_name", Order = 10, EmitDefaultValue = false)] public string JobName { get; set; }
        [DataMember(Name = "has_warnings", Order = 11)] public bool HasWarnings { get; set; }
        [DataMember(Name = "needs_attention", Order = 12)] public bool NeedsAttention { get; set; }
        [DataMember(Name = "archive_state", Order = 13)] public string ArchiveState { get; set; }
        /// <summary>
        /// History validation allows `true` only for an unsuccessful job whose `Status` is `Failed`
        /// or `Needs review`.
        /// </summary>
        [DataMember(Name = "can_retry", Order = 14)] public bool CanRetry { get; set; }
        /// <summary>
        /// Must never be `Guid.Empty` or the row's own `JobId`. Null means the job is not a retry.
        /// </summary>
        [DataMember(Name = "retry_of_job_id", Order = 15, EmitDefaultValue = false)] public Guid? RetryOfJobId { get; set; }
    }

    /// <summary>
    /// Detailed view of a single job, including server feedback, cache state and archive state. It
    /// is checked with `IsValid` against the id the caller asked for.
    /// </summary>
    [DataContract]
    public sealed class ServiceJobDetails
    {
        [DataMember(Name = "job_id", Order = 1)] public Guid JobId { get; set; }
        [DataMember(Name = "design_name", Order = 2, EmitDefaultValue = false)] public string DesignName { get; set; }
        [DataMember(Name = "calculation_contract", Order = 3, EmitDefaultValue = false)] public string CalculationContract { get; set; }
        [DataMember(Name = "calculation_version", Order = 4)] public int CalculationVersion { get; set; }
        [DataMember(Name = "server_accepted_at_utc", Order = 5, EmitDefaultValue = false)] public DateTime? ServerAcceptedAtUtc { get; set; }
        [DataMember(Name = "error_code", Order = 6, EmitDefaultValue = false)] public string ErrorCode { get; set; }
        [DataMember(Name = "feedback", Order = 7, EmitDefaultValue = false)] public ServerFeedbackSnapshot Feedback { get; set; }
        [DataMember(Name = "feedback_state", Order = 8)] public string FeedbackState { get; set; }
        [DataMember(Name = "cache_state", Order = 9)] public string CacheState { get; set; }
        [DataMember(Name = "observed_at_utc", Order = 10, EmitDefaultValue = false)] public DateTime? ObservedAtUtc { get; set; }
        [DataMember(Name = "feedback_at_utc", Order = 11, EmitDefaultValue = false)] public DateTime? FeedbackAtUtc { get; set; }
        [DataMember(Name = "details_unavailable", Order = 12)] public bool DetailsUnavailable { get; set; }
        [DataMember(Name = "request_error", Order = 13, EmitDefaultValue = false)] public ApiError RequestError { get; set; }
        [DataMember(Name = "status", Order = 14)] public string Status { get; set; }
        [DataMember(Name = "job_name", Order = 15, EmitDefaultValue = false)] public string JobName { get; set; }
        [DataMember(Name = "source_file_name", Order = 16, EmitDefaultValue = false)] public string SourceFileName { get; set; }
        [DataMember(Name = "archive_path", Order = 17, EmitDefaultValue = false)] public string ArchivePath { get; set; }
        [DataMember(Name = "archive_state", Order = 18)] public string ArchiveState { get; set; }
        [DataMember(Name = "archive_error_code", Order = 19, EmitDefaultValue = false)] public string ArchiveErrorCode { get; set; }
        [DataMember(Name = "retry_of_job_id", Order = 20, EmitDefaultValue = false)] public Guid? RetryOfJobId { get; set; }

        /// <summary>
        /// Returns false at the first failed rule. `requestedJobId` must be supplied and equal a
        /// non-empty `JobId`, so details for a different job than the one requested are rejected.
        /// </summary>
        internal bool IsValid(Guid? requestedJobId)
        {
            if (JobName != null && !LdsJobName.IsPortableStem(JobName)) return false;
            if (SourceFileName != null && !PlatformMetadata.SafeText(SourceFileName, 255)) return false;
            if (ArchivePath != null && !PlatformMetadata.SafeText(ArchivePath, 1024)) return false;
            if (ArchiveErrorCode != null && !ServerFeedbackSnapshot.IsToken(ArchiveErrorCode, 64)) return false;
            // This compares a nullable value, so a null `RetryOfJobId` compares false and passes.
            // An explicit empty Guid fails, and so does a self-reference.
            if (RetryOfJobId == Guid.Empty || RetryOfJobId == JobId) return false;
            // Null is allowed. Any other value must be one of the five listed archive states.
            if (ArchiveState != null && ArchiveState != "awaiting_delivery" && ArchiveState != "pending"
                && ArchiveState != "archived" && ArchiveState != "error" && ArchiveState != "original_attempt")
                return false;
            // Contract and version must be both set or both unset. For example, contract "x" with
            // version 0 fails, and null with version 2 fails. A set contract also needs version ≥
            // 1, which rejects negatives such as -1. Each present timestamp must have
            // `DateTimeKind.Utc`, so a `Local` or `Unspecified` value fails. `CacheState` must be
            // one of five values. A `RequestError` needs a token code of at most 64 characters and
            // a message of at most 512.
            if (!requestedJobId.HasValue || JobId == Guid.Empty || JobId != requestedJobId.Value
                || !PlatformMetadata.SafeText(Status, 32) || (ErrorCode != null && !ServerFeedbackSnapshot.IsToken(ErrorCode, 64))
                || (DesignName != null && !PlatformMetadata.SafeText(DesignName, 128))
                || ((CalculationContract == null) != (CalculationVersion == 0)
                    || (CalculationContract != null && (!PlatformMetadata.SafeContract(CalculationContract) || CalculationVersion < 1))
                    || (ServerAcceptedAtUtc.HasValue && ServerAcceptedAtUtc.Value.Kind != DateTimeKind.Utc)
                    || (ObservedAtUtc.HasValue && ObservedAtUtc.Value.Kind != DateTimeKind.Utc)
                    || (FeedbackAtUtc.HasValue && FeedbackAtUtc.Value.Kind != DateTimeKind.Utc)
                    || (Feedback != null && !Feedback.IsValid())
                    || !JobDisplayRecord.IsFeedbackState(FeedbackState)
                    || (CacheState != "saved" && CacheState != "missing" && CacheState != "invalid"
                        && CacheState != "write_failed" && CacheState != "busy")
                    || (RequestError != null && (!ServerFeedbackSnapshot.IsToken(RequestError.Code, 64)
                        || !ServerFeedbackSnapshot.IsMessage(RequestError.Message, 512)))))
                return false;
            return true;
        }
    }

    /// <summary>
    /// Exception that carries a machine-readable code next to the human message.
    /// </summary>
    public sealed class DesignCatalogException : Exception
    {
        public DesignCatalogException(string code, string message) : base(message) { Code = code; }
        /// <summary>
        /// Set only in the constructor, with no public setter.
        /// </summary>
        public string Code { get; private set; }
    }

    /// <summary>
    /// State of one network endpoint. `CheckedAtUtc` has no `EmitDefaultValue` setting, so it is
    /// written as null when never checked.
    /// </summary>
    [DataContract]
    public sealed class ServiceEndpointProjection
    {
        [DataMember(Name = "address", Order = 1)] public string Address { get; set; }
        [DataMember(Name = "state", Order = 2)] public string State { get; set; }
        [DataMember(Name = "checked_at_utc", Order = 3)] public DateTime? CheckedAtUtc { get; set; }
        [DataMember(Name = "preferred", Order = 4)] public bool Preferred { get; set; }
    }

    /// <summary>
    /// Service status snapshot. Members are serialized by `Order`, not by declaration, so
    /// `service_state` (1) comes first, `recent_jobs` (26) comes before
    /// `service_executable_version` (27), and `last_command_diagnostic` (47) comes last.
    /// </summary>
    [DataContract]
    public sealed class ServiceStatusProjection
    {
        /// <summary>
        /// Omitted from output when no diagnostic is set.
        /// </summary>
        [DataMember(Name = "last_command_diagnostic", Order = 47, EmitDefaultValue = false)]
        public ServiceCommandDiagnostic LastCommandDiagnostic { get; set; }
        [DataMember(Name = "local_control_ready", Order = 42)] public bool LocalControlReady { get; set; }
        /// <summary>
        /// When false, `ServiceCommandAvailability.Evaluate` disables every command regardless of
        /// the other fields.
        /// </summary>
        [DataMember(Name = "processing_ready", Order = 43)] public bool ProcessingReady { get; set; }
        [DataMember(Name = "can_finish_setup", Order = 44)] public bool CanFinishSetup { get; set; }
        [DataMember(Name = "service_state", Order = 1)] public string ServiceState { get; set; }
        /// <summary>
        /// `CanDisable` is taken directly from this flag. While false, it also permits `CanEnable`
        /// if the other conditions hold.
        /// </summary>
        [DataMember(Name = "enabled", Order = 2)] public bool Enabled { get; set; }
        [DataMember(Name = "configuration_present", Order = 3)] public bool ConfigurationPresent { get; set; }
        /// <summary>
        /// Together with `ConfigurationPresent`, this must be true before enabling is offered.
        /// </summary>
        [DataMember(Name = "credential_present", Order = 4)] public bool CredentialPresent { get; set; }
        [DataMember(Name = "activation_state", Order = 40)] public string ActivationState { get; set; }
        [DataMember(Name = "activation_error_code", Order = 41, EmitDefaultValue = false)] public string ActivationErrorCode { get; set; }
        [DataMember(Name = "credential_key_id", Order = 5, EmitDefaultValue = false)] public Guid? CredentialKeyId { get; set; }
        [DataMember(Name = "installation_id", Order = 6)] public Guid InstallationId { get; set; }
        [DataMember(Name = "queue_depth", Order = 7)] public int QueueDepth { get; set; }
        [DataMember(Name = "needs_review_count", Order = 8)] public int NeedsReviewCount { get; set; }
        [DataMember(Name = "failed_count", Order = 9)] public int FailedCount { get; set; }
        [DataMember(Name = "active_job_id", Order = 10, EmitDefaultValue = false)] public Guid? ActiveJobId { get; set; }
        [DataMember(Name = "active_stage", Order = 11, EmitDefaultValue = false)] public string ActiveStage { get; set; }
        [DataMember(Name = "active_endpoint", Order = 12, EmitDefaultValue = false)] public string ActiveEndpoint { get; set; }
        [DataMember(Name = "last_successful_communication_utc", Order = 13, EmitDefaultValue = false)] public DateTime? LastSuccessfulCommunicationUtc { get; set; }
        [DataMember(Name = "error_code", Order = 14, EmitDefaultValue = false)] public string ErrorCode { get; set; }
        [DataMember(Name = "error_message", Order = 15, EmitDefaultValue = false)] public string ErrorMessage { get; set; }
        [DataMember(Name = "configuration", Order = 16, EmitDefaultValue = false)] public AppConfiguration Configuration { get; set; }
        [DataMember(Name = "recent_activity", Order = 17)] public ServiceActivityProjection[] RecentActivity { get; set; }
        [DataMember(Name = "endpoint_profile", Order = 18)] public string EndpointProfile { get; set; }
        [DataMember(Name = "routing_endpoints", Order = 19)] public string[] RoutingEndpoints { get; set; }
        [DataMember(Name = "endpoint_directory_source", Order = 20)] public string EndpointDirectorySource { get; set; }
        [DataMember(Name = "endpoint_directory_revision", Order = 21, EmitDefaultValue = false)] public long? EndpointDirectoryRevision { get; set; }
        [DataMember(Name = "endpoint_directory_issued_at_utc", Order = 22, EmitDefaultValue = false)] public DateTime? EndpointDirectoryIssuedAtUtc { get; set; }
        [DataMember(Name = "endpoint_directory_last_checked_at_utc", Order = 23, EmitDefaultValue = false)] public DateTime? EndpointDirectoryLastCheckedAtUtc { get; set; }
        [DataMember(Name = "endpoint_directory_error_code", Order = 24, EmitDefaultValue = false)] public string EndpointDirectoryErrorCode { get; set; }
        [DataMember(Name = "endpoint_directory_stale", Order = 25)] public bool EndpointDirectoryStale { get; set; }
        [DataMember(Name = "service_executable_version", Order = 27)] public string ServiceExecutableVersion { get; set; }
        [DataMember(Name = "loaded_core_version", Order = 28)] public string LoadedCoreVersion { get; set; }
        [DataMember(Name = "recent_jobs", Order = 26)] public ServiceJobProjection[] RecentJobs { get; set; }
        [DataMember(Name = "active_job_name", Order = 29, EmitDefaultValue = false)] public string ActiveJobName { get; set; }
        [DataMember(Name = "attention_count", Order = 30)] public int AttentionCount { get; set; }
        [DataMember(Name = "endpoints", Order = 31)] public ServiceEndpointProjection[] Endpoints { get; set; }
        [DataMember(Name = "activity_unavailable", Order = 32)] public bool ActivityUnavailable { get; set; }
        [DataMember(Name = "network_access_profiles", Order = 33)]
        public NetworkAccessProfileProjection[] NetworkAccessProfiles { get; set; }
        [DataMember(Name = "available_network_sessions", Order = 34)]
        public NetworkSessionProjection[] AvailableNetworkSessions { get; set; }
    }

    /// <summary>
    /// Immutable set of three command permissions. The private constructor means instances come
    /// only from `Evaluate`.
    /// </summary>
    public sealed class ServiceCommandAvailability
    {
        private ServiceCommandAvailability(bool canSave, bool canEnable, bool canDisable)
        { CanSave = canSave; CanEnable = canEnable; CanDisable = canDisable; }
        public bool CanSave { get; private set; }
        public bool CanEnable { get; private set; }
        public bool CanDisable { get; private set; }
        /// <summary>
        /// Returns all false when `status` is null, an operation is in progress, or the service is
        /// not ready to process. Otherwise `folderRepair` is true when the service state is
        /// `FolderAccessRequired` or the error code is one of the four input or output folder
        /// codes.
        /// </summary>
        public static ServiceCommandAvailability Evaluate(ServiceStatusProjection status,
            bool hasUnsavedChanges, bool operationInProgress)
        {
            if (status == null || operationInProgress || !status.ProcessingReady) return new ServiceCommandAvailability(false, false, false);
            bool folderRepair = status.ServiceState == "FolderAccessRequired"
                || status.ErrorCode == "output_unavailable" || status.ErrorCode == "output_access_denied"
                || status.ErrorCode == "input_unavailable" || status.ErrorCode == "input_access_denied";
            // Save is allowed with unsaved changes or during folder repair. Enable needs no
            // unsaved changes, both configuration and credential present, and either a disabled
            // service or a folder repair, so an enabled service can be re-enabled to repair folder
            // access. Example: `Enabled`, error `input_access_denied`, nothing unsaved,
            // configuration and credential present gives save, enable and disable all true.
            return new ServiceCommandAvailability(hasUnsavedChanges || folderRepair,
                !hasUnsavedChanges && (!status.Enabled || folderRepair) && status.ConfigurationPresent && status.CredentialPresent, status.Enabled);
        }
    }

    /// <summary>
    /// Paging request for job and activity history, with an optional attention-only filter and
    /// search text.
    /// </summary>
    [DataContract]
    public sealed class ServiceHistoryQuery
    {
        /// <summary>
        /// Besides sizing requests, these cap the row counts that
        /// `ServiceHistoryProjection.IsValid` accepts per page.
        /// </summary>
        public const int JobPageSize = 30, ActivityPageSize = 20;
        [DataMember(Name = "job_offset", Order = 1)] public int JobOffset { get; set; }
        [DataMember(Name = "activity_offset", Order = 2)] public int ActivityOffset { get; set; }
        [DataMember(Name = "attention_only", Order = 3)] public bool AttentionOnly { get; set; }
        /// <summary>
        /// Null or empty skips the `SafeText` check in `IsValid`. Any other value must pass it with
        /// a limit of 64.
        /// </summary>
        [DataMember(Name = "search", Order = 4)] public string Search { get; set; } = string.Empty;
        [DataMember(Name = "include_activity", Order = 5)] public bool IncludeActivity { get; set; }
        internal bool IsValid()
        {
            // Both offsets must lie between 0 and 10,000,000 inclusive.
            return JobOffset >= 0 && JobOffset <= 10000000 && ActivityOffset >= 0 && ActivityOffset <= 10000000
                && (string.IsNullOrEmpty(Search) || PlatformMetadata.SafeText(Search, 64));
        }
    }

    /// <summary>
    /// One page of job rows and activity rows, with totals, offsets and the time the page was
    /// built.
    /// </summary>
    [DataContract]
    public sealed class ServiceHistoryProjection
    {
        /// <summary>
        /// The initializers give code-built instances empty arrays. A deserializer that skips
        /// constructors, as `DataContractSerializer` does, leaves an absent array null. `IsValid`
        /// then passes -1 as the count, which `ValidPage` rejects.
        /// </summary>
        [DataMember(Name = "jobs", Order = 1)] public ServiceJobProjection[] Jobs { get; set; } = new ServiceJobProjection[0];
        [DataMember(Name = "job_count", Order = 2)] public int JobCount { get; set; }
        [DataMember(Name = "job_offset", Order = 3)] public int JobOffset { get; set; }
        [DataMember(Name = "activity", Order = 4)] public ServiceActivityProjection[] Activity { get; set; } = new ServiceActivityProjection[0];
        [DataMember(Name = "activity_count", Order = 5)] public int ActivityCount { get; set; }
        [DataMember(Name = "activity_offset", Order = 6)] public int ActivityOffset { get; set; }
        [DataMember(Name = "as_of_utc", Order = 7)] public DateTime AsOfUtc { get; set; }
        [DataMember(Name = "activity_unavailable", Order = 8)] public bool ActivityUnavailable { get; set; }
        /// <summary>
        /// The `&amp;&amp;` chain short-circuits, so `Jobs.All` and `Activity.All` run only after
        /// `ValidPage` has confirmed both arrays are non-null. `AsOfUtc` must be UTC and not
        /// `default`. Job ids must be non-empty and unique, which is checked by comparing the
        /// distinct count with the array length. Each activity row must be non-null and UTC, with a
        /// known severity and bounded status and message text.
        /// </summary>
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
        /// Example: offset 30, total 45, count 15, size 30 passes, because 15 ≤ 30 and 15 ≤ 45 −
        /// 30. A count of 16 fails. An offset equal to the total with count 0 passes as an empty
        /// last page.
        /// </summary>
        private static bool ValidPage(int offset, int total, int count, int size)
            => offset >= 0 && total >= 0 && offset <= total && count >= 0 && count <= size && count <= total - offset;
    }
}
