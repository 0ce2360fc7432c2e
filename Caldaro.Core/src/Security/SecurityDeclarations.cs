using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Caldaro.Core.Configuration;

namespace Caldaro.Core.Security
{
    /// <summary>Encrypts and decrypts small secrets; the entropy ties each blob to its purpose.</summary>
    public interface ISecretProtector
    {
        byte[] Protect(byte[] plaintext, byte[] entropy);
        byte[] Unprotect(byte[] ciphertext, byte[] entropy);
    }

    /// <summary>A signed-in Windows session that the session helper registered with the service.</summary>
    [DataContract]
    public sealed class NetworkSessionProjection
    {
        [DataMember(Name = "user_sid", Order = 1)] public string UserSid { get; set; }
        [DataMember(Name = "user_name", Order = 2)] public string UserName { get; set; }
        [DataMember(Name = "session_id", Order = 3)] public int SessionId { get; set; }
    }

    /// <summary>
    /// Checks that the service can use the configured work folders. It may block on network shares,
    /// so callers run it on a pool thread.
    /// </summary>
    internal interface IWorkFolderAccessChecker
    {
        void Verify(AppConfiguration configuration, CancellationToken cancellationToken);
    }

    /// <summary>
    /// A saved network login could not be used. Code is the machine-readable reason and Message the
    /// text shown for it. It is an IOException, so the folder retry paths catch it.
    /// </summary>
    public sealed class NetworkAccessException : IOException
    {
        public NetworkAccessException(string code) : this(code, null) { }
        public NetworkAccessException(string code, Exception inner) : base(Describe(code), inner) { Code = code; }
        public string Code { get; private set; }

        private static string Describe(string code)
        {
            switch (code)
            {
                case "network_profile_invalid": return "The network login settings are invalid. Check the shared folder roots and account, then save them again.";
                case "network_profile_required": return "A network login is required for this shared folder. Save a network login for it first.";
                case "network_profile_state_invalid": return "Saved network logins could not be read. Save the network logins again.";
                case "waiting_for_windows_sign_in": return "Waiting for the chosen Windows user to sign in on this computer.";
                case "network_executor_busy": return "Network folder access is busy. Try again in a moment.";
                case "network_operation_timeout": return "The network folder did not answer in time.";
                case "network_operation_cancelled": return "The network folder operation was cancelled.";
                case "network_authentication_failed": return "The network account could not sign in to the shared folder. Check the account name and password.";
                case "network_access_denied": return "The network account was denied access to the shared folder.";
                default: return "The network folder could not be used.";
            }
        }
    }

    /// <summary>
    /// A work folder (input, output or archive) could not be used. FolderRole, Stage and
    /// AccessMode describe where the check failed, for diagnostics.
    /// </summary>
    public sealed class WorkFolderAccessException : IOException
    {
        public WorkFolderAccessException(string code, string folderRole, string stage, string accessMode, string message, Exception inner = null)
            : base(message, inner)
        {
            Code = code; FolderRole = folderRole; Stage = stage; AccessMode = accessMode;
        }
        public string Code { get; private set; }
        public string FolderRole { get; private set; }
        public string Stage { get; private set; }
        public string AccessMode { get; private set; }
    }

    /// <summary>The caller of the control pipe lacks the access the command needs.</summary>
    internal sealed class ServiceCallerIdentityException : Exception
    {
        internal ServiceCallerIdentityException(string message) : base(message) { }
    }
}
