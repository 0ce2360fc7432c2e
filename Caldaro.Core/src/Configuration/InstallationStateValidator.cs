/*
 * Checks an existing machine data directory and returns the configuration found there, or null
 * when the directory does not exist. It first refuses any reparse-point entry in the tree, then
 * has each store read and validate its own retained state. Finally it checks that the job queue
 * and activation belong to the recorded installation identity. An absent identity file while other
 * state remains is an error, because a new identity could not match that state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Caldaro.Core.Discovery;
using Caldaro.Core.Jobs;
using Caldaro.Core.Security;

namespace Caldaro.Core.Configuration
{
    /// <summary>Validates retained installation state in a machine data directory.</summary>
    public sealed class InstallationStateValidator
    {
        /// <summary>
        /// secretProtector may be null. It is passed to the network access and activation readers,
        /// and in that case the credential store is built with its single-argument constructor.
        /// </summary>
        public AppConfiguration Validate(string directory, CancellationToken cancellationToken, ISecretProtector secretProtector = null)
        {
            FileAttributes attributes;
            // A missing directory or path returns null, meaning there is no retained state. Other
            // failures of GetAttributes propagate.
            try { attributes = File.GetAttributes(directory); }
            catch (DirectoryNotFoundException) { return null; }
            catch (FileNotFoundException) { return null; }
            if ((attributes & FileAttributes.Directory) == 0) { throw new ConfigurationException("The machine-state location is not a directory."); }
            // Runs before any store reads, so later readers never follow a redirected directory or
            // file inside the tree.
            RejectRedirectedTree(new DirectoryInfo(directory), cancellationToken);
            new EndpointCache(directory, ClientEndpointProfile.CreateValidator()).Read();
            using (var access = new NetworkAccessManager(directory, secretProtector, true)) { access.ValidateState(); }
            JobStore queue = new JobStore(directory);
            System.Collections.Generic.IReadOnlyList<JobRecord> records = queue.ValidateExistingState(cancellationToken);
            AppConfiguration configuration;
            new ConfigurationStore(directory).TryLoad(out configuration);
            // When no configuration was loaded, configuration stays null and null endpoints are
            // passed to the retained-endpoint check.
            ClientEndpointProfile.ValidateRetainedEndpoints(configuration == null ? null : configuration.Endpoints, ClientEndpointProfile.IsStaging);
            InstallationIdentityStore identityStore = new InstallationIdentityStore(directory);
            CredentialStore credentials = secretProtector == null ? new CredentialStore(directory) : new CredentialStore(directory, secretProtector);
            ActivationEnvelope activation = new ActivationStore(directory, secretProtector).Read();
            if (File.Exists(identityStore.IdentityPath))
            {
                InstallationIdentity identity = identityStore.ReadExisting();
                // Every queued record, and the activation if present, must carry the same
                // installation id as the identity file. An empty queue with no activation passes
                // trivially.
                if (records.Any(record => record.InstallationId != identity.InstallationId) || (activation != null && activation.InstallationId != identity.InstallationId))
                { throw new ConfigurationException("The retained queue does not belong to this installation identity."); }
            }
            else if (configuration != null || activation != null || credentials.HasCredential || File.Exists(Path.Combine(directory, NetworkProfileStore.FileName)) || records.Count != 0 || queue.HasRetainedRecoveryData)
            {
                // Reached when there is no identity file but other retained state exists:
                // configuration, activation, a stored credential, the network profile file, queued
                // records or recovery data. A directory holding none of these passes without an
                // identity.
                throw new ConfigurationException("The retained installation identity is missing; Caldaro cannot replace it.");
            }
            if (credentials.HasCredential) { Guid keyId; credentials.TryGetKeyId(out keyId); }
            return configuration;
        }

        /// <summary>
        /// Walks the tree recursively. root is true only for the top call, so the optional display
        /// directory, along with its whole subtree, is skipped only when it sits directly in the
        /// machine data directory. An entry with that name one level deeper is still walked.
        /// </summary>
        private static void RejectRedirectedTree(DirectoryInfo directory, CancellationToken cancellationToken, bool root = true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The directory itself is checked as well, which covers the top-level directory passed
            // in from Validate.
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) { throw new ConfigurationException("The retained machine state contains a redirected directory."); }
            foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos())
            {
                // Cancellation is also checked per entry, so a large listing can be abandoned
                // partway through.
                cancellationToken.ThrowIfCancellationRequested();
                if (root && string.Equals(entry.Name, MachineDataSecurity.OptionalDisplayDirectoryName, StringComparison.OrdinalIgnoreCase)) { continue; }
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) { throw new ConfigurationException("The retained machine state contains a redirected entry."); }
                DirectoryInfo child = entry as DirectoryInfo;
                // Only directory entries recurse. Files are checked just for the reparse-point
                // attribute above.
                if (child != null) { RejectRedirectedTree(child, cancellationToken, false); }
            }
        }
    }
}
