/*
 * Defines the serialized contracts exchanged with the platform for job status, results, failures,
 * acknowledgements and server feedback, along with the validation rules for warnings and feedback.
 * Warnings travel on the wire as plain dictionaries. PlatformJobProjection's private WarningsWire
 * property converts them through WriteWire and ReadWire, and ReadWire rejects anything
 * IsValidArray refuses. Timestamps are exposed as DateTime values but serialized through private
 * string properties that go through Rfc3339Timestamp. PlatformApiResult carries a call's outcome,
 * and ServerFeedbackSnapshot enforces per-item character rules plus a size limit measured on its
 * serialized JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Caldaro.Core.Network
{
    /// <summary>
    /// A warning is identified by the triple of tag, code and eye, which Compare orders and Same
    /// matches on.
    /// </summary>
    [DataContract]
    public sealed class LdsWarning
    {
        [DataMember(Name = "tag", Order = 1, IsRequired = true)]
        public string Tag { get; set; }
        [DataMember(Name = "code", Order = 2, IsRequired = true)]
        public string Code { get; set; }
        [DataMember(Name = "eye", Order = 3, IsRequired = true)]
        public string Eye { get; set; }
        public LdsWarning Clone()
        {
            return new LdsWarning { Tag = Tag, Code = Code, Eye = Eye };
        }
        /// <summary>
        /// An array is valid only if it is non-null and has at most 256 entries. Each tag must be 1
        /// to 32 ASCII letters, digits, '_', '.' or '-'. Each code must be 1 to 48 lowercase
        /// letters, digits or '_'. Eye must be null, "R" or "L". Entries must be strictly ascending
        /// by Compare, so duplicates and misordered arrays fail. An empty array is valid. For
        /// example, ("a","x",null) followed by ("a","x","R") passes, but the reverse order fails.
        /// </summary>
        public static bool IsValidArray(LdsWarning[] warnings)
        {
            if (warnings == null || warnings.Length > 256)
            {
                return false;
            }
            for (var i = 0; i < warnings.Length; i++)
            {
                var warning = warnings[i];
                // The || chain stops at the first failed check, so Compare is reached only after
                // the current entry has passed every field check. The previous entry already
                // passed its own checks on the earlier iteration, so neither Tag nor Code is null
                // inside Compare.
                if (warning == null || string.IsNullOrEmpty(warning.Tag) ||
                    warning.Tag.Length > 32 || warning.Tag.Any(delegate(char c)
                    {
                        return !((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                            (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-');
                    }) || string.IsNullOrEmpty(warning.Code) ||
                    warning.Code.Length > 48 || warning.Code.Any(delegate(char c)
                    {
                        return !((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_');
                    }) ||
                    (warning.Eye != null && warning.Eye != "R" && warning.Eye != "L") ||
                    i > 0 && Compare(warnings[i - 1], warning) >= 0)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns false whenever either array is invalid, including when both are null or both are
        /// identically malformed. A positional comparison is enough because valid arrays are sorted
        /// with no duplicates, so equal sets always line up index by index.
        /// </summary>
        public static bool Same(LdsWarning[] left, LdsWarning[] right)
        {
            return IsValidArray(left) && IsValidArray(right) &&
                left.Length == right.Length && left.Select(delegate(LdsWarning warning, int index)
                {
                    return Compare(warning, right[index]) == 0;
                }).All(delegate(bool equal) { return equal; });
        }
        /// <summary>
        /// Orders ordinally by Tag, then Code, then Eye. CompareOrdinal sorts null before any
        /// string, so a warning with no eye comes before its "L" and "R" variants.
        /// </summary>
        static int Compare(LdsWarning left, LdsWarning right)
        {
            var comparison = string.CompareOrdinal(left.Tag, right.Tag);
            if (comparison == 0)
            {
                comparison = string.CompareOrdinal(left.Code, right.Code);
            }
            if (comparison == 0)
            {
                comparison = string.CompareOrdinal(left.Eye, right.Eye);
            }
            return comparison;
        }
        /// <summary>
        /// Each element must be a dictionary with exactly the three keys tag, code and eye. Tag and
        /// code must be strings, and eye must be a string or null. Any failure throws
        /// SerializationException, which makes deserializing the enclosing projection fail rather
        /// than dropping the bad entry. A null array also throws.
        /// </summary>
        internal static LdsWarning[] ReadWire(Dictionary<string, object>[] values)
        {
            if (values == null || values.Length > 256)
            {
                throw new SerializationException("The warning metadata is invalid.");
            }
            var result = new LdsWarning[values.Length];
            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                if (value == null || value.Count != 3 || !value.ContainsKey("tag") ||
                    !value.ContainsKey("code") || !value.ContainsKey("eye") ||
                    !(value["tag"] is string) || !(value["code"] is string) ||
                    value["eye"] != null && !(value["eye"] is string))
                {
                    throw new SerializationException("The warning metadata is invalid.");
                }
                result[i] = new LdsWarning
                {
                    Tag = (string)value["tag"],
                    Code = (string)value["code"],
                    Eye = (string)value["eye"]
                };
            }
            // The shape checks above only confirm types. The content, length and ordering rules
            // are applied here, after all entries are built.
            if (!IsValidArray(result))
            {
                throw new SerializationException("The warning metadata is invalid.");
            }
            return result;
        }
        /// <summary>
        /// A null array stays null, so EmitDefaultValue = false on WarningsWire leaves "warnings"
        /// out of the output. Nothing is validated on write, and a null Eye is written as an
        /// explicit null value.
        /// </summary>
        internal static Dictionary<string, object>[] WriteWire(LdsWarning[] warnings)
        {
            return warnings == null ? null : warnings.Select(delegate(LdsWarning warning)
            {
                return new Dictionary<string, object>
                {
                    { "tag", warning.Tag },
                    { "code", warning.Code },
                    { "eye", warning.Eye }
                };
            }).ToArray();
        }
    }
    /// <summary>
    /// Serialized member order follows the Order values rather than declaration order: job_id
    /// through delivered_at take 1 to 8, and the warnings and display fields take 10 to 14.
    /// </summary>
    [DataContract]
    public sealed class PlatformJobProjection
    {
        /// <summary>
        /// Display is never serialized. It is internal and is set separately from the wire members.
        /// </summary>
        [IgnoreDataMember]
        internal JobDisplayUpdate Display { get; set; }
        [IgnoreDataMember]
        public LdsWarning[] Warnings { get; set; }
        /// <summary>
        /// The serializer reads and writes this private property instead of Warnings, so every
        /// incoming warnings array passes through ReadWire's validation.
        /// </summary>
        [DataMember(Name = "warnings", Order = 10, EmitDefaultValue = false)]
        Dictionary<string, object>[] WarningsWire
        {
            get { return LdsWarning.WriteWire(Warnings); }
            set { Warnings = LdsWarning.ReadWire(value); }
        }
        [DataMember(Name = "design_name", Order = 11, EmitDefaultValue = false)]
        public string DesignName { get; set; }
        [DataMember(Name = "rx_summary", Order = 12, EmitDefaultValue = false)]
        public EyeRxSummary[] RxSummary { get; set; }
        [DataMember(Name = "original_rx", Order = 13, EmitDefaultValue = false)]
        public EyeRxSummary[] OriginalRx { get; set; }
        [DataMember(Name = "feedback", Order = 14, EmitDefaultValue = false)]
        public ServerFeedbackSnapshot Feedback { get; set; }
        [DataMember(Name = "job_id", Order = 1, IsRequired = true)]
        public Guid JobId { get; set; }
        [DataMember(Name = "status", Order = 2, IsRequired = true)]
        public string Status { get; set; }
        [IgnoreDataMember]
        public DateTime AcceptedAtUtc { get; set; }
        [DataMember(Name = "accepted_at", Order = 3, IsRequired = true)]
        string AcceptedAtWire
        {
            // AcceptedAtUtc is required on the wire, so it is always formatted, even when it holds
            // DateTime's default value.
            get { return Rfc3339Timestamp.FormatUtc(AcceptedAtUtc); }
            set { AcceptedAtUtc = Rfc3339Timestamp.ParseUtc(value); }
        }
        [DataMember(Name = "calculation", Order = 4, EmitDefaultValue = false)]
        public PlatformCalculationIdentity Calculation { get; set; }
        /// <summary>
        /// Declared as long, so values beyond the int range deserialize without overflow.
        /// </summary>
        [DataMember(Name = "poll_after_seconds", Order = 5, IsRequired = true)]
        public long PollAfterSeconds { get; set; }
        [DataMember(Name = "result", Order = 6, EmitDefaultValue = false)]
        public PlatformResultMetadata Result { get; set; }
        [DataMember(Name = "failure", Order = 7, EmitDefaultValue = false)]
        public PlatformTerminalFailure Failure { get; set; }
        [IgnoreDataMember]
        public DateTime? DeliveredAtUtc { get; set; }
        [DataMember(Name = "delivered_at", Order = 8, EmitDefaultValue = false)]
        string DeliveredAtWire
        {
            // A null DeliveredAtUtc becomes a null string, which EmitDefaultValue = false omits. A
            // null on read maps back to null instead of reaching ParseUtc.
            get { return DeliveredAtUtc.HasValue ? Rfc3339Timestamp.FormatUtc(DeliveredAtUtc.Value) : null; }
            set { DeliveredAtUtc = value == null ? (DateTime?)null : Rfc3339Timestamp.ParseUtc(value); }
        }
    }

    [DataContract]
    public sealed class PlatformCalculationIdentity
    {
        [DataMember(Name = "contract", Order = 1, IsRequired = true)]
        public string Contract { get; set; }
        [DataMember(Name = "version", Order = 2, IsRequired = true)]
        public int Version { get; set; }
    }

    [DataContract]
    public sealed class PlatformResultMetadata
    {
        [DataMember(Name = "media_type", Order = 1, IsRequired = true)]
        public string MediaType { get; set; }
        [DataMember(Name = "byte_length", Order = 2, IsRequired = true)]
        public long ByteLength { get; set; }
        [DataMember(Name = "sha256", Order = 3, IsRequired = true)]
        public string Sha256 { get; set; }
        [DataMember(Name = "calculation_version", Order = 4, IsRequired = true)]
        public string CalculationVersion { get; set; }
        [IgnoreDataMember]
        public DateTime CreatedAtUtc { get; set; }
        [DataMember(Name = "created_at", Order = 5, IsRequired = true)]
        string CreatedAtWire
        {
            get { return Rfc3339Timestamp.FormatUtc(CreatedAtUtc); }
            set { CreatedAtUtc = Rfc3339Timestamp.ParseUtc(value); }
        }
    }

    [DataContract]
    public sealed class PlatformTerminalFailure
    {
        [DataMember(Name = "job_id", Order = 1, IsRequired = true)]
        public Guid JobId { get; set; }
        [DataMember(Name = "code", Order = 2, IsRequired = true)]
        public string Code { get; set; }
        [DataMember(Name = "message", Order = 3, IsRequired = true)]
        public string Message { get; set; }
        [IgnoreDataMember]
        public DateTime FailedAtUtc { get; set; }
        [DataMember(Name = "failed_at", Order = 4, IsRequired = true)]
        string FailedAtWire
        {
            get { return Rfc3339Timestamp.FormatUtc(FailedAtUtc); }
            set { FailedAtUtc = Rfc3339Timestamp.ParseUtc(value); }
        }
    }

    [DataContract]
    public sealed class PlatformAcknowledgementRequest
    {
        [DataMember(Name = "installation_id", Order = 1, IsRequired = true)]
        public Guid InstallationId { get; set; }
        [DataMember(Name = "outcome", Order = 2, IsRequired = true)]
        public string Outcome { get; set; }
    }

    [DataContract]
    public sealed class PlatformAcknowledgementResponse
    {
        [DataMember(Name = "job_id", Order = 1, IsRequired = true)]
        public Guid JobId { get; set; }
        [DataMember(Name = "outcome", Order = 2, IsRequired = true)]
        public string Outcome { get; set; }
        [IgnoreDataMember]
        public DateTime AcknowledgedAtUtc { get; set; }
        [DataMember(Name = "acknowledged_at", Order = 3, IsRequired = true)]
        string AcknowledgedAtWire
        {
            get { return Rfc3339Timestamp.FormatUtc(AcknowledgedAtUtc); }
            set { AcknowledgedAtUtc = Rfc3339Timestamp.ParseUtc(value); }
        }
    }

    /// <summary>
    /// The constructor is private, so results come only from Succeeded or Failed.
    /// </summary>
    public sealed class PlatformApiResult<T>
    {
        PlatformApiResult(
            PlatformApiOutcome outcome,
            T value,
            Uri endpoint,
            string errorCode,
            string errorMessage,
            TimeSpan? retryAfter)
        {
            Outcome = outcome;
            Value = value;
            Endpoint = endpoint;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            RetryAfter = retryAfter;
        }

        public PlatformApiOutcome Outcome { get; private set; }
        public T Value { get; private set; }
        public Uri Endpoint { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public TimeSpan? RetryAfter { get; private set; }
        /// <summary>
        /// RequestFeedback and ConnectionDiagnostic are the only members with internal setters, so
        /// they can be attached after a factory has built the result.
        /// </summary>
        internal ServerRequestFeedback RequestFeedback { get; set; }
        internal string ConnectionDiagnostic { get; set; }

        public static PlatformApiResult<T> Succeeded(T value, Uri endpoint)
        {
            return new PlatformApiResult<T>(
                PlatformApiOutcome.Success,
                value,
                endpoint,
                null,
                null,
                null);
        }

        /// <summary>
        /// Rejecting Success here guarantees that Outcome == Success only ever comes from
        /// Succeeded. Failed results always carry default(T) as Value.
        /// </summary>
        public static PlatformApiResult<T> Failed(
            PlatformApiOutcome outcome,
            Uri endpoint,
            string errorCode,
            string errorMessage,
            TimeSpan? retryAfter = null)
        {
            if (outcome == PlatformApiOutcome.Success)
            {
                throw new ArgumentException("A failure outcome is required.", "outcome");
            }
            return new PlatformApiResult<T>(outcome, default(T), endpoint, errorCode, errorMessage, retryAfter);
        }
    }

    /// <summary>
    /// Immutable once constructed. The constructor stores its arguments without checking them.
    /// </summary>
    public sealed class DownloadedPlatformResult
    {
        public DownloadedPlatformResult(
            string spoolFileName,
            long byteLength,
            string sha256,
            string mediaType,
            string calculationVersion)
        {
            SpoolFileName = spoolFileName;
            ByteLength = byteLength;
            Sha256 = sha256;
            MediaType = mediaType;
            CalculationVersion = calculationVersion;
        }

        public string SpoolFileName { get; private set; }
        public long ByteLength { get; private set; }
        public string Sha256 { get; private set; }
        public string MediaType { get; private set; }
        public string CalculationVersion { get; private set; }
    }

    [DataContract]
    public sealed class ServerFeedbackItem
    {
        [DataMember(Name = "severity", Order = 1, IsRequired = true)]
        public string Severity { get; set; }
        [DataMember(Name = "code", Order = 2, IsRequired = true)]
        public string Code { get; set; }
        [DataMember(Name = "message", Order = 3, IsRequired = true)]
        public string Message { get; set; }
        [DataMember(Name = "tag", Order = 4, EmitDefaultValue = false)]
        public string Tag { get; set; }
        [DataMember(Name = "eye", Order = 5, EmitDefaultValue = false)]
        public string Eye { get; set; }
        /// <summary>
        /// Severity must be a token of up to 32 characters and Code a token of up to 64. Message
        /// must satisfy IsMessage with a limit of 1024. Tag, if present, must be a token of up to
        /// 32, and Eye must be null, "R" or "L". Unlike LdsWarning codes, these codes may contain
        /// uppercase letters, '.' and '-'.
        /// </summary>
        internal bool IsValid()
        {
            return ServerFeedbackSnapshot.IsToken(Severity, 32) &&
                ServerFeedbackSnapshot.IsToken(Code, 64) &&
                ServerFeedbackSnapshot.IsMessage(Message, 1024) &&
                (Tag == null || ServerFeedbackSnapshot.IsToken(Tag, 32)) &&
                (Eye == null || Eye == "R" || Eye == "L");
        }
        internal ServerFeedbackItem Clone()
        {
            return new ServerFeedbackItem
            {
                Severity = Severity,
                Code = Code,
                Message = Message,
                Tag = Tag,
                Eye = Eye
            };
        }
        /// <summary>
        /// Compares every field with ordinal string equality and returns false for a null argument.
        /// </summary>
        internal bool Same(ServerFeedbackItem value)
        {
            return value != null && Severity == value.Severity && Code == value.Code &&
                Message == value.Message && Tag == value.Tag && Eye == value.Eye;
        }
    }
    [DataContract]
    public sealed class ServerFeedbackSnapshot
    {
        /// <summary>
        /// The limit is compared against OptionalDisplayJson.CompactSize of the snapshot's
        /// serialized JSON, not against a count of items.
        /// </summary>
        public const int MaximumBytes = 16384;
        [DataMember(Name = "revision", Order = 1, IsRequired = true)]
        public long Revision { get; set; }
        [DataMember(Name = "items", Order = 2, IsRequired = true)]
        public ServerFeedbackItem[] Items { get; set; }
        [DataMember(Name = "truncated", Order = 3, IsRequired = true)]
        public bool Truncated { get; set; }
        /// <summary>
        /// Revision must be at least 1, and Items must be non-null with at most 64 entries, each
        /// one non-null and valid. The cheap structural checks come first, so the snapshot is
        /// serialized and measured only once they pass.
        /// </summary>
        internal bool IsValid()
        {
            if (Revision < 1 || Items == null || Items.Length > 64 ||
                Items.Any(delegate(ServerFeedbackItem item) { return item == null || !item.IsValid(); }))
            {
                return false;
            }
            // Serializes the snapshot and reads the bytes back through OptionalDisplayJson, so the
            // limit applies to the compact form of exactly what would be sent.
            var value = OptionalDisplayJson.ReadValue(Serialization.ToJsonBytes(this));
            return OptionalDisplayJson.CompactSize(value) <= MaximumBytes;
        }
        /// <summary>
        /// Makes a deep copy of each item. Items must be non-null, because LINQ Select throws on a
        /// null source.
        /// </summary>
        internal ServerFeedbackSnapshot Clone()
        {
            return new ServerFeedbackSnapshot
            {
                Revision = Revision,
                Truncated = Truncated,
                Items = Items.Select(delegate(ServerFeedbackItem item) { return item.Clone(); }).ToArray()
            };
        }
        /// <summary>
        /// Compares items position by position, so the same items in a different order count as
        /// different. Both snapshots' Items must be non-null.
        /// </summary>
        internal bool Same(ServerFeedbackSnapshot value)
        {
            return value != null && Revision == value.Revision && Truncated == value.Truncated &&
                Items.Length == value.Items.Length && Items.Select(delegate(ServerFeedbackItem item, int i)
                {
                    return item.Same(value.Items[i]);
                }).All(delegate(bool same) { return same; });
        }
        /// <summary>
        /// Accepts a non-empty string of at most maximum characters drawn from ASCII letters,
        /// digits, '_', '.' and '-'.
        /// </summary>
        internal static bool IsToken(string value, int maximum)
        {
            return !string.IsNullOrEmpty(value) && value.Length <= maximum &&
                value.All(delegate(char c)
                {
                    return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                        (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-';
                });
        }
        /// <summary>
        /// Null, empty and whitespace-only messages are rejected.
        /// </summary>
        internal static bool IsMessage(string value, int maximum)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            // Counts code points rather than UTF-16 units, because the second unit of a surrogate
            // pair is skipped below. For example, "a" followed by one emoji is three units but
            // counts as 2 toward maximum.
            var visible = 0;
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                visible++;
                // The length check runs as each code point is counted, so a message fails as soon
                // as it exceeds maximum. Control characters other than CR, LF and tab are
                // rejected.
                if (visible > maximum || char.IsControl(c) &&
                    c != '\r' && c != '\n' && c != '\t')
                {
                    return false;
                }
                if (char.IsHighSurrogate(c))
                {
                    // A high surrogate must be followed immediately by a low surrogate, which is
                    // consumed here. A lone low surrogate is rejected in the branch below.
                    if (++i >= value.Length || !char.IsLowSurrogate(value[i]))
                    {
                        return false;
                    }
                }
                else if (char.IsLowSurrogate(c))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The type of PlatformJobProjection.Display. It holds display fields together with two flags,
    /// InvalidDetails and InvalidFeedback, that are kept apart from the values themselves.
    /// </summary>
    sealed class JobDisplayUpdate
    {
        internal string DesignName;
        internal PlatformCalculationIdentity Calculation;
        internal EyeRxSummary[] OriginalRx;
        internal ServerFeedbackSnapshot Feedback;
        internal bool InvalidDetails;
        internal bool InvalidFeedback;
    }

    /// <summary>
    /// The type of PlatformApiResult.RequestFeedback. It groups an ApiError, an optional job id, a
    /// feedback snapshot and a flag marking that feedback as invalid.
    /// </summary>
    sealed class ServerRequestFeedback
    {
        internal ApiError Error;
        internal Guid? JobId;
        internal ServerFeedbackSnapshot Feedback;
        internal bool InvalidFeedback;
    }
}
