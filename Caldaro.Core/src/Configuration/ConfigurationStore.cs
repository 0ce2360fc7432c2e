/*
 * Reads and writes the single config.json under a local data directory. Each loaded or saved value
 * passes through AppConfiguration.ValidateAndNormalize, so only normalized settings cross this
 * boundary. Loading checks the file size and exact top-level keys before deserializing. Saving
 * creates the directory and hands the serialized bytes to AtomicFile. IO, access, serialization
 * and validation failures are rewrapped as ConfigurationException naming the path.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Runtime.Serialization;
using System.Xml;

namespace Caldaro.Core.Configuration
{
    public sealed class ConfigurationStore
    {
        private const long MaximumConfigurationBytes = 1024L * 1024L;
        public ConfigurationStore(string localDataDirectory)
        {
            if (string.IsNullOrWhiteSpace(localDataDirectory)) throw new ArgumentException("A local data directory is required.", "localDataDirectory");
            // The directory is resolved once, so ConfigurationPath stays fixed even if the
            // process's working directory changes later.
            LocalDataDirectory = Path.GetFullPath(localDataDirectory);
            ConfigurationPath = Path.Combine(LocalDataDirectory, "config.json");
        }
        public string LocalDataDirectory { get; private set; }
        public string ConfigurationPath { get; private set; }
        public bool TryLoad(out AppConfiguration configuration)
        {
            // A missing file is the only case that returns false; every other problem throws.
            if (!File.Exists(ConfigurationPath)) { configuration = null; return false; }
            try
            {
                long fileLength = new FileInfo(ConfigurationPath).Length;
                // Empty files and anything over 1,048,576 bytes are rejected before reading, which
                // bounds the memory ReadAllBytes can use.
                if (fileLength < 1 || fileLength > MaximumConfigurationBytes) throw new ConfigurationException("The configuration file size is invalid.");
                byte[] bytes = File.ReadAllBytes(ConfigurationPath);
                Serialization.ValidateExactTopLevelObjectKeys<AppConfiguration>(bytes);
                var loaded = Serialization.FromJsonBytes<AppConfiguration>(bytes);
                // Folders need not exist at load time, so settings that point at an offline share
                // still load.
                configuration = loaded.ValidateAndNormalize(requireExistingDirectories: false, enforcePathBudget: false);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SerializationException || ex is XmlException || ex is ConfigurationException)
            { throw new ConfigurationException("Could not load configuration from " + ConfigurationPath + ". " + ex.Message, ex); }
        }
        /// <summary>
        /// Returns the normalized copy that was written. It can differ from the argument, for
        /// example in endpoint trailing slashes or in the AllowInsecureHttp flag.
        /// </summary>
        public AppConfiguration Save(AppConfiguration configuration)
        {
            if (configuration == null) throw new ArgumentNullException("configuration");
            AppConfiguration normalized = configuration.ValidateAndNormalize(requireExistingDirectories: false, enforcePathBudget: false);
            try { Directory.CreateDirectory(LocalDataDirectory); AtomicFile.WriteOrReplace(ConfigurationPath, Serialization.ToJsonBytes(normalized)); return normalized; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SerializationException)
            { throw new ConfigurationException("Could not save configuration to " + ConfigurationPath + ". " + ex.Message, ex); }
        }
        public static string GetDefaultLocalDataDirectory()
        {
            // CommonApplicationData is machine-wide, so the location does not depend on which
            // account runs the process.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Caldaro");
        }
    }
    
    [DataContract]
    public sealed class InstallationIdentity
    {
        [DataMember(Name = "schema_version", Order = 1)] public int SchemaVersion { get; set; }
        [DataMember(Name = "installation_id", Order = 2)] public Guid InstallationId { get; set; }
        [DataMember(Name = "created_at_utc", Order = 3)] public DateTime CreatedAtUtc { get; set; }
    }
}
