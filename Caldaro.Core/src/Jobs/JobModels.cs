/*
 * Defines the stored job record and the small types built around it. JobRecord is a data contract
 * whose snake_case members hold a job's source file identity, its server exchange, result,
 * delivery, acknowledgement and archiving fields. Only members marked DataMember are serialized,
 * so the internal JobName exists only in memory and through Clone. JobSnapshot pairs a JobState
 * with its own clone of a record, and JobAcceptance wraps a snapshot with an accepted flag.
 * JobOperations defines the single operation value IsSupported accepts, and JobStoreException
 * carries a message and an optional inner exception.
 */
using Caldaro.Core.Files;
using Caldaro.Core.Network;
using System;
using System.Runtime.Serialization;

namespace Caldaro.Core.Jobs
{
    public static class JobOperations
    {
        /// <summary>
        /// The one operation value recognised here; it is compared exactly, with no case folding.
        /// </summary>
        public const string Lds = "lds";

        /// <summary>
        /// Ordinal comparison makes the check case-sensitive, so "LDS" returns false; a null value
        /// also returns false rather than throwing.
        /// </summary>
        public static bool IsSupported(string value)
        {
            return string.Equals(value, Lds, StringComparison.Ordinal);
        }
    }

    [DataContract]
    public sealed class JobRecord
    {
        /// <summary>
        /// New records are stamped with this value by the constructor; a stored record keeps
        /// whatever number it was written with.
        /// </summary>
        public const int CurrentSchemaVersion = 6;

        /// <summary>
        /// DataContractSerializer does not run constructors when it reads, so this default applies
        /// only to records created in code; a loaded record takes schema_version from the data, or
        /// 0 if it is absent.
        /// </summary>
        public JobRecord()
        {
            SchemaVersion = CurrentSchemaVersion;
        }

