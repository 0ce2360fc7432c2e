/*
 * Turns a signed JSON envelope into a verified list of HTTPS endpoints. EndpointDocumentValidator
 * checks the envelope's key id, decodes the base64 payload and signature, and verifies an RSA-3072
 * PKCS#1 SHA-256 signature over a fixed context prefix followed by the payload. Only after that
 * does it parse the payload's fields and origins. DirectoryJson does the strict parsing for both
 * layers: it pre-scans the text, then reads it through the JSON-to-XML reader and requires exactly
 * the named members. Rejections raise EndpointDiscoveryException with a short code, and
 * EndpointDocument holds an accepted result and decides whether another document may replace it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Caldaro.Core.Discovery
{
    public sealed class EndpointDiscoveryException : IOException
    {
        public EndpointDiscoveryException(string code)
            : base("The endpoint directory could not be accepted (" + code + ").")
        {
            // Code is one of the short strings passed at the throw sites, and it is also embedded
            // in the message.
            Code = code;
        }
        public string Code { get; private set; }
    }

    public sealed class EndpointDocument
    {
        private readonly byte[] envelope;
        private readonly byte[] payload;
        internal EndpointDocument(byte[] envelope, byte[] payload, long revision, DateTime issuedAtUtc, IEnumerable<Uri> endpoints)
        {
            // Both arrays are copied, so later changes to the caller's buffers cannot alter an
            // accepted document.
            this.envelope = (byte[])envelope.Clone();
            this.payload = (byte[])payload.Clone();
            Revision = revision;
            IssuedAtUtc = issuedAtUtc;
            Endpoints = new ReadOnlyCollection<Uri>(endpoints.ToArray());
        }
        public long Revision { get; private set; }
        public DateTime IssuedAtUtc { get; private set; }
        public IReadOnlyList<Uri> Endpoints { get; private set; }
        internal byte[] GetEnvelopeBytes() { return (byte[])envelope.Clone(); }
        /// <summary>
        /// Only payload bytes are compared, so the same payload inside a different envelope counts
        /// as the same.
        /// </summary>
        internal bool HasSamePayload(EndpointDocument other) { return payload.SequenceEqual(other.payload); }
        /// <summary>
        /// With the current revision at 5, a candidate at 4 fails with older_revision. A candidate
        /// at 5 passes only with byte-identical payload and otherwise fails with revision_conflict.
        /// A candidate at 6 or above passes.
        /// </summary>
        public void RequireSuccessorOf(EndpointDocument current)
        {
            if (Revision < current.Revision) throw new EndpointDiscoveryException("older_revision");
            if (Revision == current.Revision && !HasSamePayload(current)) throw new EndpointDiscoveryException("revision_conflict");
        }
    }

    public sealed class EndpointDocumentValidator
    {
        public const int MaximumEnvelopeBytes = 32768;
        public const int MaximumPayloadBytes = 16384;
        /// <summary>
        /// The signed bytes are this ASCII prefix, NUL included, followed by the payload, so a
        /// signature is accepted only over data carrying this prefix.
        /// </summary>
        private static readonly byte[] SigningContext =
            Encoding.ASCII.GetBytes("Caldaro.EndpointDirectory.v1\0");
        private readonly string keyId;
        private readonly RSAParameters publicKey;
        public EndpointDocumentValidator(string keyId, byte[] modulus, byte[] exponent)
        {
            // A 384-byte modulus is 3072 bits. The exponent bytes 1, 0, 1 read big-endian give
            // 65537.
            if (string.IsNullOrWhiteSpace(keyId) || keyId.Length > 64 || modulus == null || modulus.Length != 384 ||
                exponent == null || !exponent.SequenceEqual(new byte[] { 1, 0, 1 }))
                throw new ArgumentException("A trusted RSA-3072 public key with exponent 65537 is required.");
            this.keyId = keyId;
            publicKey = new RSAParameters { Modulus = (byte[])modulus.Clone(), Exponent = (byte[])exponent.Clone() };
        }
        public EndpointDocument Validate(byte[] envelopeBytes)
        {
            // The validator's own exceptions pass through unchanged. XML, format, argument, crypto
            // and invalid-operation errors from parsing, decoding or verifying become
            // invalid_document.
            try
            {
                var root = DirectoryJson.ReadObject(envelopeBytes, MaximumEnvelopeBytes, "key_id", "payload_base64", "signature_base64");
                if (DirectoryJson.String(root, "key_id", 64) != keyId) throw new EndpointDiscoveryException("untrusted_key");
                // 21848 is the base64 length of 16384 bytes: ceil(16384 / 3) = 5462 groups of 4
                // characters.
                byte[] payload = DecodeBase64(DirectoryJson.String(root, "payload_base64", 21848), MaximumPayloadBytes);
                // 512 base64 characters decode to at most 384 bytes, and the check below then
                // demands exactly 384.
                byte[] signature = DecodeBase64(DirectoryJson.String(root, "signature_base64", 512), 384);
                if (signature.Length != 384) throw new EndpointDiscoveryException("invalid_signature");
                var signed = new byte[SigningContext.Length + payload.Length];
                Buffer.BlockCopy(SigningContext, 0, signed, 0, SigningContext.Length);
                Buffer.BlockCopy(payload, 0, signed, SigningContext.Length, payload.Length);
                // The signature is verified before any payload field is read, so unsigned content
                // is never parsed beyond the envelope.
                using (var rsa = RSA.Create()) { rsa.ImportParameters(publicKey); if (!rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new EndpointDiscoveryException("invalid_signature"); }
                var fields = DirectoryJson.ReadObject(payload, MaximumPayloadBytes, "kind", "format", "channel", "revision", "issued_at_utc", "endpoints");
                if (DirectoryJson.String(fields, "kind", 32) != "caldaro-endpoints" || DirectoryJson.Integer(fields, "format") != 1 || DirectoryJson.String(fields, "channel", 32) != "production") throw new EndpointDiscoveryException("unsupported_document");
                // 9007199254740991 is 2^53 − 1.
                long revision = DirectoryJson.Integer(fields, "revision"); if (revision < 1 || revision > 9007199254740991) throw new EndpointDiscoveryException("invalid_revision");
                DateTime issued = DirectoryJson.Timestamp(DirectoryJson.String(fields, "issued_at_utc", 32));
                var endpoints = fields["endpoints"]; DirectoryJson.RequireType(endpoints, "array");
                // Each array element must be an item element holding a string of up to 512
                // characters, which ValidateOrigin then checks.
                var origins = endpoints.Elements().Select(item => { if (item.Name.LocalName != "item") throw new EndpointDiscoveryException("invalid_endpoints"); return DirectoryJson.StringValue(item, 512); }).Select(ValidateOrigin).ToArray();
                // There must be between 1 and 8 origins, with no two sharing the same AbsoluteUri.
                if (origins.Length < 1 || origins.Length > 8 || origins.Select(uri => uri.AbsoluteUri).Distinct(StringComparer.Ordinal).Count() != origins.Length) throw new EndpointDiscoveryException("invalid_endpoints");
                return new EndpointDocument(envelopeBytes, payload, revision, issued, origins);
            }
            catch (EndpointDiscoveryException) { throw; }
            catch (Exception exception) when (exception is XmlException || exception is FormatException || exception is ArgumentException || exception is CryptographicException || exception is InvalidOperationException) { throw new EndpointDiscoveryException("invalid_document"); }
        }
        internal static Uri ValidateOrigin(string value)
        {
            // The pattern allows only a lowercase https scheme, a host of lowercase letters,
            // digits, dots and hyphens, and one trailing slash. Ports, paths, queries, user info
            // and uppercase letters are all refused.
            Uri uri; if (value == null || !Regex.IsMatch(value, "\\Ahttps://[a-z0-9.-]+/\\z", RegexOptions.CultureInvariant)) throw new EndpointDiscoveryException("invalid_origin");
            // Requiring AbsoluteUri to equal the input refuses anything Uri would rewrite.
            // Requiring a Dns host type refuses IP literals.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.HostNameType != UriHostNameType.Dns || uri.AbsoluteUri != value || uri.Host.Length > 253 || uri.Host.EndsWith(".", StringComparison.Ordinal)) throw new EndpointDiscoveryException("invalid_origin");
            var labels = uri.Host.Split('.'); if (labels.Length < 2 || labels.Any(label => label.Length == 0 || label.Length > 63 || label[0] == '-' || label[label.Length - 1] == '-') || labels.Last().All(char.IsDigit) || new[] { "localhost", "local", "invalid", "test", "example", "internal", "onion" }.Contains(labels.Last()) || new[] { "example.com", "example.net", "example.org" }.Any(domain => uri.Host == domain || uri.Host.EndsWith("." + domain, StringComparison.Ordinal))) throw new EndpointDiscoveryException("invalid_origin");
            return uri;
        }
        /// <summary>
        /// Re-encoding must reproduce the input exactly, which refuses whitespace, missing padding
        /// and other non-canonical forms. Empty or oversized results are also refused.
        /// </summary>
        private static byte[] DecodeBase64(string value, int maximum) { var bytes = Convert.FromBase64String(value); if (bytes.Length == 0 || bytes.Length > maximum || Convert.ToBase64String(bytes) != value) throw new EndpointDiscoveryException("invalid_base64"); return bytes; }
    }

    internal static class DirectoryJson
    {
        internal static Dictionary<string, XElement> ReadObject(byte[] bytes, int maximumBytes, params string[] names)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > maximumBytes) throw new EndpointDiscoveryException("invalid_document_size");
            // The strict UTF-8 decoder throws on invalid bytes. A byte-order mark survives
            // decoding as a character that is neither whitespace nor '{', so the pre-scan rejects
            // it.
            RequireSingleObject(new UTF8Encoding(false, true).GetString(bytes));
            // The quotas cap nesting at 8, matching the pre-scan. They also bound string and array
            // sizes by the same byte limit as the document.
            var quotas = new XmlDictionaryReaderQuotas { MaxDepth = 8, MaxStringContentLength = maximumBytes, MaxArrayLength = maximumBytes, MaxBytesPerRead = 4096, MaxNameTableCharCount = 2048 };
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(bytes, quotas)) {
                // The reader maps the top-level JSON value to an element named root, whose type
                // attribute records the JSON kind.
                var root = XDocument.Load(reader).Root; if (root == null || root.Name.LocalName != "root") throw new EndpointDiscoveryException("invalid_json");
                RequireType(root, "object"); var values = new Dictionary<string, XElement>(StringComparer.Ordinal);
                // A member is refused if its name is not listed, if it appears twice, or if it
                // carries any attribute besides type.
                foreach (var element in root.Elements()) { string name = element.Name.LocalName; if (!names.Contains(name) || values.ContainsKey(name) || element.Attributes().Any(a => a.Name.LocalName != "type")) throw new EndpointDiscoveryException("invalid_json_fields"); values.Add(name, element); }
                // Every listed name must be present, so a missing member fails in the same way as
                // an extra one.
                if (values.Count != names.Length) throw new EndpointDiscoveryException("invalid_json_fields"); return values;
            }
        }
        internal static void RequireType(XElement element, string type) { if ((string)element.Attribute("type") != type) throw new EndpointDiscoveryException("invalid_json_type"); }
        /// <summary>
        /// Rejects text that is not exactly one object: anything before the first '{' except
        /// whitespace, anything after it closes, nesting deeper than 8, an unmatched closer or a
        /// comma right before a closer. For example, `{"a":1,}` fails at '}' and `{} {}` fails at
        /// the second '{'.
        /// </summary>
        private static void RequireSingleObject(string json)
        {
            int depth = 0; bool inString = false, escaped = false, started = false, complete = false; char previous = '\0';
            foreach (char c in json) {
                // Inside a string only escapes and the closing quote matter. The closing quote is
                // recorded as previous so that a later closer is not mistaken for one following a
                // comma.
                if (inString) { if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == '"') { inString = false; previous = '"'; } continue; }
                if (c == ' ' || c == '\r' || c == '\n' || c == '\t') continue; if (complete || (!started && c != '{')) throw new EndpointDiscoveryException("invalid_json_frame"); started = true;
                if (c == '"') inString = true; else if (c == '{' || c == '[') { if (++depth > 8) throw new EndpointDiscoveryException("invalid_json_depth"); }
                else if (c == '}' || c == ']') { if (previous == ',' || --depth < 0) throw new EndpointDiscoveryException("invalid_json_frame"); complete = depth == 0; }
                previous = c;
            }
            // Text that ends inside a string or before the outer object closes is refused.
            if (!complete || inString) throw new EndpointDiscoveryException("invalid_json_frame");
        }
        internal static string String(Dictionary<string, XElement> fields, string name, int maximum) { return StringValue(fields[name], maximum); }
        /// <summary>
        /// The value must be a JSON string between 1 and maximum characters, with no child
        /// elements.
        /// </summary>
        internal static string StringValue(XElement value, int maximum) { RequireType(value, "string"); if (value.HasElements || value.Value.Length == 0 || value.Value.Length > maximum) throw new EndpointDiscoveryException("invalid_json_string"); return value.Value; }
        /// <summary>
        /// The value must be a JSON number with no sign, fraction, exponent or leading zero, so "7"
        /// passes while "0", "007" and "1.0" fail. A value too large for long also fails through
        /// TryParse.
        /// </summary>
        internal static long Integer(Dictionary<string, XElement> fields, string name) { var value = fields[name]; RequireType(value, "number"); long result; if (!Regex.IsMatch(value.Value, "\\A[1-9][0-9]*\\z", RegexOptions.CultureInvariant) || !long.TryParse(value.Value, NumberStyles.None, CultureInfo.InvariantCulture, out result)) throw new EndpointDiscoveryException("invalid_json_integer"); return result; }
        /// <summary>
        /// Only the form yyyy-MM-ddTHH:mm:ssZ is accepted, read as UTC and returned with UTC kind.
        /// </summary>
        internal static DateTime Timestamp(string value) { DateTime result; if (!DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result)) throw new EndpointDiscoveryException("invalid_timestamp"); return result; }
    }

    /// <summary>
    /// A holder for an accepted document plus its acceptance time, last check time, ETag and
    /// source. It applies no checks of its own.
    /// </summary>
    internal sealed class CachedEndpointDirectory
    {
        internal CachedEndpointDirectory(EndpointDocument document, DateTime acceptedAtUtc, DateTime? lastCheckedAtUtc, string etag, string source) { Document = document; AcceptedAtUtc = acceptedAtUtc; LastCheckedAtUtc = lastCheckedAtUtc; ETag = etag; Source = source; }
        internal EndpointDocument Document { get; private set; } internal DateTime AcceptedAtUtc { get; private set; } internal DateTime? LastCheckedAtUtc { get; private set; } internal string ETag { get; private set; } internal string Source { get; private set; }
    }
}
