using System;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Caldaro.Core.Control;

namespace Caldaro
{
    /// <summary>
    /// What the window tells the user about a command that failed or could not be confirmed, and
    /// the support text for it. The support text holds only the diagnostic's tokens and versions;
    /// folder paths are added only when asked for.
    /// </summary>
    internal sealed class CommandDiagnosticPresentation
    {
        /// <summary>
        /// Instances come only from Create.
        /// </summary>
        private CommandDiagnosticPresentation() { }

        internal string Title { get; private set; }
        internal string Message { get; private set; }
        internal bool IsError { get; private set; }
        internal ServiceCommandDiagnostic Diagnostic { get; private set; }
        private string serviceVersion, coreVersion, inputFolder, outputFolder;

        internal static CommandDiagnosticPresentation Create(string title, string message, bool error, ServiceCommandDiagnostic diagnostic,
            string serviceVersion, string coreVersion, string inputFolder, string outputFolder)
        {
            return new CommandDiagnosticPresentation
            {
                Title = title, Message = message, IsError = error, Diagnostic = diagnostic, serviceVersion = serviceVersion,
                coreVersion = coreVersion, inputFolder = inputFolder, outputFolder = outputFolder
            };
        }

        /// <summary>
        /// One sentence for what went wrong, from the error code, and one for what became of the
        /// settings. An uncertain outcome says first that the change may have been applied.
        /// </summary>
        internal static string FailureExplanation(ServiceCommandDiagnostic diagnostic)
        {
            // Null means no diagnostic came back at all.
            if (diagnostic == null) return "The service did not confirm the command. Refresh status before trying again.";
            var text = new StringBuilder();
            if (diagnostic.Outcome == "uncertain") text.Append("The service may have applied this change, but it was not confirmed. ");
            // A failed command at the validation stage gets its own sentence, and every other code
            // goes through CodeExplanation. For example, outcome "uncertain", code
            // "output_unavailable" and settings "unchanged" give three sentences: may have
            // applied, cannot reach the output folder, saved settings unchanged.
            text.Append(diagnostic.ErrorCode == "command_failed" && diagnostic.Stage == "validation"
                ? "The service refused these settings as invalid." : CodeExplanation(diagnostic.ErrorCode));
            // Any other settings state, including null, adds nothing.
            switch (diagnostic.SettingsState)
            {
                case "saved": text.Append(" The settings were saved."); break;
                case "unchanged": text.Append(" The saved settings are unchanged."); break;
                case "unconfirmed": text.Append(" Refresh status to see whether the settings were saved before trying again."); break;
            }
            return text.ToString();
        }

        private static string CodeExplanation(string code)
        {
            switch (code)
            {
                case "input_unavailable": return "The service cannot reach the input folder.";
                case "input_access_denied": return "The service was denied access to the input folder.";
                case "output_unavailable": return "The service cannot reach the output folder.";
                case "output_access_denied": return "The service was denied access to the output folder.";
                case "archive_unavailable": return "The service cannot create the archive in the input folder.";
                case "archive_access_denied": return "The service was denied the right to archive inputs in the input folder.";
                case "invalid_work_folders": return "These folders cannot be used for LDS delivery.";
                case "share_offline_cache": case "share_namespace_unverifiable": case "share_capability_unavailable": case "share_protocol_unsupported":
                    return "The network share cannot be used directly by the service.";
                case "folder_permissions_failed": return "Caldaro could not give the service access to the folders. Reopen Caldaro as administrator.";
                case "network_profile_required": return "A network login must be saved for this shared folder.";
                case "network_profile_invalid": case "network_profile_state_invalid": return "The network login settings are invalid. Save the network login again.";
                case "waiting_for_windows_sign_in": return "The chosen Windows user must be signed in on this computer.";
                case "network_authentication_failed": return "The network account could not sign in. Check its name and password.";
                case "network_access_denied": return "The network account was denied access to the shared folder.";
                case "network_executor_busy": case "network_operation_timeout": case "network_operation_cancelled": case "network_operation_failed":
                    return "The network folder did not complete the check in time.";
                case "service_not_ready": case "retained_state_invalid": return "The service is not ready. Finish setup and wait for its checks.";
                case "command_superseded": return "A newer command replaced this one.";
                case "local_response_timeout": case "local_saved_state_unconfirmed": case "local_response_unconfirmed":
                    return "The service did not confirm the result in time.";
                case "local_access_denied": return "Access to the local service was denied. Reopen Caldaro as administrator.";
                case "local_connection_interrupted": return "The connection to the local service was interrupted.";
                // Unknown codes are shown as received, so an unlisted code still reaches the user.
                // A null or empty code shows as "no code".
                default: return "The service could not complete the command (" + (string.IsNullOrEmpty(code) ? "no code" : code) + ").";
            }
        }

        internal string CopyText(bool includeFolders)
        {
            var text = new StringBuilder(Title ?? "Command").AppendLine();
            // A missing diagnostic is replaced by an empty one, so every label still appears, each
            // as "none".
            var diagnostic = Diagnostic ?? new ServiceCommandDiagnostic();
            Line(text, "Command", diagnostic.Command);
            // An empty request id or a default timestamp prints as "none" rather than as zeros.
            Line(text, "Request", diagnostic.RequestId == Guid.Empty ? null : diagnostic.RequestId.ToString("D"));
            // Invariant culture and a fixed 24-hour format, so the text reads the same under any
            // locale.
            Line(text, "Time (UTC)", diagnostic.TimestampUtc == default(DateTime) ? null : diagnostic.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Line(text, "Outcome", diagnostic.Outcome);
            Line(text, "Settings", diagnostic.SettingsState);
            Line(text, "Error code", diagnostic.ErrorCode);
            Line(text, "Folder", diagnostic.FolderRole);
            Line(text, "Stage", diagnostic.Stage);
            Line(text, "Access", diagnostic.AccessMode);
            Line(text, "Windows error", diagnostic.NativeErrorCode?.ToString(CultureInfo.InvariantCulture));
            Line(text, "Service version", serviceVersion);
            Line(text, "Core version", coreVersion);
            // Folder paths are added only on request.
            if (includeFolders)
            {
                Line(text, "Input folder", inputFolder);
                Line(text, "Output folder", outputFolder);
            }
            return text.ToString();
        }

        private static void Line(StringBuilder text, string label, string value)
        {
            // Every label is always written. Null or empty values print as "none".
            text.Append(label).Append(": ").AppendLine(string.IsNullOrEmpty(value) ? "none" : value);
        }
    }

    /// <summary>The modal "… not confirmed" dialog: the message, then the details support would ask for.</summary>
    internal sealed class CommandDiagnosticDialog : Form
    {
        internal CommandDiagnosticDialog(CommandDiagnosticPresentation presentation)
        {
            Text = "Caldaro — " + presentation.Title;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = BrandTheme.Background;
            ClientSize = new Size(560, 380);
            Padding = new Padding(16);
            var message = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 110, Text = presentation.Message,
                ForeColor = presentation.IsError ? BrandTheme.Attention : BrandTheme.Text };
            var details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Text = presentation.CopyText(true), AccessibleName = "Diagnostic details" };
            var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            // Docking follows the reverse of the adding order. The Fill box added first is laid
            // out last and takes only the space the top label and bottom button leave.
            Controls.Add(details);
            Controls.Add(message);
            Controls.Add(close);
            // Enter and Escape both close the dialog.
            AcceptButton = CancelButton = close;
            // No rescale callback is passed, so this only enforces the 560 × 380 minimum scaled to
            // the current dpi.
            DisplayScaling.Configure(this, new Size(560, 380));
        }
    }
}
