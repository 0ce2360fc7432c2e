using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Caldaro.Core.Security
{
    /// <summary>
    /// The saved network logins, in network-access.bin in the machine data directory: one JSON
    /// document of at most 16 profiles, protected as a whole with the secret protector, since
    /// unattended profiles hold a password. Any damage makes Read throw
    /// network_profile_state_invalid.
    /// </summary>
    internal sealed class NetworkProfileStore
    {
        internal const string FileName = "network-access.bin";
        internal const int MaximumProfiles = 16;
        private const int MaximumFileBytes = 256 * 1024;
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Caldaro.PlatformV1.NetworkAccess.v1");
        private readonly string directory;
        private readonly ISecretProtector protector;

        internal NetworkProfileStore(string machineDataDirectory, ISecretProtector protector)
        {
            if (string.IsNullOrWhiteSpace(machineDataDirectory)) throw new ArgumentException("A machine data directory is required.", "machineDataDirectory");
            directory = Path.GetFullPath(machineDataDirectory);
            this.protector = protector ?? throw new ArgumentNullException("protector");
        }

        private string FilePath { get { return Path.Combine(directory, FileName); } }

        internal NetworkAccessProfileRequest[] Read()
        {
            if (!File.Exists(FilePath)) return new NetworkAccessProfileRequest[0];
            byte[] plaintext = null;
            try
            {
                long length = new FileInfo(FilePath).Length;
                if (length < 1 || length > MaximumFileBytes) throw new InvalidDataException("The network login file size is invalid.");
                plaintext = protector.Unprotect(File.ReadAllBytes(FilePath), Entropy);
                Serialization.ValidateExactTopLevelObjectKeys<Document>(plaintext);
                Document document = Serialization.FromJsonBytes<Document>(plaintext);
                if (document.Format != 1 || document.Profiles == null) throw new InvalidDataException("The network login format is unsupported.");
                ValidateSet(document.Profiles);
                return document.Profiles;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is CryptographicException
                || exception is SerializationException || exception is XmlException || exception is ArgumentException || exception is InvalidDataException)
            {
                throw new NetworkAccessException("network_profile_state_invalid", exception);
            }
            finally { if (plaintext != null) Array.Clear(plaintext, 0, plaintext.Length); }
        }

        internal void Write(NetworkAccessProfileRequest[] profiles)
        {
            ValidateSet(profiles);
            MachineDataSecurity.EnsureProtectedDirectory(directory);
            byte[] plaintext = Serialization.ToJsonBytes(new Document { Format = 1, Profiles = profiles });
            try
            {
                byte[] ciphertext = protector.Protect(plaintext, Entropy);
                if (ciphertext == null || ciphertext.Length < 1 || ciphertext.Length > MaximumFileBytes) throw new CryptographicException("Network login protection failed.");
                AtomicFile.WriteOrReplace(FilePath, ciphertext);
                MachineDataSecurity.ProtectMachineFile(FilePath);
            }
            finally { Array.Clear(plaintext, 0, plaintext.Length); }
        }

        /// <summary>True when path is root itself or lies beneath it, without regard to case.</summary>
        internal static bool Contains(string root, string path)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) return false;
            string trimmedRoot = root.TrimEnd('\\'), trimmedPath = path.TrimEnd('\\');
            return string.Equals(trimmedRoot, trimmedPath, StringComparison.OrdinalIgnoreCase)
                || trimmedPath.StartsWith(trimmedRoot + "\\", StringComparison.OrdinalIgnoreCase);
        }

        internal static NetworkAccessProfileRequest Copy(NetworkAccessProfileRequest request)
        {
            return new NetworkAccessProfileRequest
            {
                ProfileId = request.ProfileId, Mode = request.Mode, Roots = request.Roots == null ? null : (string[])request.Roots.Clone(),
                UserSid = request.UserSid, UserName = request.UserName, Password = request.Password
            };
        }

        /// <summary>A new root is stored without trailing separators.</summary>
        internal static string NormalizeNewRoot(string root)
        {
            ValidateRoot(root);
            return root.TrimEnd('\\');
        }

        /// <summary>
        /// A profile has a GUID id, one or more distinct share roots, and the fields of its mode:
        /// unattended keeps an account and password; windows_session names a signed-in user's SID
        /// and keeps no password.
        /// </summary>
        internal static void Validate(NetworkAccessProfileRequest request)
        {
            Guid id;
            bool valid = request != null && Guid.TryParseExact(request.ProfileId ?? "", "D", out id) && id != Guid.Empty
                && request.Roots != null && request.Roots.Length >= 1 && request.Roots.Length <= 16
                && request.Roots.Distinct(StringComparer.OrdinalIgnoreCase).Count() == request.Roots.Length
                && (request.UserName == null || (request.UserName.Length <= 256 && !request.UserName.Any(char.IsControl)));
            if (valid && request.Mode == "unattended")
            {
                valid = !string.IsNullOrWhiteSpace(request.UserName) && !string.IsNullOrEmpty(request.Password) && request.Password.Length <= 256 && request.UserSid == null;
            }
            else if (valid && request.Mode == "windows_session")
            {
                valid = request.Password == null && IsSid(request.UserSid);
            }
            else valid = false;
            if (!valid) throw new NetworkAccessException("network_profile_invalid");
            foreach (string root in request.Roots) ValidateRoot(root);
        }

        /// <summary>A UNC path of at least server and share, with plain path components.</summary>
        internal static void ValidateRoot(string path)
        {
            string[] parts = path == null || !path.StartsWith(@"\\", StringComparison.Ordinal) || path.Length > 1024 ? null : path.Substring(2).TrimEnd('\\').Split('\\');
            if (parts == null || parts.Length < 2 || path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal)
                || parts.Any(part => part.Length == 0 || part == "." || part == ".." || part.Any(c => char.IsControl(c) || "<>:\"/|?*".IndexOf(c) >= 0)))
                throw new NetworkAccessException("network_profile_invalid");
        }

        private static bool IsSid(string value)
        {
            return value != null && value.Length <= 184 && value.StartsWith("S-1-", StringComparison.Ordinal)
                && value.Substring(4).Split('-').All(part => part.Length > 0 && part.Length <= 10 && part.All(c => c >= '0' && c <= '9'));
        }

        private static void ValidateSet(NetworkAccessProfileRequest[] profiles)
        {
            if (profiles == null || profiles.Length > MaximumProfiles) throw new NetworkAccessException("network_profile_invalid");
            foreach (var profile in profiles) Validate(profile);
            if (profiles.Select(profile => profile.ProfileId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != profiles.Length
                || profiles.Any(a => profiles.Any(b => !ReferenceEquals(a, b) && a.Roots.Any(x => b.Roots.Any(y => Contains(x, y))))))
                throw new NetworkAccessException("network_profile_invalid");
        }

        [DataContract]
        private sealed class Document
        {
            [DataMember(Name = "format", Order = 1, IsRequired = true)] public int Format { get; set; }
            [DataMember(Name = "profiles", Order = 2, IsRequired = true)] public NetworkAccessProfileRequest[] Profiles { get; set; }
        }
    }
}
