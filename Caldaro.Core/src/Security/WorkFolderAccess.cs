using System;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using Caldaro.Core.Configuration;
using Caldaro.Core.Files;
using Caldaro.Core.Runtime;

namespace Caldaro.Core.Security
{
    /// <summary>
    /// Checks, as the service, that it can list and read the input folder, write into it (the
    /// archive is created there and inputs are moved out of it) and write into the output folder.
    /// Shares are reached through NetworkWorkAccess with their saved network login.
    /// </summary>
    internal sealed class WorkFolderAccessChecker : IWorkFolderAccessChecker
    {
        public void Verify(AppConfiguration configuration, CancellationToken cancellationToken)
        {
            if (configuration == null) throw new ConfigurationException("Folder configuration is required.");
            Check(configuration.InputFolder, "input", "list", cancellationToken, () => Directory.GetFiles(configuration.InputFolder, "*", SearchOption.TopDirectoryOnly));
            Check(configuration.InputFolder, "archive", "write_probe", cancellationToken, () => Probe(configuration.InputFolder));
            Check(configuration.OutputFolder, "output", "write_probe", cancellationToken, () => Probe(configuration.OutputFolder));
        }

        private static void Check(string folder, string role, string stage, CancellationToken cancellationToken, Action action)
        {
            try
            {
                NetworkWorkAccess.Run(folder, () =>
                {
                    NetworkWorkAccess.ThrowIfCancellationRequested(cancellationToken);
                    if (!Directory.Exists(folder)) throw new DirectoryNotFoundException();
                    action();
                }, cancellationToken);
            }
            catch (NetworkAccessException) { throw; }
            catch (UnauthorizedAccessException exception) { throw Failure(folder, role, stage, "_access_denied", "access to the " + role + " folder is denied", exception); }
            catch (IOException exception) when (!(exception is WorkFolderAccessException)) { throw Failure(folder, role, stage, "_unavailable", "the " + role + " folder is unavailable", exception); }
        }

        /// <summary>Creates and removes a uniquely named empty file.</summary>
        private static void Probe(string folder)
        {
            using (new FileStream(Path.Combine(folder, ".caldaro-access-" + Guid.NewGuid().ToString("N") + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
        }

        private static WorkFolderAccessException Failure(string folder, string role, string stage, string suffix, string text, Exception inner)
        {
            return new WorkFolderAccessException(role + suffix, role, stage, ServiceFailureDiagnostics.AccessMode(folder),
                "The service cannot use its work folders: " + text + ".", inner);
        }
    }

    /// <summary>
    /// Run by the window before folders are applied or processing is enabled: on Windows it grants
    /// the service account (NT SERVICE\CaldaroService) modify rights, inherited by new files, on
    /// local input and output folders. Shares are reached with saved network logins instead, and
    /// off Windows folders have no Windows access lists, so both are left as they are.
    /// </summary>
    public sealed class WorkFolderPermissionProvisioner
    {
        public void Provision(AppConfiguration configuration, CancellationToken cancellationToken)
        {
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            var service = MachineDataSecurity.GetServiceSecurityIdentifier();
            foreach (string folder in new[] { configuration.InputFolder, configuration.OutputFolder })
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrEmpty(folder) || WorkPathPolicy.IsUnc(folder)) continue;
                var directory = new DirectoryInfo(folder);
                DirectorySecurity security = directory.GetAccessControl(AccessControlSections.Access);
                security.AddAccessRule(new FileSystemAccessRule(service, FileSystemRights.Modify | FileSystemRights.Synchronize,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                directory.SetAccessControl(security);
            }
        }
    }
}
