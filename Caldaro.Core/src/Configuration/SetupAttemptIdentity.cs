/*
 * Defines text records that tie an MSI phase attempt to its version, product code and a random
 * nonce. It also defines evidence files, recorded under that attempt, about service processes and
 * the service start type. Each record has a fixed line-based layout that is parsed strictly, then
 * re-encoded and compared with the text read, so only the canonical form is accepted. Writes go
 * through WriteAtomic, which fills a synced temporary sibling and swaps it in, and
 * WriteProtectedAtomic, which then sets a protected ACL on Windows. PendingSetupOperation turns
 * paired source and destination entries into normalized full paths and tests whether either lies
 * inside a directory, resolving volume GUID paths through their mount points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Caldaro.Core.Configuration
{
    /// <summary>Unambiguous identity for one bounded MSI phase attempt.</summary>
    public sealed class SetupAttempt
    {
        public const string ApprovalFileName = "setup-approved.txt";
        public Version Version { get; private set; }
        public string ProductCode { get; private set; }
        public Guid Nonce { get; private set; }

        /// <summary>
        /// Uses a fresh random nonce, so two attempts with the same version and product code still
        /// differ.
        /// </summary>
        public static SetupAttempt Create(Version version, string productCode)
        {
            return Create(version, productCode, Guid.NewGuid());
        }

        public static SetupAttempt Create(Version version, string productCode, Guid nonce)
        {
            Guid parsedProductCode;
            if (version == null || version.Revision < 0 || !Guid.TryParse(productCode, out parsedProductCode) || parsedProductCode == Guid.Empty || nonce == Guid.Empty)
            { throw new InvalidDataException("The installation attempt is invalid."); }
            // The product code is stored in braced upper-case form, so every accepted spelling of
            // the same GUID yields one string and Matches can compare ordinally.
            return new SetupAttempt { Version = version, ProductCode = parsedProductCode.ToString("B").ToUpperInvariant(), Nonce = nonce };
        }

        public string Encode()
        {
            // Produces exactly four newline-terminated lines. Read relies on this, since splitting
            // on '\n' then gives five parts, the last one empty.
            return "caldaro-setup-v1\n" + Version.ToString(4) + "\n" + ProductCode + "\n" + Nonce.ToString("D") + "\n";
        }

        public static SetupAttempt Read(string path)
        {
            // Both the directory and the file are checked for reparse points before opening.
            // File.GetAttributes throws if either does not exist.
            RejectRedirected(Path.GetDirectoryName(path));
            RejectRedirected(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                // The stream is bounded to 256 bytes before anything is read.
                if (stream.Length < 1 || stream.Length > 256) { throw new InvalidDataException("The installation attempt is invalid."); }
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, false))
                {
                    string raw = reader.ReadToEnd();
                    string[] parts = raw.Split('\n');
                    Version version;
                    Guid parsedProductCode, nonce;
                    if (parts.Length != 5 || parts[0] != "caldaro-setup-v1" || parts[4] != "" ||
                        !Version.TryParse(parts[1], out version) || version.Revision < 0 ||
                        !Guid.TryParse(parts[2], out parsedProductCode) || parsedProductCode == Guid.Empty ||
                        !Guid.TryParse(parts[3], out nonce) || nonce == Guid.Empty)
                    { throw new InvalidDataException("The installation attempt is invalid."); }
                    SetupAttempt attempt = new SetupAttempt { Version = version, ProductCode = parsedProductCode.ToString("B").ToUpperInvariant(), Nonce = nonce };
                    if (attempt.Encode() != raw) { throw new InvalidDataException("The installation attempt is not canonical."); }
                    return attempt;
                }
            }
        }

        public bool Matches(SetupAttempt other)
        {
            // Version equality compares component values. Product codes are already canonical
            // strings, so ordinal equality is enough.
            return other != null && Version == other.Version && ProductCode == other.ProductCode && Nonce == other.Nonce;
        }

        public static string DefaultDirectory
        {
            // Lies under the machine-wide common application data folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Caldaro.Setup"); }
        }

        public static string DefaultPath
        {
            get { return Path.Combine(DefaultDirectory, "attempt.txt"); }
        }

        /// <summary>Creates the protected attempt directory and records the attempt in it.</summary>
        public static void Begin(string directory, SetupAttempt attempt)
        {
            if (attempt == null) { throw new ArgumentNullException("attempt"); }
            // An existing directory is checked for redirection before its ACL is changed.
            if (Directory.Exists(directory)) { RejectRedirected(directory); }
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var security = new DirectorySecurity();
                // Inheritance from the parent is turned off and inherited entries are dropped, so
                // only the rules added below apply. These are full control for LocalSystem and
                // Administrators and read-and-execute for Everyone, each inherited by child files
                // and folders.
                security.SetAccessRuleProtection(true, false);
                foreach (WellKnownSidType sid in new[] {
                    WellKnownSidType.LocalSystemSid,
                    WellKnownSidType.BuiltinAdministratorsSid })
                {
                    security.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(sid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit |
                            InheritanceFlags.ContainerInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                }
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ObjectInherit |
                        InheritanceFlags.ContainerInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                // CreateDirectory applies the security only when it creates the directory.
                // SetAccessControl reapplies it to a directory that already existed.
                Directory.CreateDirectory(directory, security);
                new DirectoryInfo(directory).SetAccessControl(security);
            }
            else { Directory.CreateDirectory(directory); }
            // Same file name as DefaultPath, so Begin(DefaultDirectory, attempt) writes the file
            // that Read(DefaultPath) reads.
            string attemptPath = Path.Combine(directory, "attempt.txt");
            WriteProtectedAtomic(attemptPath, attempt.Encode());
        }

        internal static void WriteProtectedAtomic(string path, string value)
        {
            // The file is written first and its ACL is set afterwards, so between the two steps it
            // carries whatever the directory grants.
            WriteAtomic(path, value);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var security = new FileSecurity();
                // Same principals and rights as the directory ACL in Begin, but without
                // inheritance flags, since a file has no children. Protection drops any inherited
                // entries.
                security.SetAccessRuleProtection(true, false);
                foreach (WellKnownSidType sid in new[] {
                    WellKnownSidType.LocalSystemSid,
                    WellKnownSidType.BuiltinAdministratorsSid })
                {
                    security.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(sid, null),
                        FileSystemRights.FullControl,
                        AccessControlType.Allow));
                }
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.ReadAndExecute,
                    AccessControlType.Allow));
                File.SetAccessControl(path, security);
            }
        }

        /// <summary>Replaces a non-redirected control file through a synced sibling.</summary>
        internal static void WriteAtomic(string path, string value)
        {
            // The target directory must exist and must not be a reparse point. An existing target
            // file must not be one either.
            RejectRedirected(Path.GetDirectoryName(path));
            if (File.Exists(path)) { RejectRedirected(path); }
            // A random suffix gives a fresh sibling in the same directory, so CreateNew does not
            // collide and the final Replace or Move stays on one volume.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // On success the temporary name no longer exists. On any failure the finally block
            // deletes the leftover sibling, and the exception propagates.
            try
            {
                // WriteThrough together with Flush(true) pushes the bytes to disk before the swap,
                // so the target is never replaced by unflushed content.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(value);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // Replace is used for an existing target and Move for a new one, since Replace
                // needs the destination to exist.
                if (File.Exists(path)) { File.Replace(temporary, path, null); }
                else { File.Move(temporary, path); }
            }
            finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        }

        private static void RejectRedirected(string path)
        {
            // File.GetAttributes throws for a missing path, so callers also fail when the path is
            // absent.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("Installation control files must not be redirected."); }
        }
    }

    /// <summary>Service processes captured for one setup attempt.</summary>
    internal sealed class SetupProcessEvidence
    {
        internal const string FileName = "service-processes.txt";
        /// <summary>
        /// Upper bound on captured processes, enforced both by the constructor and when a count is
        /// decoded.
        /// </summary>
        internal const int MaximumProcesses = 32;
        internal SetupAttempt Attempt { get; private set; }
        internal string ServicePath { get; private set; }
        internal SetupProcessIdentity[] Processes { get; private set; }
        internal bool ExitVerified { get; private set; }
        /// <summary>
        /// exitVerified selects "exited" instead of "captured" in the encoded form.
        /// </summary>
        internal SetupProcessEvidence(SetupAttempt attempt, string servicePath, IEnumerable<SetupProcessIdentity> processes, bool exitVerified = false)
        {
            Attempt = attempt ?? throw new ArgumentNullException("attempt");
            ServicePath = Path.GetFullPath(servicePath);
            // The path must be rooted and name Caldaro.Service.exe, compared case-insensitively.
            // It is stored in full-path form.
            if (!Path.IsPathRooted(servicePath) || !string.Equals(Path.GetFileName(ServicePath), "Caldaro.Service.exe", StringComparison.OrdinalIgnoreCase)) { throw Invalid(); }
            SetupProcessIdentity[] normalized = processes == null ? null : processes.ToArray();
            if (normalized == null) { throw new ArgumentNullException("processes"); }
            Processes = normalized;
            // Rejects more than 32 entries, a null entry, a non-positive id or creation time, and
            // any process id that appears twice, even with different creation times.
            if (Processes.Length > MaximumProcesses || Array.Exists(Processes, value => value == null || value.ProcessId <= 0 || value.CreationTime <= 0) || Processes.Select(value => value.ProcessId).Distinct().Count() != Processes.Length) { throw Invalid(); }
            ExitVerified = exitVerified;
        }
        internal string Encode()
        {
            // Layout is a header line, the four attempt lines, the service path as Base64 of its
            // UTF-8 bytes so it stays on one line, "exited" or "captured", the count, and then one
            // "id:creationTime" line per process, every line ending in '\n'.
            var builder = new StringBuilder("caldaro-service-processes-v1\n").Append(Attempt.Encode())
                .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(ServicePath))).Append('\n')
                .Append(ExitVerified ? "exited\n" : "captured\n")
                .Append(Processes.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (SetupProcessIdentity value in Processes) { builder.Append(value.ProcessId.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value.CreationTime.ToString(CultureInfo.InvariantCulture)).Append('\n'); }
            return builder.ToString();
        }
        /// <summary>
        /// Replaces any earlier evidence file in the directory and leaves it with the protected
        /// ACL.
        /// </summary>
        internal void Write(string directory) { SetupAttempt.WriteProtectedAtomic(Path.Combine(directory, FileName), Encode()); }
        internal static SetupProcessEvidence Read(string directory, SetupAttempt expected, string servicePath)
        {
            string path = Path.Combine(directory, FileName);
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw Invalid(); }
            string text;
            // Size is bounded to 16 KiB before reading. The strict UTF-8 decoder throws on invalid
            // bytes instead of substituting characters.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) { if (stream.Length < 1 || stream.Length > 16384) { throw Invalid(); } using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), false)) { text = reader.ReadToEnd(); } }
            return Decode(text, expected, servicePath);
        }
        internal static SetupProcessEvidence Decode(string text, SetupAttempt expected, string servicePath)
        {
            if (text == null || text.Length > 16384 || expected == null) { throw Invalid(); }
            // The text must start with the header followed by the expected attempt's exact
            // encoding, so evidence recorded for another attempt is rejected.
            string prefix = "caldaro-service-processes-v1\n" + expected.Encode();
            if (!text.StartsWith(prefix, StringComparison.Ordinal)) { throw Invalid(); }
            string[] lines = text.Substring(prefix.Length).Split('\n');
            int count;
            // After the prefix, the split yields the path, status, count, one part per process and
            // a final empty part. With count 2 there are six parts, 2 + 4. NumberStyles.None rules
            // out signs and whitespace in the count.
            if (lines.Length < 4 || !int.TryParse(lines[2], NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 0 || count > MaximumProcesses || lines.Length != count + 4 || lines[lines.Length - 1] != "" || (lines[1] != "captured" && lines[1] != "exited")) { throw Invalid(); }
            string path;
            // The strict decoder turns invalid UTF-8 inside the Base64 payload into
            // DecoderFallbackException, which is reported as invalid evidence just like a Base64
            // format error.
            try { path = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(lines[0])); }
            catch (Exception ex) when (ex is FormatException || ex is DecoderFallbackException) { throw Invalid(); }
            // The recorded path must equal the caller's service path after full-path resolution,
            // ignoring case.
            if (!string.Equals(path, Path.GetFullPath(servicePath), StringComparison.OrdinalIgnoreCase)) { throw Invalid(); }
            var processes = new List<SetupProcessIdentity>();
            for (int index = 0; index < count; index++)
            {
                // Process lines start at index 3, after the path, status and count.
                string[] parts = lines[index + 3].Split(':');
                int id;
                long creation;
                if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out id) || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out creation)) { throw Invalid(); }
                processes.Add(new SetupProcessIdentity(id, creation));
            }
            // The constructor repeats the range, uniqueness and path checks on the decoded values.
            SetupProcessEvidence evidence = new SetupProcessEvidence(expected, path, processes, lines[1] == "exited");
            // Re-encoding rejects text that parsed but is not canonical, such as leading zeros in
            // an id or a stored path that is not in full form.
            if (evidence.Encode() != text) { throw Invalid(); }
            return evidence;
        }
        private static InvalidDataException Invalid() { return new InvalidDataException("Installation process evidence is invalid. Rerun Setup; saved work is retained."); }
    }

    internal sealed class SetupProcessIdentity
    {
        internal int ProcessId { get; private set; }
        internal long CreationTime { get; private set; }
        /// <summary>
        /// Holds only the raw pair. Range and uniqueness checks happen in SetupProcessEvidence.
        /// </summary>
        internal SetupProcessIdentity(int processId, long creationTime) { ProcessId = processId; CreationTime = creationTime; }
    }

    /// <summary>Service start type recorded for one setup attempt.</summary>
    internal sealed class SetupServiceStartEvidence
    {
        internal const string FileName = "service-start.txt";
        internal SetupAttempt Attempt { get; private set; }
        internal string ServicePath { get; private set; }
        /// <summary>
        /// Null means no start type was recorded and is encoded as "absent". A recorded value must
        /// lie between 2 and 4.
        /// </summary>
        internal uint? OriginalStartType { get; private set; }
        /// <summary>
        /// Encoded as "pending" when true and "restored" when false.
        /// </summary>
        internal bool RestorePending { get; private set; }
        internal SetupServiceStartEvidence(SetupAttempt attempt, string servicePath, uint? originalStartType, bool restorePending)
        {
            Attempt = attempt ?? throw new ArgumentNullException("attempt");
            if (!Path.IsPathRooted(servicePath) || !string.Equals(Path.GetFileName(servicePath), "Caldaro.Service.exe", StringComparison.OrdinalIgnoreCase) || (originalStartType.HasValue && (originalStartType.Value < 2 || originalStartType.Value > 4))) { throw Invalid(); }
            ServicePath = Path.GetFullPath(servicePath); OriginalStartType = originalStartType; RestorePending = restorePending;
        }
        /// <summary>
        /// Layout is the header, the four attempt lines, the Base64 service path, the start type or
        /// "absent", and then "pending" or "restored". Splitting on '\n' gives nine parts, the last
        /// one empty.
        /// </summary>
        internal string Encode() { return "caldaro-service-start-v1\n" + Attempt.Encode() + Convert.ToBase64String(Encoding.UTF8.GetBytes(ServicePath)) + "\n" + (OriginalStartType.HasValue ? OriginalStartType.Value.ToString(CultureInfo.InvariantCulture) : "absent") + "\n" + (RestorePending ? "pending\n" : "restored\n"); }
        internal void Write(string directory) { SetupAttempt.WriteProtectedAtomic(Path.Combine(directory, FileName), Encode()); }
        internal static SetupServiceStartEvidence Read(string directory, SetupAttempt attempt, string servicePath)
        {
            string path = Path.Combine(directory, FileName);
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw Invalid(); }
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) { if (stream.Length == 0 || stream.Length > 16384) { throw Invalid(); } using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), false)) { return Decode(reader.ReadToEnd(), attempt, servicePath); } }
        }
        internal static SetupServiceStartEvidence Decode(string text, SetupAttempt attempt, string servicePath)
        {
            if (text == null || text.Length > 16384) { throw Invalid(); }
            string[] lines = text.Split('\n');
            Version version; Guid nonce;
            // Indices 2 to 4 hold the attempt's version, product code and nonce. They are read so
            // the stored attempt can be rebuilt even when no expected attempt is supplied.
            if (lines.Length != 9 || !Version.TryParse(lines[2], out version) || !Guid.TryParse(lines[4], out nonce)) { throw Invalid(); }
            // Create throws InvalidDataException for a version with fewer than four parts, a bad
            // or empty product code, or an empty nonce.
            SetupAttempt stored = SetupAttempt.Create(version, lines[3], nonce);
            // With a null attempt, any well-formed stored attempt is accepted. Otherwise version,
            // product code and nonce must all match.
            if (attempt != null && !attempt.Matches(stored)) { throw Invalid(); }
            string prefix = "caldaro-service-start-v1\n" + stored.Encode();
            // Checks the header line and requires the attempt lines to be in canonical form, which
            // the earlier parse did not enforce.
            if (!text.StartsWith(prefix, StringComparison.Ordinal)) { throw Invalid(); }
            string[] tail = text.Substring(prefix.Length).Split('\n');
            // The remainder splits into path, start type, status and a final empty part.
            if (tail.Length != 4 || tail[3] != "" || (tail[2] != "pending" && tail[2] != "restored")) { throw Invalid(); }
            uint start; uint? original = null;
            // NumberStyles.None rejects signs and whitespace. The 2-to-4 range is enforced by the
            // constructor.
            if (tail[1] != "absent") { if (!uint.TryParse(tail[1], NumberStyles.None, CultureInfo.InvariantCulture, out start)) { throw Invalid(); } original = start; }
            string path;
            try { path = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(tail[0])); }
            catch (Exception ex) when (ex is FormatException || ex is DecoderFallbackException) { throw Invalid(); }
            if (!string.Equals(path, Path.GetFullPath(servicePath), StringComparison.OrdinalIgnoreCase)) { throw Invalid(); }
            SetupServiceStartEvidence evidence = new SetupServiceStartEvidence(stored, path, original, tail[2] == "pending");
            // Re-encoding rejects forms that parse but differ from the canonical text, such as
            // "03" for a start type.
            if (evidence.Encode() != text) { throw Invalid(); }
            return evidence;
        }
        private static InvalidDataException Invalid() { return new InvalidDataException("The saved installation service-start information is invalid."); }
    }

    internal sealed class PendingSetupOperation
    {
        internal string Source { get; private set; }
        internal string Destination { get; private set; }
        internal string Key { get; private set; }
        private PendingSetupOperation(string source, string destination)
        {
            Source = source; Destination = destination;
            // Upper-case hex SHA-256 of both paths, upper-cased and joined by a NUL, so the same
            // pair differing only in case gets the same 64-character key.
            using (var sha = SHA256.Create()) { Key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source.ToUpperInvariant() + "\0" + destination.ToUpperInvariant()))).Replace("-", ""); }
        }
        internal bool AffectsDirectory(string directory, Func<string, string[]> volumePaths = null)
        {
            // True when either path equals the directory or lies beneath it.
            return IsWithinDirectory(Source, directory, volumePaths, true) || IsWithinDirectory(Destination, directory, volumePaths, true);
        }
        internal static bool IsWithinDirectory(string path, string directory, Func<string, string[]> volumePaths = null, bool includeDirectory = true)
        {
            // Trailing separators are removed from the root, so "C:\Data\" and "C:\Data" compare
            // the same.
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            if (ContainsPath(root, path, includeDirectory)) { return true; }
            // Volume GUID paths are not under a drive letter, so they are mapped through the
            // volume's mount points before comparing.
            const string volumePrefix = "\\\\?\\Volume{";
            const string volumeGuid = "{00000000-0000-0000-0000-000000000000}";
            if (!path.StartsWith(volumePrefix, StringComparison.OrdinalIgnoreCase)) { return false; }
            // Only the template's length, 38 characters with braces, is used. Because the prefix
            // already contains the opening brace, guidEnd lands one past the closing brace, so the
            // lookup key keeps the trailing backslash. Example: for "\\?\Volume{G}\Data\x" the key
            // is "\\?\Volume{G}\" and the remainder is "Data\x", so a mount point "D:\" gives
            // "D:\Data\x".
            int guidEnd = volumePrefix.Length + volumeGuid.Length;
            // When no resolver is passed, WindowsSetupRestartState.GetVolumePaths supplies the
            // mount points.
            foreach (string volumePath in (volumePaths ?? WindowsSetupRestartState.GetVolumePaths)(path.Substring(0, guidEnd)))
            { if (ContainsPath(root, Path.GetFullPath(volumePath + path.Substring(guidEnd)), includeDirectory)) { return true; } }
            return false;
        }
        private static bool ContainsPath(string directory, string path, bool includeDirectory)
        {
            string normalized = path.TrimEnd(Path.DirectorySeparatorChar);
            // The separator appended to the directory stops sibling prefixes from matching. For
            // example, "C:\Data2\x" is not within "C:\Data".
            return (includeDirectory && string.Equals(normalized, directory, StringComparison.OrdinalIgnoreCase)) ||
                normalized.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        internal static PendingSetupOperation[] Parse(string[] entries)
        {
            // Null entries yield an empty array. A non-null list must hold source and destination
            // pairs, so an odd count or more than 16384 entries is rejected.
            if (entries == null) { return new PendingSetupOperation[0]; }
            if (entries.Length > 16384 || entries.Length % 2 != 0) { throw Invalid(); }
            var parsed = new List<PendingSetupOperation>();
            for (int index = 0; index < entries.Length; index += 2)
            {
                // Sources and destinations are normalized differently: only a destination may be
                // empty or carry a leading "!".
                string source = Normalize(entries[index], false);
                string destination = Normalize(entries[index + 1], true);
                parsed.Add(new PendingSetupOperation(source, destination));
            }
            return parsed.ToArray();
        }
        private static string Normalize(string value, bool destination)
        {
            if (value == null || value.Length > 32767 || value.IndexOf('\0') >= 0) { throw Invalid(); }
            // An empty destination is kept as the empty string and skips the path checks.
            if (destination && value == "") { return ""; }
            // The leading "!" and "*1" markers are removed, so only the path itself is compared.
            if (destination && value.StartsWith("!", StringComparison.Ordinal)) { value = value.Substring(1); }
            if (value.StartsWith("*1", StringComparison.Ordinal)) { value = value.Substring(2); }
            // Both native prefixes are four characters long and are stripped.
            bool nativePath = value.StartsWith("\\??\\", StringComparison.Ordinal) || value.StartsWith("\\\\?\\", StringComparison.Ordinal);
            if (nativePath) { value = value.Substring(4); }
            if (nativePath && value.StartsWith("Volume{", StringComparison.OrdinalIgnoreCase))
            {
                Guid volumeGuid;
                // After stripping, "Volume" occupies indices 0 to 5, the braced GUID takes the 38
                // characters from 6 to 43, and a backslash must follow at 44. The GUID is
                // re-emitted in braced lower-case form with the "\\?\" prefix, the form
                // IsWithinDirectory looks for.
                if (value.Length < 45 || value[44] != '\\' || !Guid.TryParseExact(value.Substring(6, 38), "B", out volumeGuid)) { throw Invalid(); }
                return "\\\\?\\Volume" + volumeGuid.ToString("B") + value.Substring(44);
            }
            // A native "UNC\" form becomes an ordinary "\\server\share" path.
            if (value.StartsWith("UNC\\", StringComparison.OrdinalIgnoreCase)) { value = "\\\\" + value.Substring(4); }
            // Anything other than a drive-letter path such as "C:\..." or a path starting with
            // "\\" is rejected, so relative paths never reach GetFullPath.
            if (!((value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && value[2] == '\\') || value.StartsWith("\\\\", StringComparison.Ordinal))) { throw Invalid(); }
            // GetFullPath resolves "." and ".." segments. Its path-format exceptions are reported
            // as invalid data.
            try { return Path.GetFullPath(value); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { throw Invalid(); }
        }
        private static InvalidDataException Invalid()
        {
            return new InvalidDataException("Pending installation operations could not be validated.");
        }
    }
}