        /// <summary>
        /// Order fixes the element order in the serialized output; members without EmitDefaultValue
        /// = false are written even when they hold their default value.
        /// </summary>
        [DataMember(Name = "schema_version", Order = 1)]
        public int SchemaVersion { get; set; }
        [DataMember(Name = "job_id", Order = 2)]
        public Guid JobId { get; set; }
        [DataMember(Name = "accepted_at_utc", Order = 3)]
        public DateTime AcceptedAtUtc { get; set; }
        [DataMember(Name = "source_path", Order = 4)]
        public string SourcePath { get; set; }
        [DataMember(Name = "source_length", Order = 5)]
        public long SourceLength { get; set; }
        [DataMember(Name = "source_last_write_utc", Order = 6)]
        public DateTime SourceLastWriteUtc { get; set; }
        [DataMember(Name = "source_sha256", Order = 7)]
        public string SourceSha256 { get; set; }
        /// <summary>
        /// With EmitDefaultValue = false, a null operation is left out of the output entirely
        /// instead of being written as null.
        /// </summary>
        [DataMember(Name = "operation", Order = 8, EmitDefaultValue = false)]
        public string Operation { get; set; }
        [DataMember(Name = "retry_count", Order = 13)]
        public int RetryCount { get; set; }
        [DataMember(Name = "next_attempt_utc", Order = 14, EmitDefaultValue = false)]
        public DateTime? NextAttemptUtc { get; set; }
        [DataMember(Name = "error_code", Order = 15, EmitDefaultValue = false)]
        public string ErrorCode { get; set; }
        [DataMember(Name = "error_message", Order = 16, EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }
        [DataMember(Name = "calculation_contract", Order = 17, EmitDefaultValue = false)]
        public string CalculationContract { get; set; }
        /// <summary>
        /// Because EmitDefaultValue is false on a non-nullable int, a version of 0 is omitted when
        /// written and reads back as 0.
        /// </summary>
        [DataMember(Name = "calculation_version", Order = 18, EmitDefaultValue = false)]
        public int CalculationVersion { get; set; }
        /// <summary>
        /// Guid.Empty is omitted in the same way and reads back as Guid.Empty.
        /// </summary>
        [DataMember(Name = "installation_id", Order = 19, EmitDefaultValue = false)]
        public Guid InstallationId { get; set; }
        [DataMember(Name = "canonical_request", Order = 20, EmitDefaultValue = false)]
        public string CanonicalRequest { get; set; }
        [DataMember(Name = "transport_generation", Order = 21)]
        public int TransportGeneration { get; set; }
        [DataMember(Name = "request_spool_file", Order = 22, EmitDefaultValue = false)]
        public string RequestSpoolFile { get; set; }
        [DataMember(Name = "server_accepted_at_utc", Order = 23, EmitDefaultValue = false)]
        public DateTime? ServerAcceptedAtUtc { get; set; }
        [DataMember(Name = "server_status", Order = 24, EmitDefaultValue = false)]
        public string ServerStatus { get; set; }
        [DataMember(Name = "active_endpoint", Order = 25, EmitDefaultValue = false)]
        public string ActiveEndpoint { get; set; }
        [DataMember(Name = "last_server_communication_utc", Order = 26, EmitDefaultValue = false)]
        public DateTime? LastServerCommunicationUtc { get; set; }
        [DataMember(Name = "result_media_type", Order = 27, EmitDefaultValue = false)]
        public string ResultMediaType { get; set; }
        [DataMember(Name = "result_byte_length", Order = 28, EmitDefaultValue = false)]
        public long? ResultByteLength { get; set; }
        [DataMember(Name = "result_sha256", Order = 29, EmitDefaultValue = false)]
        public string ResultSha256 { get; set; }
        [DataMember(Name = "result_calculation_version", Order = 30, EmitDefaultValue = false)]
        public string ResultCalculationVersion { get; set; }
        [DataMember(Name = "result_spool_file", Order = 31, EmitDefaultValue = false)]
        public string ResultSpoolFile { get; set; }
        [DataMember(Name = "result_received_at_utc", Order = 32, EmitDefaultValue = false)]
        public DateTime? ResultReceivedAtUtc { get; set; }
        [DataMember(Name = "delivery_stage", Order = 33, EmitDefaultValue = false)]
        public string DeliveryStage { get; set; }
        [DataMember(Name = "acknowledgement_stage", Order = 34, EmitDefaultValue = false)]
        public string AcknowledgementStage { get; set; }
        [DataMember(Name = "acknowledged_at_utc", Order = 35, EmitDefaultValue = false)]
        public DateTime? AcknowledgedAtUtc { get; set; }
        [DataMember(Name = "review_code", Order = 36, EmitDefaultValue = false)]
        public string ReviewCode { get; set; }
        [DataMember(Name = "review_message", Order = 37, EmitDefaultValue = false)]
        public string ReviewMessage { get; set; }
        [DataMember(Name = "last_attempt_error_code", Order = 38, EmitDefaultValue = false)]
        public string LastAttemptErrorCode { get; set; }
        [DataMember(Name = "last_attempt_error_message", Order = 39, EmitDefaultValue = false)]
        public string LastAttemptErrorMessage { get; set; }
        [DataMember(Name = "archive_path", Order = 40, EmitDefaultValue = false)]
        public string ArchivePath { get; set; }
        [DataMember(Name = "archive_completed_at_utc", Order = 41, EmitDefaultValue = false)]
        public DateTime? ArchiveCompletedAtUtc { get; set; }
        [DataMember(Name = "archive_next_attempt_utc", Order = 42, EmitDefaultValue = false)]
        public DateTime? ArchiveNextAttemptUtc { get; set; }
        [DataMember(Name = "archive_error_code", Order = 43, EmitDefaultValue = false)]
        public string ArchiveErrorCode { get; set; }
        [DataMember(Name = "archive_attempt_count", Order = 44, EmitDefaultValue = false)]
        public int ArchiveAttemptCount { get; set; }
        [DataMember(Name = "retry_of_job_id", Order = 45, EmitDefaultValue = false)]
        public Guid? RetryOfJobId { get; set; }
        /// <summary>
        /// A false flag is not written, so absence in stored data means false.
        /// </summary>
        [DataMember(Name = "submission_rejected", Order = 46, EmitDefaultValue = false)]
        public bool SubmissionRejected { get; set; }

        /// <summary>
        /// Has no DataMember, so serialization drops it; it survives only through Clone and
        /// in-memory use.
        /// </summary>
        internal string JobName { get; set; }

        /// <summary>
        /// Treats server acceptance as consistent in exactly two shapes: no acceptance time
        /// together with no status, or a real UTC acceptance time together with a status
        /// PlatformMetadata.IsKnownStatus accepts.
        /// </summary>
        internal bool HasValidServerAcceptance()
        {
            if (!ServerAcceptedAtUtc.HasValue)
            {
                // A status without an acceptance time is inconsistent, so for example a null time
                // with status "queued" returns false.
                return ServerStatus == null;
            }

            // A default DateTime, or a time whose Kind is Local or Unspecified, fails here even
            // when the status is known.
            return ServerAcceptedAtUtc.Value != default(DateTime) &&
                ServerAcceptedAtUtc.Value.Kind == DateTimeKind.Utc &&
                PlatformMetadata.IsKnownStatus(ServerStatus);
        }

        /// <summary>
        /// Bundles the four source fields (path, length, last write time, hash) into one value, in
        /// the order the constructor takes them.
        /// </summary>
        public SourceIdentity GetSourceIdentity()
        {
            return new SourceIdentity(
                SourcePath,
                SourceLength,
                SourceLastWriteUtc,
                SourceSha256);
        }

        /// <summary>
        /// Copies every property, including the unserialized JobName; all of them are strings or
        /// value types, so the copy and the original can be changed independently. A new property
        /// must be added here or copies will silently lose it.
        /// </summary>
        public JobRecord Clone()
        {
            return new JobRecord
            {
                SchemaVersion = SchemaVersion,
                JobId = JobId,
                AcceptedAtUtc = AcceptedAtUtc,
                SourcePath = SourcePath,
                SourceLength = SourceLength,
                SourceLastWriteUtc = SourceLastWriteUtc,
                SourceSha256 = SourceSha256,
                Operation = Operation,
                RetryCount = RetryCount,
                NextAttemptUtc = NextAttemptUtc,
                ErrorCode = ErrorCode,
                ErrorMessage = ErrorMessage,
                CalculationContract = CalculationContract,
                CalculationVersion = CalculationVersion,
                InstallationId = InstallationId,
                CanonicalRequest = CanonicalRequest,
                TransportGeneration = TransportGeneration,
                RequestSpoolFile = RequestSpoolFile,
                ServerAcceptedAtUtc = ServerAcceptedAtUtc,
                ServerStatus = ServerStatus,
                ActiveEndpoint = ActiveEndpoint,
                LastServerCommunicationUtc = LastServerCommunicationUtc,
                ResultMediaType = ResultMediaType,
                ResultByteLength = ResultByteLength,
                ResultSha256 = ResultSha256,
                ResultCalculationVersion = ResultCalculationVersion,
                ResultSpoolFile = ResultSpoolFile,
                ResultReceivedAtUtc = ResultReceivedAtUtc,
                DeliveryStage = DeliveryStage,
                AcknowledgementStage = AcknowledgementStage,
                AcknowledgedAtUtc = AcknowledgedAtUtc,
                ReviewCode = ReviewCode,
                ReviewMessage = ReviewMessage,
                LastAttemptErrorCode = LastAttemptErrorCode,
                LastAttemptErrorMessage = LastAttemptErrorMessage,
                ArchivePath = ArchivePath,
                ArchiveCompletedAtUtc = ArchiveCompletedAtUtc,
                ArchiveNextAttemptUtc = ArchiveNextAttemptUtc,
                ArchiveErrorCode = ArchiveErrorCode,
                ArchiveAttemptCount = ArchiveAttemptCount,
                RetryOfJobId = RetryOfJobId,
                SubmissionRejected = SubmissionRejected,
                JobName = JobName
            };
        }
    }

    public sealed class JobSnapshot
    {
        /// <summary>
        /// The record is cloned on entry, so later changes to the caller's record do not reach the
        /// snapshot. The Record property hands out that copy itself, though, so a caller that
        /// modifies it does change this snapshot.
        /// </summary>
        public JobSnapshot(JobState state, JobRecord record)
        {
            if (record == null)
            {
                // Only the record is checked; state is a value type and cannot be null.
                throw new ArgumentNullException("record");
            }

            State = state;
            Record = record.Clone();
        }

        public JobState State { get; private set; }
        public JobRecord Record { get; private set; }
    }

    /// <summary>
    /// Holds whether a submission was accepted together with the job snapshot; job is stored as
    /// given, without a null check.
    /// </summary>
    public sealed class JobAcceptance
    {
        public JobAcceptance(bool accepted, JobSnapshot job)
        {
            Accepted = accepted;
            Job = job;
        }

        public bool Accepted { get; private set; }
        public JobSnapshot Job { get; private set; }
    }

    [Serializable]
    public sealed class JobStoreException : Exception
    {
        public JobStoreException(string message) : base(message) { }

        public JobStoreException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
