/*
 * Holds the service's persisted settings as a JSON data contract and turns a raw, possibly
 * hand-edited instance into a checked copy. ValidateAndNormalize is the one gate. It checks the
 * schema version, applies WorkPathPolicy's folder rules on Windows, resolves both folders to full
 * paths and rejects overlapping folders. It then normalizes and de-duplicates the endpoints. It
 * never changes the instance it is called on and returns a new one, so callers must use the
 * result. WithEnabled runs the same checks before setting the flag, and each rejection surfaces as
 * ConfigurationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Caldaro.Core.Files;

namespace Caldaro.Core.Configuration
{
    [DataContract]
    public sealed class AppConfiguration
    {
        /// <summary>
        /// Settings must carry exactly this version. Any other value, older or newer, is rejected
        /// at the very start of ValidateAndNormalize.
        /// </summary>
        public const int CurrentSchemaVersion = 2;
        public const int MaximumEndpoints = 8;
        /// <summary>
        /// A new instance starts at the current schema with an empty endpoint array, which still
        /// fails validation until one to eight endpoints are set.
        /// </summary>
        public AppConfiguration() { SchemaVersion = CurrentSchemaVersion; Endpoints = new string[0]; }
        [DataMember(Name = "schema_version", Order = 1)] public int SchemaVersion { get; set; }
        [DataMember(Name = "input_folder", Order = 2)] public string InputFolder { get; set; }
        [DataMember(Name = "output_folder", Order = 3)] public string OutputFolder { get; set; }
        [DataMember(Name = "endpoints", Order = 4)] public string[] Endpoints { get; set; }
        [DataMember(Name = "enabled", Order = 5)] public bool Enabled { get; set; }
        /// <summary>
        /// Normalization does not take this value from input: the returned copy recomputes it from
        /// whether any normalized endpoint uses the http scheme.
        /// </summary>
        [DataMember(Name = "allow_insecure_http", Order = 6)] public bool AllowInsecureHttp { get; set; }
        /// <summary>
        /// requireExistingDirectories turns on the directory and fixed-drive checks that touch the
        /// file system. enforcePathBudget adds WorkPathPolicy's budget checks, and only on Windows.
        /// </summary>
        public AppConfiguration ValidateAndNormalize(bool requireExistingDirectories = true, bool enforcePathBudget = false)
        {
            if (SchemaVersion != CurrentSchemaVersion) throw new ConfigurationException("Unsupported configuration schema version: " + SchemaVersion);
            // Any InvalidDataException from these Windows-only checks becomes one combined
            // message. The output folder is checked with the second argument true and the input
            // folder with false.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    WorkPathPolicy.ValidateWindowsFolderPath(InputFolder, false);
                    WorkPathPolicy.ValidateWindowsFolderPath(OutputFolder, true);
                    if (enforcePathBudget)
                    {
                        WorkPathPolicy.ValidateFolderBudget(InputFolder, false);
                        WorkPathPolicy.ValidateFolderBudget(OutputFolder, true);
                    }
                }
                catch (InvalidDataException)
                {
                    throw new ConfigurationException("Work folders cannot be used for LDS delivery. Select direct local or UNC folders with safe components and room for delivery and archive filenames. The output folder must use ASCII without DCS delimiters.");
                }
            }
            string input = NormalizeDirectory(InputFolder, "Input folder", requireExistingDirectories);
            string output = NormalizeDirectory(OutputFolder, "Output folder", requireExistingDirectories);
            // Overlap is tested after normalization, so relative segments or trailing separators
            // cannot hide that one folder equals or contains the other.
            if (DirectoriesOverlap(input, output)) throw new ConfigurationException("Input and output folders must not be equal or nested.");
            string[] endpoints = Endpoints;
            if (endpoints == null || endpoints.Length == 0 || endpoints.Length > MaximumEndpoints) throw new ConfigurationException("Between one and " + MaximumEndpoints + " ordered endpoints are required.");
            // Select is lazy, so NormalizeEndpoint runs during ToArray, and the first invalid
            // endpoint stops the whole call.
            var normalized = endpoints.Select(NormalizeEndpoint).ToArray();
            if (normalized.Distinct(StringComparer.OrdinalIgnoreCase).Count() != normalized.Length) throw new ConfigurationException("Configured endpoints must be unique.");
            return new AppConfiguration { SchemaVersion = CurrentSchemaVersion, InputFolder = input, OutputFolder = output, Endpoints = normalized, Enabled = Enabled, AllowInsecureHttp = normalized.Any(value => new Uri(value).Scheme == Uri.UriSchemeHttp) };
        }
        public AppConfiguration WithEnabled(bool enabled)
        {
            // Existence and budget checks are skipped, so an offline folder does not block
            // toggling. The flag is set only on the new copy.
            var configuration = ValidateAndNormalize(requireExistingDirectories: false, enforcePathBudget: false);
            configuration.Enabled = enabled;
            return configuration;
        }
        private static string NormalizeDirectory(string value, string label, bool requireExisting)
        {
            // Relative values such as data\in are rejected here, before GetFullPath could resolve
            // them against the process's working directory.
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)) throw new ConfigurationException(label + " must be an absolute path.");
            string full;
            try { full = Path.GetFullPath(value); } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { throw new ConfigurationException(label + " is invalid.", ex); }
            if (requireExisting)
            {
                // The not-a-directory ConfigurationException is thrown inside the try but still
                // propagates, because the filter catches only IOException and
                // UnauthorizedAccessException.
                try { if ((File.GetAttributes(full) & FileAttributes.Directory) == 0) throw new ConfigurationException(label + " is not a directory."); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { throw new ConfigurationException(label + " is unavailable or access is denied.", ex); }
            }
            // This applies only when existence is required. A UNC path passes directly, and a
            // drive-letter path must sit on a fixed drive.
            if (requireExisting && !WorkPathPolicy.IsUnc(full) && !IsSupportedFixedDrivePath(full)) throw new ConfigurationException(label + " must use a local fixed drive or UNC path. Mapped drives are not available to the service; use UNC.");
            return full;
        }
        private static string NormalizeEndpoint(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new ConfigurationException("Every endpoint must be an absolute credential-free HTTP or HTTPS URL.");
            if (!Network.EndpointAddressPolicy.Allows(uri)) throw new ConfigurationException("HTTP is allowed only for private LAN or loopback addresses. Public servers require HTTPS; wildcard addresses cannot be used as destinations.");
            return uri.AbsoluteUri.TrimEnd('/') + "/";
        }
        private static bool DirectoriesOverlap(string first, string second)
        {
            // The appended separator keeps sibling names apart. C:\In and C:\Input become C:\In\
            // and C:\Input\, which do not overlap, while C:\In\Out\ starts with C:\In\ and does.
            string left = TrimDirectorySeparator(first) + Path.DirectorySeparatorChar; string right = TrimDirectorySeparator(second) + Path.DirectorySeparatorChar;
            return left.StartsWith(right, StringComparison.OrdinalIgnoreCase) || right.StartsWith(left, StringComparison.OrdinalIgnoreCase);
        }
        internal static bool IsSupportedFixedDrivePath(string path)
        {
            // UNC paths never count as fixed drives here; NormalizeDirectory accepts them
            // separately through WorkPathPolicy.IsUnc.
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return true;
            // DriveInfo reports mapped drives as Network, so only Fixed drive letters pass. Lookup
            // failures throw ConfigurationException instead of returning false.
            try { string root = Path.GetPathRoot(path); return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Fixed; }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException) { throw new ConfigurationException("The configured path drive could not be validated.", ex); }
        }
        private static string TrimDirectorySeparator(string value) { return value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    }
    [Serializable]
    public sealed class ConfigurationException : Exception
    {
        public ConfigurationException(string message) : base(message) {}
        public ConfigurationException(string message, Exception innerException) : base(message, innerException) {}
    }
}
