/*
 * Persists machine-local state in three layers. RFC 3339 UTC timestamps are parsed and formatted
 * strictly, objects become JSON through DataContractJsonSerializer, and bytes reach disk by
 * writing a flushed temporary file that is then renamed or swapped into place. CredentialStore and
 * ActivationStore each encrypt their payload through an ISecretProtector with their own fixed
 * entropy, write it with AtomicFile.WriteOrReplace, and on read bound the file size, decrypt, and
 * check the content again before returning it. ActivationStore also rejects unknown top-level JSON
 * keys and applies separate rules to pending and confirmed envelopes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace Caldaro.Core
{
    /// <summary>
    /// Converts between wire timestamp strings and UTC DateTime values; malformed input raises
    /// SerializationException, which ActivationStore.Read turns into its own
    /// InvalidOperationException.
    /// </summary>
    internal static class Rfc3339Timestamp
    {
        /// <summary>
        /// Fractions are optional and may be up to seven digits here; longer fractions are cut to
        /// seven by NormalizeSubTickPrecision before matching. The zone must be a literal Z or a
        /// numeric offset.
        /// </summary>
        private static readonly string[] AcceptedFormats = {
            "yyyy-MM-dd'T'HH:mm:ss'Z'",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
            "yyyy-MM-dd'T'HH:mm:sszzz",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz" };

        public static DateTime ParseUtc(string value)
        {
            // Comparing the value with its trimmed form rejects any leading or trailing
            // whitespace, which the parse styles below would otherwise tolerate.
            if (string.IsNullOrEmpty(value) || !string.Equals(value, value.Trim(), StringComparison.Ordinal)) throw new SerializationException("The wire timestamp is not valid RFC 3339.");
            DateTimeOffset offset;
            // AdjustToUniversal shifts an offset such as +02:00 back to UTC, so offset.UtcDateTime
            // has Kind Utc whichever zone form was sent.
            if (!DateTimeOffset.TryParseExact(NormalizeSubTickPrecision(value), AcceptedFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out offset))
                throw new SerializationException("The wire timestamp is not valid RFC 3339.");
            return offset.UtcDateTime;
        }

        public static string FormatUtc(DateTime value)
        {
            // Local or Unspecified values are refused rather than converted, so each written
            // timestamp already means UTC.
            if (value.Kind != DateTimeKind.Utc) throw new SerializationException("Wire timestamps must be UTC.");
            // The F specifiers drop trailing zero digits, and the output still matches one of the
            // AcceptedFormats, so ParseUtc can read it back.
            return value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks the fractional seconds and shortens them to tick precision. For ".123456789Z" the
        /// dot is followed by nine digits, so digitsEnd is 9 and two digits are removed from
        /// dotIndex + 8, leaving ".1234567Z".
        /// </summary>
        private static string NormalizeSubTickPrecision(string value)
        {
            int dotIndex = value.IndexOf('.');
            if (dotIndex < 0) return value;
            // The search starts after the dot, so the hyphens in the date part are never taken for
            // a negative offset.
            int zoneIndex = FindZoneStart(value, dotIndex + 1);
            if (zoneIndex < 0) throw new SerializationException("The wire timestamp requires a time zone.");
            int digitsEnd = zoneIndex - dotIndex - 1;
            // Between one and nine fraction digits are allowed. An empty fraction such as ".Z"
            // fails here.
            if (digitsEnd < 1 || digitsEnd > 9) throw new SerializationException("The wire timestamp precision is invalid.");
            for (int index = dotIndex + 1; index < zoneIndex; index++)
                if (value[index] < '0' || value[index] > '9') throw new SerializationException("The wire timestamp precision is invalid.");
            // Fractional digits beyond tick precision (seven digits) are truncated so the parser accepts them.
            return digitsEnd > 7 ? value.Remove(dotIndex + 8, digitsEnd - 7) : value;
        }

        /// <summary>
        /// Returns the index of the first Z, '+' or '-' at or after startIndex, or -1 when the
        /// string has none.
        /// </summary>
        private static int FindZoneStart(string value, int startIndex)
        {
            for (int index = startIndex; index < value.Length; index++)
                if (value[index] == 'Z' || value[index] == '+' || value[index] == '-') return index;
            return -1;
        }
    }

    /// <summary>
    /// JSON helpers built on DataContractJsonSerializer. A new serializer is created for every
    /// call, so the helpers keep no state between calls.
    /// </summary>
    internal static class Serialization
    {
        public static byte[] ToJsonBytes<T>(T value)
        {
            // Null is rejected up front rather than being written as a JSON null.
            if (value == null) throw new ArgumentNullException("value");
            using (MemoryStream stream = new MemoryStream())
            {
                CreateSerializer<T>().WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        public static T FromJsonBytes<T>(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            using (MemoryStream stream = new MemoryStream(bytes, false))
            {
                object value = CreateSerializer<T>().ReadObject(stream);
                // A JSON null or a different root type fails the is T check, so callers never
                // receive null from this method.
                if (!(value is T)) throw new SerializationException("JSON did not contain the expected object.");
                return (T)value;
            }
        }

        /// <summary>
        /// Reads the bytes as a plain dictionary and rejects any top-level key that is not the Name
        /// of a DataMember on T. Keys are compared ordinally, so a key differing only in case is
        /// rejected. Missing members are not checked here; IsRequired on the data members makes the
        /// typed read fail for those.
        /// </summary>
        public static void ValidateExactTopLevelObjectKeys<T>(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            Dictionary<string, object> document;
            using (MemoryStream stream = new MemoryStream(bytes, false))
                document = CreateSerializer<Dictionary<string, object>>().ReadObject(stream) as Dictionary<string, object>;
            if (document == null) throw new SerializationException("Persisted JSON must contain one object.");
            // Instance members of any visibility are scanned, so private data members count as
            // allowed keys too.
            HashSet<string> allowedKeys = new HashSet<string>(typeof(T).GetMembers(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Select(member => member.GetCustomAttributes(typeof(DataMemberAttribute), false).OfType<DataMemberAttribute>().SingleOrDefault())
                .Where(attribute => attribute != null).Select(attribute => attribute.Name), StringComparer.Ordinal);
            if (document.Keys.Any(key => !allowedKeys.Contains(key))) throw new SerializationException("Persisted JSON contains an unsupported top-level member.");
        }

        /// <summary>
        /// Reads from the caller's stream, which this method does not dispose or rewind.
        /// </summary>
        public static T FromJsonStream<T>(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            object value = CreateSerializer<T>().ReadObject(stream);
            if (!(value is T)) throw new SerializationException("JSON did not contain the expected object.");
            return (T)value;
        }

        /// <summary>
        /// Timestamps use the round-trip "o" pattern, and dictionaries are written as plain JSON
        /// objects instead of key/value arrays.
        /// </summary>
        private static DataContractJsonSerializer CreateSerializer<T>()
        {
            return new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings
            {
                DateTimeFormat = new DateTimeFormat("o", CultureInfo.InvariantCulture),
                UseSimpleDictionaryFormat = true
            });
        }
    }

    /// <summary>
    /// Commits whole files through a uniquely named temporary file in the same directory, so a
    /// reader sees either the previous contents or the new contents.
    /// </summary>
    internal static class AtomicFile
    {
        /// <summary>
        /// The existence check fails fast. If the file appears afterwards, the File.Move at the end
        /// still throws IOException because it does not overwrite.
        /// </summary>
        public static void WriteNew(string path, byte[] contents, Action<string> checkpoint = null)
        {
            if (File.Exists(path)) throw new IOException("The destination already exists: " + path);
            WriteTemporaryThenCommit(path, contents, false, checkpoint);
        }

        public static void WriteOrReplace(string path, byte[] contents)
        {
            WriteTemporaryThenCommit(path, contents, true);
        }

        /// <summary>
        /// Recognises names produced by WriteTemporaryThenCommit and returns the destination path.
        /// The suffix is "." plus 32 lowercase hex digits plus ".tmp", which is 37 characters.
        /// Requiring a longer path keeps the target non-empty, so "data.bin.&lt;32 hex&gt;.tmp"
        /// yields "data.bin".
        /// </summary>
        internal static bool TryGetTemporaryTarget(string path, out string target)
        {
            target = null;
            if (!path.EndsWith(".tmp", StringComparison.Ordinal) || path.Length <= 37) return false;
            int suffixIndex = path.Length - 37;
            Guid ignoredGuid;
            string candidate = path.Substring(suffixIndex + 1, 32);
            // Comparing with the GUID's own "N" form rejects uppercase hex, which TryParseExact
            // would still accept.
            if (path[suffixIndex] != '.' || !Guid.TryParseExact(candidate, "N", out ignoredGuid) || candidate != ignoredGuid.ToString("N")) return false;
            target = path.Substring(0, suffixIndex);
            return true;
        }

        /// <summary>
        /// The write has a fixed order: create the temporary file, write it, flush it to the
        /// device, then rename or replace it. Renaming before the flush could leave a committed
        /// file with missing data after a crash.
        /// </summary>
        private static void WriteTemporaryThenCommit(string path, byte[] contents, bool replace, Action<string> checkpoint = null)
        {
            string directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, and temporary names are built beside the
            // target, so a directory is required.
            if (string.IsNullOrEmpty(directory)) throw new ArgumentException("A destination directory is required.", "path");
            Directory.CreateDirectory(directory);
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew never overwrites an existing file, and FileShare.None keeps other
                // handles off the file while it is written.
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(contents, 0, contents.Length);
                    stream.Flush(true);
                }
                // The optional checkpoint callback receives "temporary_flushed" after the durable
                // write and "committed" after the rename.
                if (checkpoint != null) checkpoint("temporary_flushed");

                // File.Move without overwrite is an NTFS-atomic create operation. File.Replace is atomic for an existing target.
                if (replace && File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
                if (checkpoint != null) checkpoint("committed");
            }
            finally
            {
                // After a successful commit the temporary file no longer exists. On any failure
                // this removes the partial file while the exception propagates.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }
}

namespace Caldaro.Core.Security
{
    /// <summary>
    /// Wraps the platform's data protection API with LocalMachine scope, so the ciphertext can be
    /// decrypted on the same machine under any account that supplies the same entropy.
    /// </summary>
    public sealed class DpapiMachineSecretProtector : ISecretProtector
    {
        public byte[] Protect(byte[] plaintext, byte[] entropy)
        {
            return ProtectedData.Protect(plaintext, entropy, DataProtectionScope.LocalMachine);
        }

        public byte[] Unprotect(byte[] ciphertext, byte[] entropy)
        {
            return ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.LocalMachine);
        }
    }

    /// <summary>
    /// Stores one site key encrypted in site-credential.bin under MachineDataDirectory. Each read
    /// decrypts and validates the file again, and plaintext buffers are cleared once used.
    /// </summary>
    public sealed class CredentialStore
    {
        /// <summary>
        /// The entropy is unique to this store, so bytes protected by ActivationStore, which uses
        /// different entropy, do not unprotect here.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Caldaro.PlatformV1.SiteCredential.v1");
        /// <summary>
        /// Serialises Replace and GetSiteKey within this instance.
        /// </summary>
        private readonly object gate = new object();
        private readonly ISecretProtector protector;

        public CredentialStore(string machineDataDirectory) : this(machineDataDirectory, new DpapiMachineSecretProtector()) { }

        public CredentialStore(string machineDataDirectory, ISecretProtector protector)
        {
            if (String.IsNullOrWhiteSpace(machineDataDirectory)) throw new ArgumentException("A machine data directory is required.", "machineDataDirectory");
            if (protector == null) throw new ArgumentNullException("protector");
            this.protector = protector;
            // Resolving to a full path here gives AtomicFile a directory part even when the
            // argument is relative.
            MachineDataDirectory = Path.GetFullPath(machineDataDirectory);
            CredentialPath = Path.Combine(MachineDataDirectory, "site-credential.bin");
        }

        public String MachineDataDirectory { get; private set; }
        public String CredentialPath { get; private set; }
        /// <summary>
        /// Only checks that the file exists. The content is not decrypted or validated here.
        /// </summary>
        public Boolean HasCredential { get { return File.Exists(CredentialPath); } }

        /// <summary>
        /// Validates the key, encrypts it, and writes it in place of any previous file, then
        /// returns the GUID embedded in the key. Exceptions from EnsureProtectedDirectory are
        /// raised outside the try, so they are not wrapped.
        /// </summary>
        public Guid Replace(String siteKey)
        {
            Guid keyId;
            if (!TryValidateSiteKey(siteKey, out keyId)) throw new ArgumentException("The site credential format is invalid.", "siteKey");
            lock (gate)
            {
                MachineDataSecurity.EnsureProtectedDirectory(MachineDataDirectory);
                Byte[] plaintext = Encoding.UTF8.GetBytes(siteKey);
                Byte[] ciphertext = null;
                try
                {
                    ciphertext = protector.Protect(plaintext, Entropy);
                    // The 4096-byte cap matches the limit GetSiteKey enforces, so any stored
                    // envelope can be read back.
                    if (ciphertext == null || ciphertext.Length == 0 || ciphertext.Length > 4096) throw new CryptographicException("Credential protection returned invalid data.");
                    AtomicFile.WriteOrReplace(CredentialPath, ciphertext);
                    MachineDataSecurity.ProtectMachineFile(CredentialPath);
                    return keyId;
                }
                catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException || caught is CryptographicException)
                {
                    throw new InvalidOperationException("The protected site credential could not be replaced.", caught);
                }
                finally
                {
                    Array.Clear(plaintext, 0, plaintext.Length);
                    if (ciphertext != null) Array.Clear(ciphertext, 0, ciphertext.Length);
                }
            }
        }

        /// <summary>
        /// Returns the decrypted key. A missing file, an oversized or empty file, a decrypt
        /// failure, invalid UTF-8 or a key in the wrong format all surface as
        /// InvalidOperationException.
        /// </summary>
        public String GetSiteKey()
        {
            lock (gate)
            {
                if (!File.Exists(CredentialPath)) throw new InvalidOperationException("A site credential has not been provisioned.");
                Byte[] ciphertext = null;
                Byte[] plaintext = null;
                try
                {
                    // Checking the length before ReadAllBytes keeps the read to at most 4096
                    // bytes.
                    Int64 ciphertextLength = new FileInfo(CredentialPath).Length;
                    if (ciphertextLength < 1 || ciphertextLength > 4096) throw new CryptographicException("The credential envelope is invalid.");
                    ciphertext = File.ReadAllBytes(CredentialPath);
                    plaintext = protector.Unprotect(ciphertext, Entropy);
                    // throwOnInvalidBytes is true, so malformed UTF-8 raises
                    // DecoderFallbackException instead of being replaced silently.
                    String value = new UTF8Encoding(false, true).GetString(plaintext);
                    Guid keyId;
                    if (!TryValidateSiteKey(value, out keyId)) throw new CryptographicException("The protected credential is invalid.");
                    return value;
                }
                catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException || caught is CryptographicException || caught is System.Text.DecoderFallbackException)
                {
                    throw new InvalidOperationException("The protected site credential is unavailable or invalid.", caught);
                }
                finally
                {
                    if (plaintext != null) Array.Clear(plaintext, 0, plaintext.Length);
                    if (ciphertext != null) Array.Clear(ciphertext, 0, ciphertext.Length);
                }
            }
        }

        /// <summary>
        /// Returns false without reading when no file exists. Otherwise a damaged file makes
        /// GetSiteKey throw rather than return false.
        /// </summary>
        public Boolean TryGetKeyId(out Guid keyId)
        {
            if (!HasCredential) { keyId = Guid.Empty; return false; }
            string siteKey = GetSiteKey();
            return TryValidateSiteKey(siteKey, out keyId);
        }

        /// <summary>
        /// Accepts exactly three dot-separated parts: a fixed literal prefix, a non-empty GUID in
        /// any form Guid.TryParse reads, and 43 base64url characters, the unpadded length of 32
        /// bytes. Values over 256 characters, or containing CR, LF or tab, fail before splitting.
        /// </summary>
        internal static Boolean TryValidateSiteKey(String value, out Guid keyId)
        {
            keyId = Guid.Empty;
            if (String.IsNullOrWhiteSpace(value) || value.Length > 256 || value.IndexOfAny(new Char[] { '\r', '\n', '\t' }) >= 0) return false;
            String[] parts = value.Split('.');
            return parts.Length == 3 && String.Equals(parts[0], "annatar_site", StringComparison.Ordinal) &&
                Guid.TryParse(parts[1], out keyId) && keyId != Guid.Empty && parts[2].Length == 43 &&
                parts[2].All(character => (character >= 'A' && character <= 'Z') ||
                    (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') || character == '-' || character == '_');
        }
    }

    /// <summary>
    /// The JSON body of the activation file. Every member is required, so a missing key fails
    /// deserialization, although site_id and activated_at may be JSON null. A null SiteId marks a
    /// pending activation and a set one marks a confirmed activation.
    /// </summary>
    [DataContract]
    internal sealed class ActivationEnvelope
    {
        [DataMember(Name = "format", IsRequired = true)] public int Format { get; set; } = 1;
        [DataMember(Name = "installation_id", IsRequired = true)] public Guid InstallationId { get; set; }
        [DataMember(Name = "activation_key_id", IsRequired = true)] public Guid ActivationKeyId { get; set; }
        [DataMember(Name = "credential_id", IsRequired = true)] public Guid CredentialId { get; set; }
        [DataMember(Name = "credential", IsRequired = true)] public String Credential { get; set; }
        [DataMember(Name = "origins", IsRequired = true)] public String[] Origins { get; set; }
        [DataMember(Name = "activation_key", IsRequired = true)] public String ActivationKey { get; set; }
        [DataMember(Name = "site_id", IsRequired = true)] public Guid? SiteId { get; set; }
        [DataMember(Name = "activated_at", IsRequired = true)] public String ActivatedAt { get; set; }
        [DataMember(Name = "access_enabled", IsRequired = true)] public Boolean AccessEnabled { get; set; }
        [DataMember(Name = "access_revision", IsRequired = true)] public Int64 AccessRevision { get; set; }
        internal bool Confirmed { get { return SiteId.HasValue; } }
    }

    /// <summary>
    /// Keeps one activation envelope encrypted in installation-activation.bin. Read decrypts it,
    /// checks the keys, deserializes it and validates it; Save validates, serializes, encrypts and
    /// commits it atomically.
    /// </summary>
    internal sealed class ActivationStore : Caldaro.Core.Network.IInstallationCredentialProvider
    {
        internal const string FileName = "installation-activation.bin";
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Caldaro.PlatformV1.InstallationActivation.v1");
        private readonly string directory;
        private readonly ISecretProtector protector;
        private readonly object gate = new object();
        /// <summary>
        /// With no protector given, machine-scoped data protection is used.
        /// </summary>
        internal ActivationStore(string directory, ISecretProtector protector = null) { this.directory = directory; this.protector = protector ?? new DpapiMachineSecretProtector(); }
        internal string FilePath { get { return Path.Combine(directory, FileName); } }
        /// <summary>
        /// Reads and validates the file on every call. A missing file gives false, but an
        /// unreadable file throws.
        /// </summary>
        internal bool HasCredential { get { var value = Read(); return value != null && value.Confirmed; } }
        public string GetInstallationCredential()
        {
            var value = Read();
            if (value == null || !value.Confirmed) throw new InvalidOperationException("This installation has not been activated.");
            return value.Credential;
        }
        internal bool TryGetKeyId(out Guid keyId)
        {
            var value = Read();
            // A pending envelope yields Guid.Empty and false even though it carries an activation
            // key id.
            keyId = value != null && value.Confirmed
                ? value.ActivationKeyId
                : Guid.Empty;
            return keyId != Guid.Empty;
        }

        /// <summary>
        /// Returns null only when the file is absent. Any size, decryption, key, format or rule
        /// failure becomes one InvalidOperationException.
        /// </summary>
        internal ActivationEnvelope Read()
        {
            lock (gate)
            {
                if (!File.Exists(FilePath)) return null;
                byte[] ciphertext = null;
                byte[] plaintext = null;
                try
                {
                    // The same 32 KiB bound as Save, checked before reading the file into memory.
                    if (new FileInfo(FilePath).Length < 1 || new FileInfo(FilePath).Length > 32 * 1024) throw new InvalidDataException();
                    ciphertext = File.ReadAllBytes(FilePath);
                    plaintext = protector.Unprotect(ciphertext, Entropy);
                    // Unknown top-level keys are rejected before the typed read, which would
                    // otherwise ignore them.
                    Serialization.ValidateExactTopLevelObjectKeys<ActivationEnvelope>(plaintext);
                    var value = Serialization.FromJsonBytes<ActivationEnvelope>(plaintext);
                    Validate(value);
                    return value;
                }
                catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException || caught is InvalidDataException || caught is CryptographicException || caught is SerializationException || caught is ArgumentException || caught is System.Xml.XmlException)
                {
                    throw new InvalidOperationException("Protected activation state is unreadable or invalid. Preserve local data and contact the owner.");
                }
                finally
                {
                    if (plaintext != null) Array.Clear(plaintext, 0, plaintext.Length);
                    if (ciphertext != null) Array.Clear(ciphertext, 0, ciphertext.Length);
                }
            }
        }

        internal void Save(ActivationEnvelope value)
        {
            // Validation runs before any disk work, so an invalid envelope never replaces a valid
            // one.
            Validate(value);
            lock (gate)
            {
                MachineDataSecurity.EnsureProtectedDirectory(directory);
                byte[] plaintext = Serialization.ToJsonBytes(value);
                byte[] ciphertext = null;
                try
                {
                    ciphertext = protector.Protect(plaintext, Entropy);
                    if (ciphertext == null || ciphertext.Length < 1 || ciphertext.Length > 32 * 1024) throw new CryptographicException("Activation protection failed.");
                    AtomicFile.WriteOrReplace(FilePath, ciphertext); MachineDataSecurity.ProtectMachineFile(FilePath);
                }
                catch (Exception caught) when (caught is IOException || caught is UnauthorizedAccessException || caught is CryptographicException)
                {
                    throw new InvalidOperationException("Activation could not be durably saved. Preserve local data; the retained attempt will be retried.");
                }
                finally
                {
                    Array.Clear(plaintext, 0, plaintext.Length);
                    if (ciphertext != null) Array.Clear(ciphertext, 0, ciphertext.Length);
                }
            }
        }

        internal void RejectPending(Guid credentialId)
        {
            // Deletes the file only when it is pending for the same credential id. Read re-enters
            // the same lock on this thread, which a C# lock allows.
            lock (gate) { var value = Read(); if (value != null && !value.Confirmed && value.CredentialId == credentialId) File.Delete(FilePath); }
        }

        /// <summary>
        /// Builds a pending envelope. SiteId and ActivatedAt stay null, AccessEnabled stays false
        /// and AccessRevision stays 0, which is exactly what Validate requires of a pending
        /// envelope.
        /// </summary>
        internal static ActivationEnvelope Create(Guid installationId, string key, string[] origins)
        {
            Guid keyId;
            if (!CredentialStore.TryValidateSiteKey(key, out keyId)) throw new ArgumentException("The activation key format is invalid.");
            Guid credentialId = Guid.NewGuid(); byte[] entropy = new byte[32];
            try
            {
                // 32 random bytes become 44 base64 characters with one '=' of padding. Trimming
                // the '=' and mapping '+' and '/' to '-' and '_' gives the 43 base64url characters
                // that TryValidateSiteKey expects.
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(entropy);
                return new ActivationEnvelope { InstallationId = installationId, ActivationKeyId = keyId, CredentialId = credentialId,
                    Credential = "annatar_installation." + credentialId.ToString("D") + "." + Convert.ToBase64String(entropy).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                    ActivationKey = key, Origins = origins };
            }
            finally { Array.Clear(entropy, 0, entropy.Length); }
        }
        /// <summary>
        /// Swaps the credential prefix for the site-key prefix so the same three-part format check
        /// applies, with id taken from the middle part.
        /// </summary>
        internal static bool IsCredential(string value, out Guid id)
        {
            id = Guid.Empty;
            if (value == null || !value.StartsWith("annatar_installation.", StringComparison.Ordinal)) return false;
            if (!CredentialStore.TryValidateSiteKey("annatar_site." + value.Substring("annatar_installation.".Length), out id)) return false;
            // Restores the padding, decodes, re-encodes and compares. 43 characters carry 258 bits
            // but only 256 are data, so a final character with either spare bit set fails the
            // comparison.
            string suffix = value.Split('.')[2]; try { return Convert.ToBase64String(Convert.FromBase64String(suffix.Replace('-', '+').Replace('_', '/') + "=")).TrimEnd('=').Replace('+', '-').Replace('/', '_') == suffix; } catch (FormatException) { return false; }
        }
        /// <summary>
        /// The shared rules require format 1, non-empty ids, a credential whose embedded id equals
        /// CredentialId, 1 to 32 valid origins with no case-insensitive duplicates, and a revision
        /// of at least 0. Confirmed and pending envelopes then have extra rules of their own.
        /// </summary>
        internal static void Validate(ActivationEnvelope state)
        {
            Guid id;
            if (state == null || state.Format != 1 || state.InstallationId == Guid.Empty || state.ActivationKeyId == Guid.Empty || !IsCredential(state.Credential, out id) || id != state.CredentialId || state.Origins == null || state.Origins.Length < 1 || state.Origins.Length > 32 || state.Origins.Any(origin => !ValidOrigin(origin)) || state.Origins.Distinct(StringComparer.OrdinalIgnoreCase).Count() != state.Origins.Length || state.AccessRevision < 0) throw new InvalidDataException("The activation envelope is invalid.");
            if (state.Confirmed)
            {
                // Confirmation drops the activation key and needs a revision of at least 1.
                // ParseUtc throws SerializationException rather than InvalidDataException.
                if (state.SiteId == Guid.Empty || state.ActivationKey != null || state.AccessRevision < 1) throw new InvalidDataException("The confirmed activation is invalid.");
                Rfc3339Timestamp.ParseUtc(state.ActivatedAt);
            }
            else if (!CredentialStore.TryValidateSiteKey(state.ActivationKey, out id) || id != state.ActivationKeyId || state.ActivatedAt != null || state.AccessEnabled || state.AccessRevision != 0) throw new InvalidDataException("The pending activation is invalid.");
        }
        /// <summary>
        /// Accepts an absolute URI of at most 2048 characters that
        /// Network.EndpointAddressPolicy.Allows accepts, with no user info, query or fragment. Its
        /// path must be "/", so a bare host passes because the path is normalised to "/", but any
        /// longer path is rejected.
        /// </summary>
        private static bool ValidOrigin(string origin)
        {
            Uri value; return origin != null && origin.Length <= 2048 && Uri.TryCreate(origin, UriKind.Absolute, out value) &&
                Network.EndpointAddressPolicy.Allows(value) && String.IsNullOrEmpty(value.UserInfo) && String.IsNullOrEmpty(value.Query) && String.IsNullOrEmpty(value.Fragment) && value.AbsolutePath == "/";
        }
    }
}
