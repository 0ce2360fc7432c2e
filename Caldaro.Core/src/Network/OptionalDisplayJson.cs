/*
 * Parses job-status and error response bodies from the server, keeping the core transfer fields
 * strict while treating display fields as optional. The bytes are loaded into the XML form
 * produced by the framework's JSON reader, with size quotas and a duplicate-member check. Take
 * pulls each display field out of that tree and checks its shape, compact size and content. On any
 * problem it returns null and sets an invalid flag instead of failing the whole response. What
 * remains must match a fixed shape; it is then written back to JSON and deserialized in one piece,
 * after which the separately read display values are assigned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Caldaro.Core.Network {
    internal static class OptionalDisplayJson {
        internal static PlatformJobProjection ReadProjection(byte[] bytes) {
            XElement root = ReadObject(bytes);
            var display = new JobDisplayUpdate();
            // Take removes each display field from root, so the later full deserialization never
            // sees a malformed one; a bad field only sets InvalidDetails.
            display.DesignName = Take<string>(root, "design_name",
                value => PlatformMetadata.SafeText(value, 128), ref display.InvalidDetails);
            display.Calculation = Take<PlatformCalculationIdentity>(root, "calculation",
                value => value != null && PlatformMetadata.SafeContract(value.Contract) &&
                    value.Version > 0, ref display.InvalidDetails);
            display.OriginalRx = Take<EyeRxSummary[]>(root, "original_rx",
                ValidRx, ref display.InvalidDetails);
            EyeRxSummary[] rx = Take<EyeRxSummary[]>(root, "rx_summary",
                ValidRx, ref display.InvalidDetails);
            LdsWarning[] warnings = Take<LdsWarning[]>(root, "warnings",
                LdsWarning.IsValidArray, ref display.InvalidDetails);
            // Feedback must not withhold an otherwise valid terminal projection.
            display.Feedback = Take<ServerFeedbackSnapshot>(root, "feedback",
                value => value != null && value.IsValid(), ref display.InvalidFeedback, ServerFeedbackSnapshot.MaximumBytes);

            // Runs after the display fields have been removed, so only transfer fields are
            // checked, and a mismatch here does throw.
            if (!TransferShape(root)) {
                throw new SerializationException("The transfer response field types are invalid.");
            }
            PlatformJobProjection projection = Serialization.FromJsonBytes<PlatformJobProjection>(
                WriteValue(root));
            // These members are assigned after deserialization because their fields were removed
            // from root before it; rx and warnings are set only on the projection.
            projection.DesignName = display.DesignName;
            projection.Calculation = display.Calculation;
            projection.RxSummary = rx;
            projection.Warnings = warnings;
            projection.OriginalRx = display.OriginalRx;
            projection.Feedback = display.Feedback;
            projection.Display = display;
            return projection;
        }

        internal static ServerRequestFeedback ReadError(byte[] bytes) {
            XElement root = ReadObject(bytes);
            var result = new ServerRequestFeedback();
            // Feedback problems and a bad job_id surface through InvalidFeedback rather than an
            // exception; only the error object is mandatory.
            bool invalidFeedback = false;
            result.Feedback = Take<ServerFeedbackSnapshot>(root, "feedback",
                value => value != null && value.IsValid(), ref invalidFeedback, ServerFeedbackSnapshot.MaximumBytes);
            result.InvalidFeedback = invalidFeedback;
            XElement identity = root.Elements("job_id").SingleOrDefault();
            if (identity != null) {
                Guid identifier;
                // job_id must be a JSON string holding a non-empty GUID; anything else marks the
                // feedback as invalid.
                if ((string)identity.Attribute("type") == "string" &&
                    Guid.TryParse(identity.Value, out identifier) && identifier != Guid.Empty) {
                    result.JobId = identifier;
                } else {
                    result.InvalidFeedback = true;
                }
                // Removed in both cases so it does not reach the ApiErrorEnvelope deserialization.
                identity.Remove();
            }
            XElement error = root.Element("error");
            // error must be an object with string code and message; otherwise the whole read
            // fails.
            if (!TypeIs(error, "object") || !FieldsAre(error, "string", "code", "message")) {
                throw new SerializationException("The server error field types are invalid.");
            }
            result.Error = Serialization.FromJsonBytes<ApiErrorEnvelope>(WriteValue(root)).Error;
            // The code and message are checked through ServerFeedbackSnapshot's helpers with
            // limits of 64 and 512.
            if (result.Error == null || !ServerFeedbackSnapshot.IsToken(result.Error.Code, 64) ||
                !ServerFeedbackSnapshot.IsMessage(result.Error.Message, 512)) {
                throw new SerializationException("The server error fields are invalid.");
            }
            // Feedback is kept only when a valid job identifier came with it; otherwise it is
            // dropped and flagged.
            if (result.Feedback != null && !result.JobId.HasValue) {
                result.Feedback = null;
                result.InvalidFeedback = true;
            }
            return result;
        }

        internal static bool ValidRx(EyeRxSummary[] values) {
            // Accepts an empty array or up to two entries, each for eye R or L with finite values
            // and an axis from 0 to 180 inclusive; the final count check rejects two entries for
            // the same eye, such as R and R.
            return values != null && values.Length <= 2 &&
                values.All(rx => rx != null && (rx.Eye == "R" || rx.Eye == "L") &&
                    new double[] { rx.Sphere, rx.Cylinder, rx.Axis, rx.Addition }.All(
                        value => !double.IsNaN(value) && !double.IsInfinity(value)) &&
                    rx.Axis >= 0 && rx.Axis <= 180) &&
                values.Select(rx => rx.Eye).Distinct(StringComparer.Ordinal).Count() == values.Length;
        }

        private static T Take<T>(XElement root, string key, Func<T, bool> validate,
            ref bool invalid, int maximumBytes = 64 * 1024) where T : class {
            // SingleOrDefault cannot meet duplicates here, because ReadValue has already rejected
            // repeated member names.
            XElement node = root.Elements(key).SingleOrDefault();
            // An absent field is not an error and leaves the flag untouched.
            if (node == null) {
                return null;
            }
            // Removed before any check, so even a rejected or JSON null field is gone from root.
            node.Remove();
            if ((string)node.Attribute("type") == "null") {
                return null;
            }
            try {
                // JSON types are checked before deserializing, and the compact-size estimate caps
                // the field at 64 KiB unless the caller passes another limit.
                if (!DisplayShape(key, node) || CompactSize(node) > maximumBytes) {
                    invalid = true;
                    return null;
                }
                // WriteValue turns just this node back into JSON bytes for the serializer.
                var value = Serialization.FromJsonBytes<T>(WriteValue(node));
                if (validate(value)) {
                    return value;
                }
            } catch (Exception error) when (error is SerializationException ||
                error is XmlException || error is InvalidDataException ||
                error is ArgumentException || error is FormatException) {
            }
            // Reached when validation fails or one of the listed exceptions was caught; other
            // exception types propagate.
            invalid = true;
            return null;
        }

        internal static bool TypeIs(XElement value, string type) {
            // Reads the type attribute that the JSON reader attaches to each element.
            return value != null && (string)value.Attribute("type") == type;
        }

        internal static bool FieldsAre(XElement value, string type, params string[] names) {
            // Each named child must exist with that type; value must be non-null, which callers
            // ensure by testing TypeIs first.
            return names.All(name => TypeIs(value.Element(name), type));
        }

        internal static bool IntegerField(XElement value, string name) {
            XElement number = value.Element(name);
            long integer;
            // Only plain integers in long range pass: 12 and -3 do, but 1.0 and 1e3 do not, since
            // only a leading sign is allowed.
            return TypeIs(number, "number") && long.TryParse(number.Value,
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer);
        }

        internal static bool OptionalField(XElement value, string name,
            Func<XElement, bool> validate) {
            XElement field = value.Element(name);
            // A missing member and JSON null both count as absent; only a present value is
            // validated.
            return field == null || TypeIs(field, "null") || validate(field);
        }

        internal static bool DisplayShape(string key, XElement value) {
            // The named members must be present with the right types, but extra members are not
            // rejected; any key not listed returns false, so Take flags it invalid.
            switch (key) {
                case "design_name":
                    return TypeIs(value, "string");
                case "calculation":
                    return TypeIs(value, "object") && FieldsAre(value, "string", "contract") &&
                        IntegerField(value, "version");
                case "original_rx":
                case "rx_summary":
                    return TypeIs(value, "array") && value.Elements().All(rx =>
                        TypeIs(rx, "object") && FieldsAre(rx, "string", "eye") &&
                        FieldsAre(rx, "number", "sphere_d", "cylinder_d", "axis_deg", "addition_d"));
                case "warnings":
                    return TypeIs(value, "array") && value.Elements().All(warning =>
                        TypeIs(warning, "object") && FieldsAre(warning, "string", "tag", "code") &&
                        (TypeIs(warning.Element("eye"), "null") ||
                            TypeIs(warning.Element("eye"), "string")));
                case "feedback":
                    // Feedback items may omit tag and eye or set them to null, but when present
                    // they must be strings.
                    return TypeIs(value, "object") && IntegerField(value, "revision") &&
                        FieldsAre(value, "boolean", "truncated") &&
                        TypeIs(value.Element("items"), "array") &&
                        value.Element("items").Elements().All(item =>
                            TypeIs(item, "object") && FieldsAre(item, "string",
                                "severity", "code", "message") &&
                            OptionalField(item, "tag", tag => TypeIs(tag, "string")) &&
                            OptionalField(item, "eye", eye => TypeIs(eye, "string")));
                default:
                    return false;
            }
        }

        private static bool TransferShape(XElement value) {
            // Requires string job_id, status and accepted_at plus an integer poll_after_seconds;
            // result, failure and delivered_at are optional but checked when present.
            return FieldsAre(value, "string", "job_id", "status", "accepted_at") &&
                IntegerField(value, "poll_after_seconds") &&
                OptionalField(value, "result", result => TypeIs(result, "object") &&
                    FieldsAre(result, "string", "media_type", "sha256",
                        "calculation_version", "created_at") && IntegerField(result, "byte_length")) &&
                OptionalField(value, "failure", failure => TypeIs(failure, "object") &&
                    FieldsAre(failure, "string", "job_id", "code", "message", "failed_at")) &&
                OptionalField(value, "delivered_at", timestamp => TypeIs(timestamp, "string"));
        }

        private static XElement ReadObject(byte[] bytes) {
            XElement result = ReadValue(bytes);
            // Top-level arrays and scalars are rejected.
            if ((string)result.Attribute("type") != "object") {
                throw new SerializationException("The response must be one JSON object.");
            }
            return result;
        }
        internal static XElement ReadValue(byte[] bytes) {
            // The quotas bound nesting depth and string, array and name sizes, so an oversized
            // body fails while it is being read.
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(bytes, new XmlDictionaryReaderQuotas {
                MaxDepth = 64,
                MaxStringContentLength = 64 * 1024,
                MaxArrayLength = 64 * 1024,
                MaxBytesPerRead = 64 * 1024,
                MaxNameTableCharCount = 64 * 1024
            })) {
                XElement result = XElement.Load(reader);
                // Every object, nested ones included, is checked for repeated member names, which
                // would otherwise make SingleOrDefault and deserialization ambiguous.
                foreach (XElement parent in result.DescendantsAndSelf()
                    .Where(value => (string)value.Attribute("type") == "object")) {
                    if (parent.Elements().GroupBy(Key, StringComparer.Ordinal)
                        .Any(group => group.Count() != 1)) {
                        throw new SerializationException("The response contains duplicate JSON members.");
                    }
                }
                return result;
            }
        }

        private static string Key(XElement value) {
            // The reader keeps member names that are not valid XML names in an item attribute, so
            // that attribute takes precedence over the element name.
            return (string)value.Attribute("item") ?? value.Name.LocalName;
        }

        private static byte[] WriteValue(XElement value) {
            // Renames a copy to root, the top-level name the JSON writer expects, so the source
            // tree stays untouched.
            var copy = new XElement(value) { Name = "root" };
            using (var stream = new MemoryStream()) {
                // Disposing the writer before ToArray flushes all of its output into the stream.
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(
                    stream, Encoding.UTF8, false, false)) {
                    copy.WriteTo(writer);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Estimates the length of the value written as compact JSON: braces or brackets, one comma
        /// between elements, quoted keys with a colon. Example: {"a":[1,"x"]} gives 2 + 3 + 1 + (2
        /// + 1 + 1 + 3) = 13, its exact length.
        /// </summary>
        internal static int CompactSize(XElement value) {
            switch ((string)value.Attribute("type")) {
                case "object":
                    return 2 + Math.Max(0, value.Elements().Count() - 1) +
                        value.Elements().Sum(child => StringSize(Key(child)) + 1 + CompactSize(child));
                case "array":
                    return 2 + Math.Max(0, value.Elements().Count() - 1) +
                        value.Elements().Sum(CompactSize);
                case "string":
                    return StringSize(value.Value);
                case "null":
                    return 4;
                default:
                    // Numbers and booleans count as the length of their text.
                    return Encoding.UTF8.GetByteCount(value.Value);
            }
        }

        private static int StringSize(string value) {
            return 2 + Encoding.UTF8.GetByteCount(value) +
                value.Sum(character => character == '"' || character == '\\' ||
                    character == '\r' || character == '\n' || character == '\t' ||
                    character == '\b' || character == '\f'
                    ? 1 : character < ' ' ? 5 : 0);
        }
    }
}
