/*
 * Applies a fixed Windows access control list to machine data directories and files:
 * administrators and the local system get full control, and the service's virtual account gets a
 * narrower set of rights. A single directory, a single file or a whole tree can be protected, and
 * each entry is checked for reparse points before its list is replaced. The service account's
 * security identifier comes from an account lookup, unless a test has set one. On platforms other
 * than Windows, directories are still created and file existence is still checked, but no access
 * control is applied.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Caldaro.Core.Security
{
    /// <summary>
    /// Applies protected access control, limited to administrators, the local system
    /// and the service account, to machine data directories and files.
    /// </summary>
    public static class MachineDataSecurity
    {
        /// <summary>
        /// Forms the "NT SERVICE\CaldaroService" account whose security identifier receives the
        /// service rights.
        /// </summary>
        public const string ServiceName = "CaldaroService";
        /// <summary>
        /// An entry with this name directly under the provisioned root is skipped, whether it is a
        /// file or a directory, so its access control and its subtree are never changed.
        /// </summary>
        public const string OptionalDisplayDirectoryName = "display-cache";

        /// <summary>Who owns the machine state, and so who may command the service through its pipe.</summary>
        internal enum Access
        {
            /// <summary>An administrator, as the control pipe's access rules allow.</summary>
            Operator
        }

        /// <summary>
        /// When set, GetServiceSecurityIdentifier returns this value and skips the account lookup.
        /// </summary>
        private static SecurityIdentifier serviceSidForTesting;

        public static void EnsureProtectedDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A directory path is required.", nameof(path));
            }

            // The path is made absolute, so a relative path resolves against the current
            // directory; CreateDirectory does nothing if the directory already exists.
            var directoryPath = Path.GetFullPath(path);
            Directory.CreateDirectory(directoryPath);
            if (!IsWindows)
            {
                return;
            }

            // The whole access list is replaced, so repeated calls leave the same result.
            ProtectWindowsDirectory(directoryPath);
        }

        public static void ProvisionProtectedTree(
            string path,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A directory path is required.", nameof(path));
            }

            // This creates and protects the root; the loop below then pops the root first and sets
            // its access control again.
            EnsureProtectedDirectory(path);
            if (!IsWindows)
            {
                return;
            }

            // The identifier is resolved once and reused for every entry in the walk, instead of
            // looking it up per file.
            var serviceSid = GetServiceSecurityIdentifier();
            // A stack gives a depth-first walk with no recursion, so a deep tree cannot overflow
            // the call stack.
            var pending = new System.Collections.Generic.Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(Path.GetFullPath(path)));
            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var directory = pending.Pop();
                // A reparse point stops the walk with an exception; entries handled before it keep
                // their new access control.
                RejectReparsePoint(directory);
                directory.SetAccessControl(CreateDirectorySecurity(serviceSid));

                foreach (var file in directory.GetFiles())
                {
                    // The skip applies only at the root: for root "C:\Data",
                    // "C:\Data\display-cache" is skipped, but "C:\Data\sub\display-cache" is
                    // protected.
                    if (string.Equals(
                        directory.FullName,
                        Path.GetFullPath(path),
                        StringComparison.OrdinalIgnoreCase)
                        && string.Equals(
                            file.Name,
                            OptionalDisplayDirectoryName,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // Files are checked on their own too, because a file can be a symbolic link
                    // even inside a plain directory.
                    RejectReparsePoint(file);
                    file.SetAccessControl(CreateFileSecurity(serviceSid));
                }

                foreach (var child in directory.GetDirectories())
                {
                    if (string.Equals(
                        directory.FullName,
                        Path.GetFullPath(path),
                        StringComparison.OrdinalIgnoreCase)
                        && string.Equals(
                            child.Name,
                            OptionalDisplayDirectoryName,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Child directories are not checked here; each one is checked for a reparse
                    // point when it is popped.
                    pending.Push(child);
                }
            }
        }

        public static void ProtectMachineFile(string path)
        {
            // A missing file throws even on non-Windows platforms; an empty path is passed as the
            // exception's file name.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("The machine file does not exist.", path);
            }

            if (!IsWindows)
            {
                return;
            }

            ProtectWindowsFile(path);
        }

        /// <summary>
        /// Without inlining, the Windows access control calls stay in their own method, which runs
        /// only after the IsWindows check in the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProtectWindowsDirectory(string path)
        {
            var directory = new DirectoryInfo(path);
            RejectReparsePoint(directory);
            directory.SetAccessControl(
                CreateDirectorySecurity(GetServiceSecurityIdentifier()));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProtectWindowsFile(string path)
        {
            var file = new FileInfo(path);
            RejectReparsePoint(file);
            file.SetAccessControl(CreateFileSecurity(GetServiceSecurityIdentifier()));
        }

        internal static SecurityIdentifier GetServiceSecurityIdentifier()
        {
            // The test override takes priority over the lookup.
            if (serviceSidForTesting is not null)
            {
                return serviceSidForTesting;
            }
            try
            {
                // NT SERVICE\CaldaroService is the service's virtual account. The lookup fails
                // when no such service is installed, and that failure is rethrown as
                // InvalidOperationException.
                return (SecurityIdentifier)new NTAccount(
                    "NT SERVICE",
                    ServiceName).Translate(typeof(SecurityIdentifier));
            }
            catch (IdentityNotMappedException exception)
            {
                // Callers see an InvalidOperationException rather than the identity mapping
                // exception, which is kept as the inner exception.
                throw new InvalidOperationException(
                    "The Caldaro service SID is not available.",
                    exception);
            }
        }

        /// <summary>
        /// A null identifier is rejected, so once set, the override cannot be cleared through this
        /// method.
        /// </summary>
        internal static void SetServiceSecurityIdentifierForTesting(
            SecurityIdentifier serviceSid)
        {
            serviceSidForTesting = serviceSid
                ?? throw new ArgumentNullException(nameof(serviceSid));
        }

        /// <summary>
        /// Builds a new list with three Allow rules and no inherited entries; the service gets the
        /// listed rights, which leave out TakeOwnership and so are narrower than FullControl.
        /// </summary>
        internal static DirectorySecurity CreateDirectorySecurity(
            SecurityIdentifier serviceSid)
        {
            if (serviceSid is null)
            {
                throw new ArgumentNullException(nameof(serviceSid));
            }

            var security = new DirectorySecurity();
            // Marks the list as protected and drops entries inherited from the parent, so only the
            // rules added here apply.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            AddDirectoryRule(security, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl);
            AddDirectoryRule(security, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl);
            AddDirectoryRule(
                security,
                serviceSid,
                FileSystemRights.ReadData
                    | FileSystemRights.WriteData
                    | FileSystemRights.AppendData
                    | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.ExecuteFile
                    | FileSystemRights.ReadAttributes
                    | FileSystemRights.WriteAttributes
                    | FileSystemRights.Delete
                    | FileSystemRights.ReadPermissions
                    | FileSystemRights.ChangePermissions
                    | FileSystemRights.Synchronize);
            return security;
        }

        internal static FileSecurity CreateFileSecurity(
            SecurityIdentifier serviceSid)
        {
            if (serviceSid is null)
            {
                throw new ArgumentNullException(nameof(serviceSid));
            }

            // Builds the same three rules as the directory version, but without inheritance flags.
            var security = new FileSecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            AddFileRule(security, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl);
            AddFileRule(security, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl);
            AddFileRule(
                security,
                serviceSid,
                FileSystemRights.ReadData
                    | FileSystemRights.WriteData
                    | FileSystemRights.AppendData
                    | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.ExecuteFile
                    | FileSystemRights.ReadAttributes
                    | FileSystemRights.WriteAttributes
                    | FileSystemRights.Delete
                    | FileSystemRights.ReadPermissions
                    | FileSystemRights.ChangePermissions
                    | FileSystemRights.Synchronize);
            return security;
        }

        /// <summary>
        /// Win32NT covers all current Windows versions.
        /// </summary>
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static void AddDirectoryRule(
            DirectorySecurity security,
            IdentityReference identity,
            FileSystemRights rights)
        {
            // The container and object inheritance flags pass each rule to subdirectories and
            // files created later under the directory.
            security.AddAccessRule(new FileSystemAccessRule(
                identity,
                rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        private static void AddFileRule(
            FileSecurity security,
            IdentityReference identity,
            FileSystemRights rights)
        {
            // Files have no children, so the rule has no inheritance flags.
            security.AddAccessRule(new FileSystemAccessRule(
                identity,
                rights,
                AccessControlType.Allow));
        }

        private static void RejectReparsePoint(FileSystemInfo entry)
        {
            // Symbolic links, junctions and mount points all set this attribute, so access control
            // is never applied through a link.
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException(
                    "Machine state must not contain filesystem reparse points.");
            }
        }
    }
}
