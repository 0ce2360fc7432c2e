using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Caldaro.Core.Security;

namespace Caldaro.Core.Configuration
{
    /// <summary>
    /// The service's setup gate. Setup records each attempt in attempt.txt (SetupAttempt) in the
    /// setup directory; processing starts only for an attempt that this service has approved.
    /// Finish setup verifies the attempt and, once every startup check has passed, approves it by
    /// writing the attempt into setup-approved.txt in the machine data directory.
    /// </summary>
    internal sealed class InstallationGate
    {
        private readonly string machineDataDirectory;
        private readonly Version serviceExecutableVersion;
        private readonly string setupDirectory;

        internal InstallationGate(string machineDataDirectory, Version serviceExecutableVersion, string setupDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(machineDataDirectory)) throw new ArgumentException("A machine data directory is required.", "machineDataDirectory");
            this.machineDataDirectory = Path.GetFullPath(machineDataDirectory);
            this.serviceExecutableVersion = serviceExecutableVersion;
            this.setupDirectory = setupDirectory ?? SetupAttempt.DefaultDirectory;
        }

        private string ApprovalPath { get { return Path.Combine(machineDataDirectory, SetupAttempt.ApprovalFileName); } }

        /// <summary>The current attempt, or null when Setup has recorded none.</summary>
        internal SetupAttempt ReadAttempt()
        {
            try { return SetupAttempt.Read(Path.Combine(setupDirectory, "attempt.txt")); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            catch (InvalidDataException) { throw RepairRequired(); }
        }

        internal bool IsApproved(SetupAttempt attempt)
        {
            if (attempt == null || !File.Exists(ApprovalPath)) return false;
            if ((File.GetAttributes(ApprovalPath) & FileAttributes.ReparsePoint) != 0) return false;
            using (var stream = new FileStream(ApprovalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > 256) return false;
                using (var reader = new StreamReader(stream, Encoding.UTF8, false)) return reader.ReadToEnd() == attempt.Encode();
            }
        }

        internal void Approve(SetupAttempt attempt)
        {
            if (attempt == null) throw new ArgumentNullException("attempt");
            MachineDataSecurity.EnsureProtectedDirectory(machineDataDirectory);
            SetupAttempt.WriteAtomic(ApprovalPath, attempt.Encode());
            MachineDataSecurity.ProtectMachineFile(ApprovalPath);
        }

        /// <summary>
        /// The attempt must be for this service build, and Setup must have finished with it: on
        /// Windows no installer may be running and no restart may still be owed to the program or
        /// data folders. The service evidence Setup left for this attempt must show the old
        /// service processes gone and the service start type restored.
        /// </summary>
        internal void Verify(SetupAttempt attempt)
        {
            if (attempt == null) throw RepairRequired();
            if (attempt.Version != serviceExecutableVersion)
                throw new InstallationGateException("setup_package_mismatch", "The installed Caldaro service does not match the Setup package. Run the intended Setup again; saved work is retained.");
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Mutex installer;
                if (Mutex.TryOpenExisting(@"Global\_MSIExecute", out installer)) { installer.Dispose(); throw InstallerBusy(); }
                string program = AppDomain.CurrentDomain.BaseDirectory;
                if (WindowsSetupRestartState.ReadPendingOperations().Any(operation => operation.AffectsDirectory(program) || operation.AffectsDirectory(machineDataDirectory)))
                    throw new InstallationGateException("setup_pending", "Windows must restart to finish installing Caldaro. Restart Windows, then select Finish setup.");
            }
            string servicePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Caldaro.Service.exe");
            try
            {
                if (File.Exists(Path.Combine(setupDirectory, SetupProcessEvidence.FileName))
                    && !SetupProcessEvidence.Read(setupDirectory, attempt, servicePath).ExitVerified) throw InstallerBusy();
                if (File.Exists(Path.Combine(setupDirectory, SetupServiceStartEvidence.FileName))
                    && SetupServiceStartEvidence.Read(setupDirectory, attempt, servicePath).RestorePending) throw InstallerBusy();
            }
            catch (InvalidDataException) { throw RepairRequired(); }
        }

        private static InstallationGateException InstallerBusy()
        {
            return new InstallationGateException("installer_busy", "Windows is completing an installation. Caldaro will retry automatically when it finishes.");
        }

        private static InstallationGateException RepairRequired()
        {
            return new InstallationGateException("setup_repair_required", "Caldaro's installation record is missing or invalid. Run Setup again to repair it; saved work is retained.");
        }
    }

    /// <summary>
    /// The setup gate refused to let processing start; Code is one of setup_pending,
    /// installer_busy, setup_repair_required or setup_package_mismatch, and Message is shown as the
    /// startup status.
    /// </summary>
    internal sealed class InstallationGateException : Exception
    {
        internal InstallationGateException(string code, string message) : base(message) { Code = code; }
        internal string Code { get; private set; }
    }

    /// <summary>Windows state that a restart will still change: pending file renames and volume mounts.</summary>
    internal static class WindowsSetupRestartState
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetVolumePathNamesForVolumeNameW")]
        private static extern bool GetVolumePathNamesForVolumeName(string volumeName, char[] pathNames, int length, out int returnLength);

        /// <summary>The mount points (such as C:) of a \\?\Volume{GUID} prefix, without trailing separators.</summary>
        internal static string[] GetVolumePaths(string volumeGuidPath)
        {
            var buffer = new char[4096];
            int length;
            if (!GetVolumePathNamesForVolumeName(volumeGuidPath.TrimEnd('\\') + "\\", buffer, buffer.Length, out length)) return new string[0];
            return new string(buffer, 0, Math.Max(0, length)).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => path.TrimEnd('\\')).ToArray();
        }

        /// <summary>The file operations Windows will carry out at the next restart.</summary>
        internal static PendingSetupOperation[] ReadPendingOperations()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            {
                if (key == null) return new PendingSetupOperation[0];
                return new[] { "PendingFileRenameOperations", "PendingFileRenameOperations2" }
                    .SelectMany(name => PendingSetupOperation.Parse(key.GetValue(name) as string[])).ToArray();
            }
        }
    }
}
