/*
 * Stores the accepted endpoint directory as a small JSON record on disk and reads it back, passing
 * the stored signed envelope through the validator again on every read. Read returns null when the
 * file or its directory is missing. It turns any content or validation problem into
 * "invalid_cache" and file-system or parse failures into "cache_unavailable". Write builds a
 * CacheRecord, protects the directory and hands the serialized bytes to AtomicFile. IsSafeETag is
 * also used by the refresh service, so downloaded and stored tags follow the same rule.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Caldaro.Core.Discovery
{
    internal sealed class EndpointCache : IEndpointCache
    {
        internal const string FileName = "endpoint-directory.json";
        /// <summary>
        /// One 48 KiB limit bounds both the file length accepted on read and the object size passed
        /// to the JSON reader.
        /// </summary>
        private const int MaximumCacheBytes = 48 * 1024;
        private readonly string path;
        private readonly EndpointDocumentValidator validator;
        internal EndpointCache(string directory, EndpointDocumentValidator validator) { path = Path.Combine(directory, FileName); this.validator = validator; }
        public CachedEndpointDirectory Read()
        {
            // Errors are remapped at the end: any inner discovery error becomes invalid_cache, and
            // I/O, access, format, argument, XML and security failures become cache_unavailable.
            try
            {
                FileAttributes attributes;
                // A missing file or directory means there is no cache yet, so null is returned
                // instead of an error.
                try { attributes = File.GetAttributes(path); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
                // Directories and reparse points at the cache path are refused before any attempt
                // to open them.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new EndpointDiscoveryException("invalid_cache");
                byte[] raw;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Length is checked before allocating, so the buffer never exceeds 48 KiB, and
                    // an empty file counts as corrupt rather than absent.
                    if (stream.Length < 1 || stream.Length > MaximumCacheBytes) throw new EndpointDiscoveryException("invalid_cache");
                    raw = new byte[(int)stream.Length];
                    int offset = 0;
                    // A single Read may return fewer bytes, so reading loops; a zero read before
                    // the buffer is full means the file shrank while it was open.
                    while (offset < raw.Length)
                    {
                        int read = stream.Read(raw, offset, raw.Length - offset);
                        if (read == 0) throw new EndpointDiscoveryException("invalid_cache");
                        offset += read;
                    }
                    // One more byte past the measured length means the file grew after Length was
                    // taken, so this snapshot is rejected.
                    if (stream.ReadByte() != -1) throw new EndpointDiscoveryException("invalid_cache");
                }
                var fields = DirectoryJson.ReadObject(raw, MaximumCacheBytes,
                    "format", "envelope_base64", "accepted_at_utc", "last_checked_at_utc", "etag", "source");
                if (DirectoryJson.Integer(fields, "format") != 1) throw new EndpointDiscoveryException("invalid_cache");
                string base64 = DirectoryJson.String(fields, "envelope_base64", 43692);
                byte[] envelope = Convert.FromBase64String(base64);
                // Re-encoding the decoded bytes and comparing them rejects any Base64 text that is
                // not in the exact canonical form Write produces.
                if (Convert.ToBase64String(envelope) != base64) throw new EndpointDiscoveryException("invalid_cache");
                var document = validator.Validate(envelope);
                DateTime acceptedAt = DirectoryJson.Timestamp(DirectoryJson.String(fields, "accepted_at_utc", 32));
                // last_checked_at_utc and etag may hold JSON null, which OptionalString maps to a
                // C# null.
                string lastChecked = OptionalString(fields["last_checked_at_utc"], 32);
                DateTime? checkedAt = lastChecked == null ? (DateTime?)null : DirectoryJson.Timestamp(lastChecked);
                string eTag = OptionalString(fields["etag"], 256);
                string source = DirectoryJson.String(fields, "source", 16);
                // Only the two source values written by the directory service are accepted.
                if (source != "built_in" && source != "downloaded") throw new EndpointDiscoveryException("invalid_cache");
                if (eTag != null && !IsSafeETag(eTag)) throw new EndpointDiscoveryException("invalid_cache");
                return new CachedEndpointDirectory(document, acceptedAt, checkedAt, eTag, source);
            }
            catch (EndpointDiscoveryException) { throw new EndpointDiscoveryException("invalid_cache"); }
            catch (Exception exception) when (
                exception is IOException || exception is UnauthorizedAccessException ||
                exception is FormatException || exception is ArgumentException ||
                exception is XmlException || exception is System.Security.SecurityException)
            { throw new EndpointDiscoveryException("cache_unavailable"); }
        }
        public void Write(CachedEndpointDirectory value)
        {
            // Only I/O, access and security failures are mapped to cache_write_failed; any other
            // exception propagates unchanged.
            try
            {
                Security.MachineDataSecurity.EnsureProtectedDirectory(Path.GetDirectoryName(path));
                var record = new CacheRecord
                {
                    Format = 1,
                    EnvelopeBase64 = Convert.ToBase64String(value.Document.GetEnvelopeBytes()),
                    AcceptedAtUtc = Timestamp(value.AcceptedAtUtc),
                    LastCheckedAtUtc = value.LastCheckedAtUtc.HasValue ? Timestamp(value.LastCheckedAtUtc.Value) : null,
                    ETag = value.ETag,
                    Source = value.Source
                };
                AtomicFile.WriteOrReplace(path, Serialization.ToJsonBytes(record));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is System.Security.SecurityException)
            { throw new EndpointDiscoveryException("cache_write_failed"); }
        }
        /// <summary>
        /// Accepts a tag only when it is non-empty, at most 256 characters, parses as an entity tag
        /// other than the wildcard, and uses only visible ASCII. For example, "\"v1\"" passes,
        /// while "\"v 1\"" fails on its space.
        /// </summary>
        internal static bool IsSafeETag(string value)
        {
            EntityTagHeaderValue parsed;
            if (string.IsNullOrEmpty(value) || value.Length > 256 ||
                !EntityTagHeaderValue.TryParse(value, out parsed) || parsed.Tag == "*") return false;
            foreach (char c in value)
            {
                if (c < 0x21 || c > 0x7e) return false;
            }
            return true;
        }
        /// <summary>
        /// Converts to UTC and writes whole seconds with a literal Z, dropping fractions, in the
        /// same shape Read parses.
        /// </summary>
        private static string Timestamp(DateTime value) { return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
        private static string OptionalString(XElement element, int maximum)
        {
            // An element counts as null only when it is marked type="null" and is empty; anything
            // else must be a string within the limit.
            if ((string)element.Attribute("type") == "null" && !element.HasElements && element.Value.Length == 0) return null;
            return DirectoryJson.StringValue(element, maximum);
        }
        /// <summary>
        /// These member names and their Order set the JSON layout that Read expects.
        /// </summary>
        [DataContract]
        private sealed class CacheRecord
        {
            [DataMember(Name = "format", Order = 1)] public int Format { get; set; }
            [DataMember(Name = "envelope_base64", Order = 2)] public string EnvelopeBase64 { get; set; }
            [DataMember(Name = "accepted_at_utc", Order = 3)] public string AcceptedAtUtc { get; set; }
            [DataMember(Name = "last_checked_at_utc", Order = 4)] public string LastCheckedAtUtc { get; set; }
            [DataMember(Name = "etag", Order = 5)] public string ETag { get; set; }
            [DataMember(Name = "source", Order = 6)] public string Source { get; set; }
        }
    }
}

namespace Caldaro.Core.Discovery
{
    /// <summary>The on-disk copy of the accepted endpoint directory.</summary>
    internal interface IEndpointCache
    {
        /// <summary>Null when no cache exists; an unusable cache throws EndpointDiscoveryException.</summary>
        CachedEndpointDirectory Read();
        void Write(CachedEndpointDirectory value);
    }
}
