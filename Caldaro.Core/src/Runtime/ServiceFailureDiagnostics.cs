/*
 * Builds bounded diagnostic text and structured records from exceptions raised by the service host
 * and its control commands. Causes walks an exception tree breadth-first up to a fixed limit.
 * GetNativeErrorCode, CreateCauseMetadata and CreateCommandDiagnostic all read through it.
 * CreateCommandDiagnostic combines the request, an optional response and the cause into one
 * record. SafeCommand, SafeErrorCode and SafeMode restrict its command, error code and access mode
 * to fixed value lists. CreateMessage renders only type names, HRESULTs and method names and caps
 * the text length.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Text;
namespace Caldaro.Core.Runtime
{
    /// <summary>
    /// Marks a settings update whose outcome could not be confirmed. Saved says whether the write
    /// itself completed, which CreateCommandDiagnostic maps to the saved or unconfirmed settings
    /// state.
    /// </summary>
    internal sealed class ServiceSettingsWriteException : IOException
    {
        internal bool Saved { get; private set; }
        internal ServiceSettingsWriteException(Exception cause, bool saved) : base("The settings update could not be fully confirmed. Check current settings before retrying.", cause)
        {
            Saved = saved;
        }
    }
    public static class ServiceFailureDiagnostics
    {
        public static string CreateMessage(Exception failure)
        {
            return CreateMessage("The Caldaro service host stopped unexpectedly.", failure);
        }
        /// <summary>
        /// Returns the first Win32 code in breadth-first cause order, or null when none of the
        /// first 16 exceptions carries one.
        /// </summary>
        public static int? GetNativeErrorCode(Exception failure)
        {
            foreach (var item in Causes(failure))
            {
                var win32 = item as Win32Exception;
                if (win32 != null && win32.NativeErrorCode > 0) return win32.NativeErrorCode;
                // Recognizes HRESULTs with the 0x8007 prefix that wrap a Win32 code. For example,
                // 0x80070005 yields 5, while 0x80070000 is skipped because its low half is zero.
                if ((item.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) && (item.HResult & 0xFFFF) != 0)
                    return item.HResult & 0xFFFF;
            }
            return null;
        }
        private static IEnumerable<Exception> Causes(Exception failure)
        {
            // The walk is breadth-first, so an aggregate's direct inner exceptions are yielded
            // before anything nested deeper. A null failure yields nothing.
            var pending = new Queue<Exception>();
            if (failure != null) pending.Enqueue(failure);
            int count = 0;
            // At most 16 exceptions are yielded, which also ends cyclic or very deep chains.
            while (pending.Count > 0 && count++ < 16)
            {
                var current = pending.Dequeue();
                yield return current;
                var aggregate = current as AggregateException;
                if (aggregate != null)
                {
                    // Aggregate children are trimmed so the queue holds no more than 16 entries at
                    // once.
                    foreach (var inner in aggregate.InnerExceptions.Take(16 - pending.Count)) pending.Enqueue(inner);
                }
                else if (current.InnerException != null) pending.Enqueue(current.InnerException);
            }
        }
        internal static string CreateCauseMetadata(Exception failure)
        {
            if (failure == null) return "cause=none";
            string type = failure.GetType().Name;
            // Only the short type name is kept, without its namespace, and it is cut at 64
            // characters.
            if (type.Length > 64) type = type.Substring(0, 64);
            int? native = GetNativeErrorCode(failure);
            // Example output: type=IOException; hresult=0x80070020; windows=32. The windows part
            // is left out when no code is found.
            return "type=" + type + "; hresult=0x" + failure.HResult.ToString("X8", CultureInfo.InvariantCulture) + (native.HasValue ? "; windows=" + native.Value.ToString(CultureInfo.InvariantCulture) : "");
        }
        public static Caldaro.Core.Control.ServiceCommandDiagnostic CreateCommandDiagnostic(Caldaro.Core.Control.ServiceControlRequest request, Caldaro.Core.Control.ServiceControlResponse response, Exception cause, bool commandCompleted = false)
        {
            // Both lookups search the whole cause chain. The ConfigurationException and
            // NetworkAccessException tests below look only at the top-level cause.
            var workFolder = Causes(cause).OfType<Security.WorkFolderAccessException>().FirstOrDefault();
            var settingsWrite = Causes(cause).OfType<ServiceSettingsWriteException>().FirstOrDefault();
            bool success = response != null && response.Success;
            bool connectionTest = request.Command == "test_network_access";
            bool validationFailure = cause is Configuration.ConfigurationException || workFolder != null ||
                (cause is Security.NetworkAccessException && ((Security.NetworkAccessException)cause).Code != "network_profile_state_invalid");
            // The first match wins. A connection test gives not_applicable, and success or a
            // completed command gives saved. A ServiceSettingsWriteException gives saved or
            // unconfirmed from its flag. A validation failure or no cause gives unchanged, and any
            // other failure gives unconfirmed.
            string settingsState = connectionTest ? "not_applicable" : success || commandCompleted ? "saved"
                : settingsWrite != null && settingsWrite.Saved ? "saved"
                : settingsWrite != null ? "unconfirmed"
                : validationFailure || cause == null ? "unchanged" : "unconfirmed";
            // A failure is reported as uncertain rather than failed when the command completed, a
            // settings write was involved, or the settings state is unconfirmed.
            bool outcomeUncertain = !success && (commandCompleted || settingsWrite != null || (!connectionTest && settingsState == "unconfirmed"));
            string mode = workFolder == null ? "unknown" : workFolder.AccessMode;
            // Falls back to the configuration in the response's status when the request carried
            // none.
            var submittedConfiguration = request.Configuration ?? (response == null || response.Status == null ? null : response.Status.Configuration);
            // For save_network_access the submitted profile's mode is used. Otherwise a
            // work-folder exception's mode wins, and only when neither applies are both folders
            // classified; differing results give mixed.
            if (request.Command == "save_network_access") mode = SafeMode(request.NetworkAccess == null ? null : request.NetworkAccess.Mode);
            else if (mode == "unknown" && submittedConfiguration != null)
            {
                string input = AccessMode(submittedConfiguration.InputFolder, response == null ? null : response.Status);
                string output = AccessMode(submittedConfiguration.OutputFolder, response == null ? null : response.Status);
                mode = input == output ? input : "mixed";
            }
            return new Caldaro.Core.Control.ServiceCommandDiagnostic
            {
                RequestId = request.RequestId,
                TimestampUtc = DateTime.UtcNow,
                Command = SafeCommand(request.Command),
                ErrorCode = success ? "none" : SafeErrorCode(response == null ? null : response.ErrorCode),
                FolderRole = workFolder == null ? "folders" : workFolder.FolderRole,
                Stage = success ? "completed" : commandCompleted ? "status_refresh" : settingsWrite != null ? "save_settings" : workFolder != null ? workFolder.Stage
                    : cause is Configuration.ConfigurationException || request.Command == "save_network_access" ? "validation" : "unknown",
                AccessMode = SafeMode(mode),
                NativeErrorCode = GetNativeErrorCode(cause),
                Outcome = success ? "success" : outcomeUncertain ? "uncertain" : "failure",
                SettingsState = settingsState
            };
        }
        /// <summary>
        /// Any command outside the five known ones maps to unknown, so arbitrary request text is
        /// not copied into the record.
        /// </summary>
        internal static string SafeCommand(string command)
        {
            return command == "configure" || command == "test_network_access" || command == "save_network_access" || command == "enable" || command == "disable" ? command : "unknown";
        }
        /// <summary>
        /// Codes outside this fixed list become command_failed, including the null code used when
        /// there is no response.
        /// </summary>
        internal static string SafeErrorCode(string code)
        {
            return code == "none" || code == "invalid_request" || code == "command_failed" || code == "command_superseded" || code == "output_unavailable" || code == "command_unavailable" ||
                code == "input_access_denied" || code == "archive_unavailable" || code == "share_offline_cache" || code == "invalid_work_folders" || code == "output_access_denied" ||
                code == "folder_permissions_failed" || code == "network_operation_timeout" || code == "service_not_ready" || code == "input_unavailable" ||
                code == "retained_state_invalid" || code == "archive_access_denied" || code == "network_access_denied" ||
                code == "network_executor_busy" || code == "share_namespace_unverifiable" || code == "share_capability_unavailable" ||
                code == "share_protocol_unsupported" || code == "waiting_for_windows_sign_in" || code == "network_operation_cancelled" || code == "network_profile_required" ||
                        code == "network_operation_failed" || code == "network_authentication_failed" || code == "network_profile_state_invalid" || code == "network_profile_invalid" ? code : "command_failed";
        }
        /// <summary>
        /// Anything other than the four listed modes, including null, becomes unknown.
        /// </summary>
        internal static string SafeMode(string mode)
        {
            return mode == "local_service" || mode == "unattended" || mode == "windows_session" || mode == "mixed" ? mode : "unknown";
        }
        /// <summary>
        /// Non-UNC paths are always local_service. A UNC path takes the mode of the first reported
        /// profile whose roots contain it, then the live manager's answer, and is unknown when
        /// neither is available.
        /// </summary>
        internal static string AccessMode(string path, Control.ServiceStatusProjection status = null)
        {
            if (string.IsNullOrEmpty(path)) return "unknown";
            if (!path.StartsWith("\\\\", StringComparison.Ordinal)) return "local_service";
            if (status != null && status.NetworkAccessProfiles != null)
            {
                var profile = status.NetworkAccessProfiles.FirstOrDefault(p => p.Roots != null && p.Roots.Any(root => Security.NetworkProfileStore.Contains(root, path)));
                if (profile != null) return SafeMode(profile.Mode);
            }
            return Security.NetworkWorkAccess.Manager != null ? Security.NetworkWorkAccess.Manager.GetAccessMode(path) : "unknown";
        }
        internal static string CreateStartupMessage(ServiceStartupPhase phase, Exception failure)
        {
            // The code is fixed, so each startup failure reported here carries
            // retained_state_invalid whatever the exception is.
            return CreateMessage("Startup diagnostic: phase=" + phase.ToString() + "; code=retained_state_invalid.", failure);
        }
        private static string CreateMessage(string summary, Exception failure)
        {
            // A null failure yields just the summary line.
            if (failure == null) return summary;
            // Any failure while building the text falls back to the summary plus a fixed sentence
            // instead of throwing from the diagnostic path.
            try
            {
                // Exception messages are never appended. Each entry adds only the full type name,
                // the HRESULT and up to six method names from its stack trace.
                var builder = new StringBuilder(summary);
                var pending = new Queue<Exception>();
                pending.Enqueue(failure);
                int count = 0;
                // Renders at most six exceptions breadth-first, and aggregate children stop being
                // queued once six are waiting.
                while (pending.Count > 0 && count++ < 6)
                {
                    var current = pending.Dequeue();
                    builder.Append("\nFailure: ").Append(current.GetType().FullName).Append("; HRESULT: 0x").Append(current.HResult.ToString("X8", CultureInfo.InvariantCulture));
                    StackFrame[] frames = new StackTrace(current, false).GetFrames();
                    if (frames != null)
                    {
                        for (int index = 0; index < Math.Min(frames.Length, 6); index++)
                        {
                            var method = frames[index].GetMethod();
                            if (method != null) builder.Append("\n  at ").Append(method.DeclaringType?.FullName).Append('.').Append(method.Name);
                        }
                    }
                    var aggregate = current as AggregateException;
                    if (aggregate != null)
                    {
                        foreach (var inner in aggregate.InnerExceptions)
                        {
                            if (pending.Count >= 6) break;
                            pending.Enqueue(inner);
                        }
                    }
                    else if (current.InnerException != null) pending.Enqueue(current.InnerException);
                }
                // The text is cut at 6000 characters, which can end partway through a line.
                return builder.Length <= 6000 ? builder.ToString() : builder.ToString(0, 6000);
            }
            catch { return summary + " Safe diagnostic metadata was unavailable."; }
        }
    }
}
