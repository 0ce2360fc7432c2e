using System;
using System.IO;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Caldaro.Core.Security
{
    /// <summary>
    /// The control server's check of the connected caller, made before any request byte is read.
    /// Windows lets a pipe server impersonate its client only after reading from it, so the check
    /// reads the token of the client's process instead: it must belong to an administrator or to
    /// LocalSystem. Off Windows (Mono) the pipe is a Unix socket in the temp folder that only its
    /// owner and root can open, and Mono's impersonation would switch the whole process's user, so
    /// the peer's user name must be root or the service's own user.
    /// </summary>
    internal static class ServiceCallerIdentity
    {
        private const uint QueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 0x0008;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeWaitHandle OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(SafeWaitHandle process, uint access, out SafeAccessTokenHandle token);

        internal static void Require(NamedPipeServerStream pipe, MachineDataSecurity.Access access)
        {
            if (pipe == null) throw new ArgumentNullException("pipe");
            bool allowed;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                uint processId;
                SafeAccessTokenHandle token;
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out processId)) throw Unidentified();
                using (SafeWaitHandle process = OpenProcess(QueryLimitedInformation, false, processId))
                {
                    if (process.IsInvalid || !OpenProcessToken(process, TokenQuery, out token)) throw Unidentified();
                }
                using (token)
                using (var caller = new WindowsIdentity(token.DangerousGetHandle()))
                    allowed = caller.IsSystem || new WindowsPrincipal(caller).IsInRole(WindowsBuiltInRole.Administrator);
            }
            else
            {
                string caller = pipe.GetImpersonationUserName();
                allowed = caller == "root" || caller == Environment.UserName;
            }
            if (!allowed) throw new ServiceCallerIdentityException("The local control caller is not an administrator.");
        }

        private static ServiceCallerIdentityException Unidentified()
        {
            return new ServiceCallerIdentityException("The local control caller could not be identified (Windows error "
                + Marshal.GetLastWin32Error().ToString(System.Globalization.CultureInfo.InvariantCulture) + ").");
        }
    }

    /// <summary>
    /// The control client's check that the pipe it reached belongs to the service. On Windows the
    /// pipe must be owned by LocalSystem, the Administrators group or the service account, which
    /// no unprivileged process can give a pipe. Mono cannot read a pipe's owner, so off Windows the
    /// check relies on the socket's owner-only permissions and passes.
    /// </summary>
    internal static class ServicePipeIdentity
    {
        internal static void VerifyServer(NamedPipeClientStream pipe)
        {
            if (pipe == null) throw new ArgumentNullException("pipe");
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner == null || !(owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                || owner == MachineDataSecurity.GetServiceSecurityIdentifier()))
                throw new IOException("The local control pipe does not belong to the Caldaro service.");
        }
    }
}
