using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Caldaro.Core.Security;
using Microsoft.Win32.SafeHandles;

namespace Caldaro.Core.Files
{
    /// <summary>
    /// Path rules for the work folders. The Windows rules apply to drive-letter and UNC paths; the
    /// callers run them only on Windows, so local folders work elsewhere too.
    /// </summary>
    internal static class WorkPathPolicy
    {
        /// <summary>MAX_PATH less its terminating NUL.</summary>
        internal const int MaximumPathLength = 259;
        /// <summary>Longest JOB name, see LdsJobName.IsPortableStem.</summary>
        internal const int MaximumJobNameLength = 60;
        /// <summary>
        /// A delivery file is "JOB.format" (format up to 16 characters) and is first written as
        /// "JOB.format.(job id, 32 hex).tmp".
        /// </summary>
        internal const int DeliverySuffixLength = 1 + 16 + 1 + 32 + 4;
        /// <summary>
        /// An archived input goes to "archive\failed\" under the input folder and, after a name
        /// conflict, gains ".(job id, 32 hex)-(attempt, up to 7 digits)".
        /// </summary>
        internal const int ArchiveSuffixLength = 15 + 1 + 32 + 1 + 7;
        /// <summary>Room kept in an input folder's budget for the names of the files dropped in it.</summary>
        internal const int InputNameAllowance = 64;
        private const string ForbiddenCharacters = "<>:\"/|?*";

        internal static bool IsUnc(string path)
        {
            return path != null && path.StartsWith(@"\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// A direct drive-letter or UNC folder whose components are all plain names; an output
        /// folder must also be printable ASCII without the DCS delimiters ';' and '='.
        /// </summary>
        internal static void ValidateWindowsFolderPath(string path, bool output)
        {
            if (string.IsNullOrWhiteSpace(path)) throw Invalid();
            string rest;
            if (IsUnc(path))
            {
                // Device paths (\\?\, \\.\) bypass normal path handling and are not direct folders.
                if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal)) throw Invalid();
                rest = path.Substring(2);
                if (rest.TrimEnd('\\').Split('\\').Length < 2) throw Invalid();
            }
            else if (path.Length >= 3 && ((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z')) && path[1] == ':' && path[2] == '\\')
            {
                rest = path.Substring(3);
            }
            else throw Invalid();
            string[] components = rest.EndsWith(@"\", StringComparison.Ordinal) ? rest.Substring(0, rest.Length - 1).Split('\\') : rest.Split('\\');
            if (rest.Length != 0 && components.Any(component => !IsPlainName(component))) throw Invalid();
            if (output && path.Any(c => c < 0x20 || c > 0x7E || c == ';' || c == '=')) throw Invalid();
        }

        /// <summary>
        /// Keeps room under MAX_PATH for the delivery files of an output folder, or for the inputs
        /// and their archived copies of an input folder.
        /// </summary>
        internal static void ValidateFolderBudget(string path, bool output)
        {
            if (string.IsNullOrEmpty(path)) throw Invalid();
            int folder = path.TrimEnd('\\').Length + 1;
            int needed = output ? MaximumJobNameLength + DeliverySuffixLength : InputNameAllowance + ArchiveSuffixLength;
            if (folder + needed > MaximumPathLength) throw Invalid();
        }

        /// <summary>An input file: an absolute path to a plain file name whose archived copy still fits.</summary>
        internal static void ValidateSourcePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw Invalid();
            string name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name) || name.Any(char.IsControl)) throw Invalid();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT
                && (!IsPlainName(name) || path.Length + ArchiveSuffixLength > MaximumPathLength)) throw Invalid();
        }

        /// <summary>
        /// Not empty, not "." or "..", no forbidden or control characters, no trailing dot or
        /// space, and not a reserved device name such as CON or COM1 (with or without extension).
        /// </summary>
        private static bool IsPlainName(string name)
        {
            if (name.Length == 0 || name == "." || name == ".." || name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal)
                || name.Any(c => c < 0x20 || ForbiddenCharacters.IndexOf(c) >= 0)) return false;
            int dot = name.IndexOf('.');
            string device = (dot < 0 ? name : name.Substring(0, dot)).TrimEnd(' ').ToUpperInvariant();
            return !(device == "CON" || device == "PRN" || device == "AUX" || device == "NUL"
                || (device.Length == 4 && (device.StartsWith("COM", StringComparison.Ordinal) || device.StartsWith("LPT", StringComparison.Ordinal)) && device[3] >= '1' && device[3] <= '9'));
        }

        private static InvalidDataException Invalid()
        {
            return new InvalidDataException("The work path cannot be used for LDS delivery.");
        }
    }

    internal static class WorkFile
    {
        /// <summary>
        /// True for an existing file, false when nothing is there or the path names a folder.
        /// Unlike File.Exists, a denied or failed lookup throws instead of reading as "missing".
        /// </summary>
        internal static bool Exists(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.Directory) == 0; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
    }

    /// <summary>Windows checks on an opened input file; callers reach them only on Windows.</summary>
    internal static class WindowsWorkDirectory
    {
        private const int FileRemoteProtocolInfo = 13;
        private const int SmbProtocol = 0x00020000;
        private const int OfflineFlag = 0x00000002;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetFinalPathNameByHandleW")]
        private static extern int GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, int length, int flags);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int informationClass, byte[] information, int size);

        /// <summary>The open handle must name the file that was asked for, not a link to another place.</summary>
        internal static void ValidateFileHandle(string path, SafeFileHandle handle)
        {
            var final = new StringBuilder(1024);
            int length = GetFinalPathNameByHandle(handle, final, final.Capacity, 0);
            if (length <= 0 || length >= final.Capacity) throw new IOException("The input file could not be identified.", new Win32Exception(Marshal.GetLastWin32Error()));
            string resolved = final.ToString();
            resolved = resolved.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + resolved.Substring(8)
                : resolved.StartsWith(@"\\?\", StringComparison.Ordinal) ? resolved.Substring(4) : resolved;
            if (!string.Equals(resolved, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                throw new IOException("The input file is redirected to another location.");
        }

        /// <summary>
        /// A file on a share must come from an SMB server that is online, not from the Offline
        /// Files cache. FILE_REMOTE_PROTOCOL_INFO holds the protocol at byte 4 and the flags at 16.
        /// </summary>
        internal static void RequireOnlineSmb(SafeFileHandle handle)
        {
            var information = new byte[116];
            if (!GetFileInformationByHandleEx(handle, FileRemoteProtocolInfo, information, information.Length))
                throw Share("share_capability_unavailable", "The share does not report its protocol.", new Win32Exception(Marshal.GetLastWin32Error()));
            if (BitConverter.ToInt32(information, 4) != SmbProtocol)
                throw Share("share_protocol_unsupported", "The input share is not an SMB share.", null);
            if ((BitConverter.ToInt32(information, 16) & OfflineFlag) != 0)
                throw Share("share_offline_cache", "The input file comes from the offline files cache, not from the share.", null);
        }

        private static WorkFolderAccessException Share(string code, string message, Exception inner)
        {
            return new WorkFolderAccessException(code, "input", "file_handle", "unknown", message, inner);
        }
    }
}
