/*
 * Creates or loads a single persisted identity record for an installation, kept as
 * installation.json inside the machine data directory. GetOrCreate first secures the directory,
 * then either loads and re-protects an existing file or writes a new identity with a fresh random
 * id, schema version 1 and the current UTC time. ReadExisting is the strict reader for both paths.
 * It bounds the file size, demands the exact set of top-level keys and rejects out-of-range field
 * values, and it turns I/O, access and serialization failures into ConfigurationException.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Caldaro.Core.Security;

namespace Caldaro.Core.Configuration
{
    /// <summary>Owns one ordinary MachineData identity per installation.</summary>
    public sealed class InstallationIdentityStore
    {
        /// <summary>
        /// Upper bound of 64 KiB on the stored file. ReadExisting rejects anything larger, and an
        /// empty file, before reading it.
        /// </summary>
        private const long MaximumIdentityBytes = 65536L;
        /// <summary>
        /// Serializes GetOrCreate calls made through this instance only. Other instances and
        /// processes are not covered, so creation also tolerates a file that appears in the
        /// meantime.
        /// </summary>
        private readonly object gate = new object();

        public InstallationIdentityStore(string machineDataDirectory)
        {
            if (string.IsNullOrWhiteSpace(machineDataDirectory)) { throw new ArgumentException("A machine data directory is required.", "machineDataDirectory"); }
            // Resolved to a full path once, so both properties stay fixed even if the process
            // working directory changes later.
            MachineDataDirectory = Path.GetFullPath(machineDataDirectory);
            IdentityPath = Path.Combine(MachineDataDirectory, "installation.json");
        }

        public string MachineDataDirectory { get; private set; }
        public string IdentityPath { get; private set; }

        public InstallationIdentity GetOrCreate()
        {
            lock (gate)
            {
                // Runs before the existence check, so the directory exists with its protection in
                // place before anything in it is read or written.
                MachineDataSecurity.EnsureProtectedDirectory(MachineDataDirectory);
                if (File.Exists(IdentityPath)) { return LoadAndProtect(); }
                var created = new InstallationIdentity { SchemaVersion = 1, InstallationId = Guid.NewGuid(), CreatedAtUtc = DateTime.UtcNow };
                try
                {
                    AtomicFile.WriteNew(IdentityPath, Serialization.ToJsonBytes(created), null);
                    MachineDataSecurity.ProtectMachineFile(IdentityPath);
                    return created;
                }
                catch (IOException) when (File.Exists(IdentityPath))
                {
                    return LoadAndProtect();
                }
            }
        }

        private InstallationIdentity LoadAndProtect()
        {
            var identity = ReadExisting();
            // Protection is reapplied on every load, so a file whose protection was altered gets
            // it back whenever the identity is fetched.
            MachineDataSecurity.ProtectMachineFile(IdentityPath);
            return identity;
        }

        internal InstallationIdentity ReadExisting()
        {
            // Only I/O, access and serialization exceptions are wrapped below. The
            // ConfigurationExceptions thrown by the checks pass through unchanged.
            try
            {
                long length = new FileInfo(IdentityPath).Length;
                // Example: a zero-length file or one of 70,000 bytes fails here without being
                // read.
                if (length < 1 || length > MaximumIdentityBytes) { throw new ConfigurationException("The machine installation identity has an invalid size."); }
                byte[] data = File.ReadAllBytes(IdentityPath);
                // Runs before deserialization, so a document with missing or extra top-level keys
                // is rejected rather than filled with defaults.
                Serialization.ValidateExactTopLevelObjectKeys<InstallationIdentity>(data);
                InstallationIdentity identity = Serialization.FromJsonBytes<InstallationIdentity>(data);
                // Rejects a CreatedAtUtc whose Kind is Local or Unspecified, a schema version
                // other than 1, and an empty Guid as the id.
                if (identity.SchemaVersion != 1 || identity.InstallationId == Guid.Empty || identity.CreatedAtUtc.Kind != DateTimeKind.Utc)
                {
                    throw new ConfigurationException("The machine installation identity is invalid.");
                }
                return identity;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SerializationException)
            { throw new ConfigurationException("The machine installation identity could not be loaded.", ex); }
        }
    }
}
