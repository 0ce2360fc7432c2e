/*
 * Provides the desktop window for a background processing service that it reaches only through
 * compositionRoot: it polls service status every three seconds and shows processing, server,
 * activation and queue state, a paged jobs grid with an optional activity list, and a settings
 * page for the activation key, input and output folders and network-folder logins. Every command
 * follows one protocol: a busy flag blocks overlapping commands, and commandGeneration is bumped
 * so that status or history replies that started earlier are discarded. ApplyStatus is the single
 * entry point for a service status and fans out to indicators, endpoints, the network editor and
 * UpdateControls, which recomputes every enabled and visible state. InitializeComponent creates
 * the controls and ApplyBranding then moves them into table layouts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Caldaro.Core.Configuration;
using Caldaro.Core.Control;
using Caldaro.Core.Discovery;
using Caldaro.Core.Network;
using Caldaro.Core.Security;
using Caldaro.Core.Runtime;

namespace Caldaro
{
    public class MainForm : Form
    {
        /// <summary>
        /// Every service call goes through this object, including status, history, commands, job
        /// details, designs and network-access saves.
        /// </summary>
        private readonly CompositionRoot compositionRoot;
        /// <summary>
        /// Cancelled once in MainForm_FormClosing; every await passes its token and every
        /// continuation checks it, so replies that arrive after closing change nothing on screen.
        /// </summary>
        private readonly CancellationTokenSource formCancellation = new CancellationTokenSource();
        /// <summary>
        /// Polls status every three seconds once the form is shown; overlapping ticks do nothing
        /// because RefreshStatusAsync returns early while a refresh or command runs.
        /// </summary>
        private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// The last status accepted by ApplyStatus, or null before the first reply and after a
        /// failed read; most enable rules treat null as "not ready".
        /// </summary>
        private ServiceStatusProjection currentStatus;
        /// <summary>
        /// Becomes true on the first status that carries a configuration, or one that is ready
        /// without any configuration; until then folder editors stay disabled and the
        /// unsaved-folder label shows a waiting message.
        /// </summary>
        private bool configurationLoaded;
        /// <summary>
        /// True only while ApplyStatus writes saved folder paths into the text boxes, so
        /// EditorValueChanged skips the UpdateControls call for those programmatic writes.
        /// </summary>
        private bool applyingConfiguration;
        /// <summary>
        /// Shared busy flag for ExecuteAsync, retries, job details and the designs dialog; while it
        /// is set, status and history refreshes return early and most buttons are disabled.
        /// </summary>
        private bool operationInProgress;
        /// <summary>
        /// Stops a timer tick, Refresh click or retry from starting a second concurrent status
        /// read.
        /// </summary>
        private bool statusRefreshInProgress;
        /// <summary>
        /// Set only by CloseWhenSetupChangesAsync so the unsaved-changes prompt in
        /// MainForm_FormClosing is skipped when setup forces the exit.
        /// </summary>
        private bool closingForSetup;
        /// <summary>
        /// Incremented whenever a command starts, after each confirmed step, and when a result
        /// dialog opens; refreshes snapshot it before awaiting and drop their reply if it moved, so
        /// an older status cannot overwrite a newer command result.
        /// </summary>
        private int commandGeneration;
        /// <summary>
        /// Holds a sanitized error code from the latest failed command, or null after success; it
        /// is only reported by BuildDiagnostics.
        /// </summary>
        private string lastCommandErrorCode;
        /// <summary>
        /// The presentation shown by the most recent command dialog, kept so Copy diagnostics can
        /// include its text.
        /// </summary>
        private CommandDiagnosticPresentation lastCommandPresentation;
        /// <summary>
        /// Tracks whether the helper in the signed-in Windows session is reachable; its state
        /// decides the session-access labels and the Retry button.
        /// </summary>
        private readonly WindowsSessionConnection windowsSessionConnection;
        private IContainer components;
        private Label prototypeLabel;
        private Label inputFolderLabel;
        private TextBox inputFolderTextBox;
        private Button browseInputButton;
        private Label outputFolderLabel;
        private TextBox outputFolderTextBox;
        private Button browseOutputButton;
        private Label endpointLabel;
        private TextBox endpointTextBox;
        private Label siteKeyLabel;
        private TextBox siteKeyTextBox;
        private CheckBox enabledCheckBox;
        private CheckBox allowInsecureHttpCheckBox;
        private Button saveButton;
        private Button startButton;
        private Button stopButton;
        private Button refreshButton;
        private Label stateLabel;
        private Label stateValueLabel;
        private Label notificationLabel;
        private Panel statusSummaryPanel;
        private Label processingIndicatorLabel;
        private Label serverIndicatorLabel;
        private Label queueIndicatorLabel;
        private Label credentialIndicatorLabel;
        private Label activityLabel;
        private ListView activityListView;
        private ColumnHeader timeColumn;
        private ColumnHeader severityColumn;
        private ColumnHeader jobColumn;
        private ColumnHeader statusColumn;
        private ColumnHeader messageColumn;
        private DataGridView jobsGrid;
        private Button availableDesignsButton;
        private ComboBox jobFilter;
        private TextBox jobSearch;
        private Label jobPageLabel;
        private FlowLayoutPanel jobPagingActions;
        private Label jobActionFeedback;
        private Button previousJobsButton;
        private Button nextJobsButton;
        private Label activityPageLabel;
        private Button previousActivityButton;
        private Button nextActivityButton;
        private TableLayoutPanel activitySection;
        /// <summary>
        /// Controls whether history requests ask for activity rows; while collapsed, activity
        /// paging state is left as it was.
        /// </summary>
        private bool activityExpanded;
        /// <summary>
        /// Prevents overlapping history requests; a change made during one is picked up by the
        /// re-run at the end of RefreshHistoryAsync.
        /// </summary>
        private bool historyRefreshInProgress;
        private bool resetJobScroll;
        /// <summary>
        /// Bumped whenever the job filter, search, page or activity visibility changes, so a reply
        /// for an older query is dropped and the query is repeated.
        /// </summary>
        private int historyGeneration;
        /// <summary>
        /// Zero-based index of the first job on the current page; overwritten with the offset the
        /// service returns after each successful history read.
        /// </summary>
        private int jobOffset;
        private int jobCount;
        private int activityOffset;
        private int activityCount;
        private TableLayoutPanel serviceNoticePanel;
        private Label serviceStateLabel;
        private Label processingHeading;
        private Label connectionHeading;
        private Label noticeHeading;
        /// <summary>
        /// Large regular font for the processing state and endpoint states, created in
        /// ApplyStatusTheme and disposed with the form.
        /// </summary>
        private Font statusValueFont;
        /// <summary>
        /// Text key of the endpoint rows last drawn; UpdateEndpoints compares it to skip rebuilding
        /// labels when nothing changed.
        /// </summary>
        private string endpointPresentation;
        private TableLayoutPanel networkSection;
        private TableLayoutPanel networkEditor;
        private FlowLayoutPanel networkSummary;
        private Label networkSummaryLabel;
        private RadioButton sessionAccessButton;
        private RadioButton unattendedAccessButton;
        private ComboBox networkSessionBox;
        private Label sessionAccessHelp;
        private Label windowsAccountLabel;
        private Button retryWindowsAccessButton;
        /// <summary>
        /// Last state returned by windowsSessionConnection.Observe, used for the sign-in labels,
        /// the Retry button and diagnostics.
        /// </summary>
        private WindowsSessionConnectionState windowsSessionState;
        /// <summary>
        /// SID of the Windows account the user picked or the saved profile names; kept even when
        /// that account is not currently signed in, so it can be reselected when it appears.
        /// </summary>
        private string preferredWindowsUserSid;
        private TableLayoutPanel unattendedFields;
        private TableLayoutPanel outputLoginFields;
        private TextBox networkUserTextBox;
        private TextBox networkPasswordTextBox;
        private TextBox outputNetworkUserTextBox;
        private TextBox outputNetworkPasswordTextBox;
        private CheckBox reuseNetworkAccount;
        private Button saveNetworkLoginButton;
        private Label networkDraftLabel;
        private Button discardNetworkEditsButton;
        /// <summary>
        /// True after the user selects Change on the network summary; keeps the editor open even
        /// when nothing is dirty.
        /// </summary>
        private bool networkEditing;
        /// <summary>
        /// True while ApplyFoldersAsync runs; blocks other folder, login and command actions and
        /// makes closing ask for confirmation.
        /// </summary>
        private bool folderOperationInProgress;
        /// <summary>
        /// True while a browsed folder path is being resolved on a worker thread; it disables the
        /// folder editors and Save.
        /// </summary>
        private bool folderSelectionInProgress;
        /// <summary>
        /// True while SaveNetworkLoginsAsync runs; also makes closing ask for confirmation because
        /// the save result is not yet known.
        /// </summary>
        private bool networkLoginSaveInProgress;
        /// <summary>
        /// Suppresses NetworkEditorChanged while the form itself writes network editor values, so
        /// those writes do not mark the editor dirty.
        /// </summary>
        private bool applyingNetworkStatus;
        /// <summary>
        /// Set by any user change in the network editor and cleared only by a discard or a
        /// successful folder apply; HasUnsavedNetworkChanges returns false while it is clear.
        /// </summary>
        private bool networkAccessDirty;
        /// <summary>
        /// Set when account, password or reuse fields change; while set, ApplyNetworkStatus does
        /// not repopulate the editor even after a folder apply.
        /// </summary>
        private bool networkLoginDirty;
        private FlowLayoutPanel endpointRows;
        private Label endpointDirectoryLabel;
        private Label commandFeedbackLabel;
        private Label folderChangesLabel;
        private Button saveKeyButton;
        private Button openInputButton;
        private Button openOutputButton;
        private Button openArchiveButton;
        private Panel viewHost;
        private TableLayoutPanel jobsPage;
        private Panel settingsPage;
        private TableLayoutPanel activationFields;
        private Button jobsNavigation;
        private Button settingsNavigation;
        /// <summary>
        /// Makes UpdateSettingsPresentation choose the starting page only once, on the first ready
        /// status.
        /// </summary>
        private bool initialPageChosen;
        /// <summary>
        /// Folder paths as last confirmed by the service; compared with the text boxes to detect
        /// unsaved edits and used by the Open buttons.
        /// </summary>
        private string savedInputFolder = string.Empty;
        private string savedOutputFolder = string.Empty;
        /// <summary>
        /// Debounce timer for the job search box; a refresh runs only after typing pauses for its
        /// interval.
        /// </summary>
        private readonly System.Windows.Forms.Timer searchTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Network roots whose typed password was accepted by the service during this session,
        /// compared case-insensitively; NetworkLoginNeedsSave uses it so a password still in a box
        /// does not count as unsaved.
        /// </summary>
        private readonly HashSet<string> confirmedNetworkLoginRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Deduplicated sessions currently shown in the session combo box, in the same order as its
        /// items.
        /// </summary>
        private NetworkSessionProjection[] availableNetworkSessions = new NetworkSessionProjection[0];

        /// <summary>
        /// DoubleBuffered is protected on DataGridView, so this subclass switches it on to reduce
        /// flicker when rows are rebuilt on each poll.
        /// </summary>
        private sealed class JobsTable : DataGridView
        {
            internal JobsTable() { DoubleBuffered = true; }
        }

        /// <summary>
        /// Wraps a session as a combo box item; the combo box displays ToString, and the wrapped
        /// session is read back through SelectedItem.
        /// </summary>
        private sealed class SessionChoice
        {
            internal SessionChoice(NetworkSessionProjection session) { Session = session; }
            internal NetworkSessionProjection Session { get; private set; }
            public override string ToString()
            {
                return Session.UserName + " (Windows session " + Session.SessionId + ")";
            }
        }

        /// <summary>
        /// InitializeComponent must run before ApplyBranding, because ApplyBranding moves and
        /// restyles the controls it creates; the session connection gets this process's Windows
        /// session id, a launcher delegate and a UTC clock.
        /// </summary>
        internal MainForm(CompositionRoot compositionRoot, BrandAssets brand)
        {
            this.compositionRoot = compositionRoot ?? throw new ArgumentNullException(nameof(compositionRoot));

            windowsSessionConnection = new WindowsSessionConnection(Process.GetCurrentProcess().SessionId, new WindowsSessionLauncher().StartAsync, () => DateTime.UtcNow);
            InitializeComponent();
            ApplyBranding(brand);

            // Timer refreshes never reload folders, so text the user is editing is only replaced
            // when ApplyStatus finds no unsaved edits.
            statusTimer.Interval = 3000;
            statusTimer.Tick += async (sender, args) =>
                await RefreshStatusAsync(loadFolders: false);
            // On first show the session connection starts and the first status is awaited before
            // the timer starts, and the timer is not started if the form was disposed during that
            // await.
            Shown += async (sender, args) =>
            {
                windowsSessionConnection.Start();
                await RefreshStatusAsync(loadFolders: false);
                if (!IsDisposed)
                {
                    statusTimer.Start();
                }
            };

            // Typing in these boxes re-evaluates button states, for example Activate needs a
            // non-empty trimmed key and Save depends on unsaved folders.
            inputFolderTextBox.TextChanged += EditorValueChanged;
            outputFolderTextBox.TextChanged += EditorValueChanged;
            siteKeyTextBox.TextChanged += EditorValueChanged;
            // Runs before any status arrives, so with currentStatus null the editors and command
            // buttons start disabled.
            UpdateControls();
        }

        private void BrowseInputButton_Click(object sender, EventArgs args)
        {
            BrowseForFolder(inputFolderTextBox, "Select the input folder (local or network)");
        }

        private void BrowseOutputButton_Click(object sender, EventArgs args)
        {
            BrowseForFolder(outputFolderTextBox, "Select the output folder (local or network)");
        }

        /// <summary>
        /// Seeds the dialog with the current text, then resolves the chosen path on a worker thread
        /// through NetworkFolderSelection.Resolve and writes the result back only if the form is
        /// still open; cancelling the dialog leaves the text unchanged.
        /// </summary>
        private async void BrowseForFolder(TextBox target, string description)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = true;
                if (!string.IsNullOrWhiteSpace(target.Text))
                {
                    dialog.SelectedPath = target.Text;
                }
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Marks resolution as running so UpdateNetworkControls disables both folder
                    // editors, both Browse buttons and Save until the finally block clears it.
                    folderSelectionInProgress = true;
                    UpdateControls();
                    try
                    {
                        string selected = dialog.SelectedPath;
                        // The selected path is copied to a local first so the worker thread does
                        // not touch the dialog.
                        string resolved = await Task.Run(
                            () => NetworkFolderSelection.Resolve(selected),
                            formCancellation.Token);
                        if (!IsDisposed && !formCancellation.IsCancellationRequested)
                        {
                            target.Text = resolved;
                        }
                    }
                    catch (OperationCanceledException) when (formCancellation.IsCancellationRequested)
                    {
                    }
                    catch (Exception exception) when (IsControlFailure(exception))
                    {
                        // Nothing was sent to the service here, so the report built with
                        // sent=false has stage "validation", outcome "failure" and settings
                        // "unchanged".
                        if (!IsDisposed)
                        {
                            ShowCommandDialog(
                                "Folder could not be selected",
                                "Windows could not resolve this folder. Check the path and select it again.",
                                true,
                                LocalCommandReport(exception, "select_folder", false));
                        }
                    }
                    finally
                    {
                        folderSelectionInProgress = false;
                        if (!IsDisposed)
                        {
                            UpdateControls();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole folder check-and-apply sequence; the button text is set elsewhere to
        /// "Apply folders" or "Check &amp; apply".
        /// </summary>
        private async void SaveButton_Click(object sender, EventArgs args)
        {
            await ApplyFoldersAsync();
        }

        /// <summary>
        /// Maps the service activation token to display text; null or any unknown token falls to
        /// the default "Not activated".
        /// </summary>
        private static string ActivationLabel(string state)
        {
            switch (state)
            {
                case "unavailable":
                    return "Activation will be checked after setup";
                case "activating":
                    return "Activating";
                case "pending":
                    return "Activation pending—retrying";
                case "activated":
                    return "Activated";
                case "access_disabled":
                    return "Access disabled—contact the owner";
                case "access_rejected":
                    return "Access rejected—contact the owner";
                default:
                    return "Not activated";
            }
        }

        private async void SaveKeyButton_Click(object sender, EventArgs args)
        {
            // The key is trimmed once here and the same value is sent; UpdateControls already
            // keeps the button disabled for a blank key.
            string key = siteKeyTextBox.Text.Trim();
            // The indicator changes before ExecuteAsync checks the busy flag; the next ApplyStatus
            // replaces it with the state the service reports.
            SetIndicator(credentialIndicatorLabel, "Activating", BrandTheme.SecondaryText);
            if (await ExecuteAsync(
                token => compositionRoot.ActivateAsync(key, token),
                "Activation confirmed."))
            {
                // The box is cleared only after a confirmed activation; on failure the key stays
                // so it can be corrected and resent. ApplyStatus also clears it once a credential
                // appears after a pending or activating state.
                siteKeyTextBox.Clear();
            }
        }

        /// <summary>
        /// One button serves two commands: while the service reports ProcessingReady false it runs
        /// FinishSetupAsync, and otherwise, including when no status has been read yet, it enables
        /// processing.
        /// </summary>
        private async void StartButton_Click(object sender, EventArgs args)
        {
            if (currentStatus != null && !currentStatus.ProcessingReady)
            {
                await ExecuteAsync(
                    token => compositionRoot.FinishSetupAsync(token),
                    "Checking installation and saved work…");
            }
            else
            {
                // Passing command "enable" makes local failures open the diagnostic dialog in
                // ExecuteAsync instead of the inline message.
                await ExecuteAsync(
                    token => compositionRoot.SetEnabledAsync(enabled: true, cancellationToken: token),
                    "Processing enabled.",
                    command: "enable");
            }
        }

        private async void StopButton_Click(object sender, EventArgs args)
        {
            // Passing command "disable" gives local failures the same diagnostic dialog as enable.
            await ExecuteAsync(
                token => compositionRoot.SetEnabledAsync(enabled: false, cancellationToken: token),
                "Processing disabled. Queued jobs are retained.",
                command: "disable");
        }

        /// <summary>
        /// A manual refresh follows the same busy and generation rules as a timer tick, so it does
        /// nothing while a command is running.
        /// </summary>
        private async void RefreshButton_Click(object sender, EventArgs args)
        {
            await RefreshStatusAsync(loadFolders: false);
        }

        /// <summary>
        /// Reads status once and, if still current, applies it and then refreshes history. A reply
        /// is dropped when commandGeneration changed during the await: a poll started at generation
        /// 4 that overlaps an Enable click (generation 5) is discarded, because it may predate the
        /// enable.
        /// </summary>
        private async Task RefreshStatusAsync(bool loadFolders)
        {
            // A command in progress or a refresh already in flight makes this call a no-op rather
            // than queueing another read.
            if (operationInProgress || statusRefreshInProgress || formCancellation.IsCancellationRequested)
            {
                return;
            }
            int generation = commandGeneration;
            statusRefreshInProgress = true;
            try
            {
                ServiceControlResponse response = await compositionRoot
                    .GetStatusAsync(formCancellation.Token);
                // Stale, disposed and cancelled cases return without touching the UI; the finally
                // block still clears the flag.
                if (generation != commandGeneration || IsDisposed
                    || formCancellation.IsCancellationRequested)
                {
                    return;
                }
                // A reply that reports failure puts the form into the unavailable state instead of
                // keeping the previous status.
                if (!response.Success)
                {
                    ShowLocalStatusUnavailable(response.ErrorMessage);
                    return;
                }
                // ApplyStatus throws on a null status; that InvalidOperationException is handled
                // below as a control failure. History is refreshed only after the status is
                // applied, because RefreshHistoryAsync requires a ready currentStatus.
                ApplyStatus(response.Status, loadFolders);
                await RefreshHistoryAsync();
            }
            catch (OperationCanceledException) when (formCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (IsControlFailure(exception))
            {
                // The error is shown only if no command started meanwhile, so an old failure does
                // not hide a newer command result.
                if (generation == commandGeneration && !IsDisposed)
                {
                    ShowLocalStatusUnavailable(exception.Message);
                }
            }
            finally
            {
                // Cleared before UpdateControls so the button states no longer count this refresh.
                statusRefreshInProgress = false;
                if (!IsDisposed)
                {
                    UpdateControls();
                }
            }
        }

        /// <summary>
        /// Runs one service command: it refuses when busy, bumps commandGeneration, applies the
        /// returned status on success and shows feedback, and returns true only when the service
        /// confirmed success and ApplyStatus succeeded. The finally block always re-enables
        /// controls and refreshes history.
        /// </summary>
        private async Task<bool> ExecuteAsync(
            Func<CancellationToken, Task<ServiceControlResponse>> operation,
            string successMessage,
            bool loadFolders = false,
            string command = null)
        {
            // Returns false without any feedback, so callers such as SaveKeyButton_Click leave
            // their input untouched.
            if (operationInProgress || formCancellation.IsCancellationRequested)
            {
                return false;
            }
            operationInProgress = true;
            // Any status or history reply started before this point is now ignored when it
            // arrives.
            commandGeneration++;
            UpdateControls();
            try
            {
                ServiceControlResponse response = await operation(formCancellation.Token);
                if (IsDisposed || formCancellation.IsCancellationRequested)
                {
                    return false;
                }
                if (!response.Success)
                {
                    // The service's code passes through DiagnosticToken, so anything outside the
                    // allowed token form is recorded as "unavailable".
                    lastCommandErrorCode = DiagnosticToken(response.ErrorCode);
                    // A structured diagnostic opens the dialog; otherwise only the service's
                    // message is shown inline through SetCommandFeedback.
                    if (response.Diagnostic != null)
                    {
                        ShowExecutionFailure(response.Diagnostic);
                    }
                    else
                    {
                        SetCommandFeedback(response.ErrorMessage, true);
                    }
                    return false;
                }
                // If the response has no status, ApplyStatus throws and the catch below reports
                // it, so a success reply without status never returns true.
                ApplyStatus(response.Status, loadFolders);
                lastCommandErrorCode = null;
                SetCommandFeedback(successMessage, false);
                return true;
            }
            catch (OperationCanceledException) when (formCancellation.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception exception) when (IsControlFailure(exception))
            {
                if (!IsDisposed)
                {
                    // The category code is kept for diagnostics, for example TimeoutException
                    // gives "local_response_timeout".
                    lastCommandErrorCode = ControlFailureCode(exception);
                    // Only enable and disable build a report from the last transport diagnostic;
                    // other commands show a one-line message from ControlFailureMessage.
                    if (command == "enable" || command == "disable")
                    {
                        ShowExecutionFailure(LocalCommandReport(exception, command, true));
                    }
                    else
                    {
                        SetCommandFeedback(ControlFailureMessage(exception), true);
                    }
                }
                return false;
            }
            finally
            {
                // The flag must be cleared before UpdateControls and RefreshHistoryAsync, because
                // both read it and RefreshHistoryAsync returns early while it is set.
                operationInProgress = false;
                if (!IsDisposed)
                {
                    UpdateControls();
                    await RefreshHistoryAsync();
                }
            }
        }

        /// <summary>
        /// Chooses the dialog title from the report's command; only an enable failure attaches the
        /// saved folders to the presentation, and every message adds that queued jobs are retained.
        /// </summary>
        private void ShowExecutionFailure(ServiceCommandDiagnostic report)
        {
            bool enableCommand = report.Command == "enable";
            string failureTitle = enableCommand
                ? "Enable not confirmed"
                : report.Command == "disable" ? "Disable not confirmed" : "Command not confirmed";
            ShowCommandDialog(failureTitle,
                CommandDiagnosticPresentation.FailureExplanation(report)
                    + "\nQueued jobs are retained.",
                true,
                report,
                enableCommand ? savedInputFolder : null,
                enableCommand ? savedOutputFolder : null);
        }

        /// <summary>
        /// Takes in one service status: it updates saved folders, and the editors unless the user
        /// has unsaved edits, then refreshes the indicators, endpoints, network editor, notice,
        /// settings page and button states in that order. A null status throws
        /// InvalidOperationException, which callers treat as a control failure.
        /// </summary>
        private void ApplyStatus(
            ServiceStatusProjection status,
            bool loadFolders)
        {
            if (status == null)
            {
                throw new InvalidOperationException("The service returned no status.");
            }
            // Once a credential is present after a pending or activating state, the typed key has
            // been accepted and is cleared.
            if (status.CredentialPresent && currentStatus != null
                && (currentStatus.ActivationState == "pending"
                    || currentStatus.ActivationState == "activating"))
            {
                siteKeyTextBox.Clear();
            }
            currentStatus = status;

            // Must be computed before the saved values below change, because HasUnsavedFolders
            // compares the boxes with the previous saved paths. Example: the user typed a new
            // input path and a poll returns the old one, so the text stays and only
            // savedInputFolder is updated.
            bool adoptEditedFolders = !configurationLoaded
                || loadFolders
                || !HasUnsavedFolders();
            if (status.Configuration != null)
            {
                applyingConfiguration = true;
                try
                {
                    // Null folders become empty strings so the ordinal comparisons in
                    // HasUnsavedFolders and the Open buttons see a defined value.
                    savedInputFolder = status.Configuration.InputFolder ?? string.Empty;
                    savedOutputFolder = status.Configuration.OutputFolder ?? string.Empty;
                    if (adoptEditedFolders)
                    {
                        SetTextIfChanged(inputFolderTextBox, savedInputFolder);
                        SetTextIfChanged(outputFolderTextBox, savedOutputFolder);
                    }
                    configurationLoaded = true;
                }
                finally
                {
                    applyingConfiguration = false;
                }
            }
            else if (status.ProcessingReady && !status.ConfigurationPresent)
            {
                // A ready service without any configuration is treated as loaded so first-time
                // folder entry is unlocked.
                configurationLoaded = true;
            }

            UpdateProcessingStatus(status);
            // While setup is pending the queue depth is replaced by a message that saved work is
            // kept.
            SetIndicator(queueIndicatorLabel,
                status.ProcessingReady
                    ? status.QueueDepth + " queued / active"
                    : "Saved work is retained; processing is paused",
                BrandTheme.SecondaryText);
            SetIndicator(credentialIndicatorLabel,
                ActivationLabel(status.ActivationState),
                BrandTheme.SecondaryText);
            // A null endpoint list is drawn like an empty one, which shows the fallback state
            // text.
            UpdateEndpoints(status.Endpoints ?? new ServiceEndpointProjection[0],
                status.CredentialPresent);
            // Either a directory error code or a stale directory shows the warning; otherwise the
            // label gets empty text and is hidden just below.
            SetIndicator(endpointDirectoryLabel,
                status.EndpointDirectoryErrorCode != null || status.EndpointDirectoryStale
                    ? "Server address refresh needs attention; accepted addresses are retained."
                    : string.Empty,
                BrandTheme.Attention);
            endpointDirectoryLabel.Visible = !string.IsNullOrEmpty(endpointDirectoryLabel.Text);

            // loadFolders doubles as "folders were just applied", which lets the network editor
            // reload from the saved profiles and clear its dirty flags.
            ApplyNetworkStatus(status, loadFolders);
            UpdateNotification(status);
            UpdateSettingsPresentation(status);
            UpdateControls();
        }

        /// <summary>
        /// Picks one notice in priority order: version mismatch, waiting for Windows sign-in,
        /// cancelling a network operation, the service's error message, then missing configuration;
        /// an empty result hides the notice panel.
        /// </summary>
        private void UpdateNotification(ServiceStatusProjection status)
        {
            string message = string.Empty;
            // This application's assembly version and the core library's assembly version are
            // handed to ServiceVersionCheck, and only its "service_version_mismatch" result
            // produces the update notice.
            Version serviceVersion = typeof(MainForm).Assembly.GetName().Version;
            Version requiredCoreVersion = typeof(ServiceVersionCheck).Assembly.GetName().Version;
            if (ServiceVersionCheck.FailureCode(status, serviceVersion, requiredCoreVersion)
                == "service_version_mismatch")
            {
                message = "The running service differs from this application. Complete the Setup update and reopen Caldaro.";
            }
            else if (status.ServiceState == "WaitingForWindowsSignIn")
            {
                message = "Waiting for Windows sign-in. Sign in as the approved network-folder user to resume collecting input files.";
            }
            else if (status.ServiceState == "CancellingNetworkOperation")
            {
                message = "The service is finishing or cancelling the current network operation. Queued jobs are retained.";
            }
            else if (!string.IsNullOrWhiteSpace(status.ErrorMessage))
            {
                message = SafeMessage(status.ErrorMessage);
            }
            else if (!status.ConfigurationPresent)
            {
                message = "Choose the input and output folders, then select Apply folders.";
            }
            SetServiceNotice(message);
        }

        /// <summary>
        /// Puts the form into a no-service state: status becomes null, so UpdateControls, run by
        /// the caller afterwards, disables commands. The jobs grid keeps its last page and its
        /// label says so.
        /// </summary>
        private void ShowLocalStatusUnavailable(string message)
        {
            currentStatus = null;
            // Observing no sessions lets the sign-in connection change its own state for the
            // service outage.
            windowsSessionState = windowsSessionConnection.Observe(null);
            // The combo box is cleared under the suppression flag so the resulting
            // SelectedIndexChanged does not mark the network editor dirty.
            applyingNetworkStatus = true;
            try
            {
                availableNetworkSessions = new NetworkSessionProjection[0];
                networkSessionBox.Items.Clear();
            }
            finally { applyingNetworkStatus = false; }
            SetIndicator(stateValueLabel, "Status unavailable", BrandTheme.Attention);
            SetIndicator(serviceStateLabel, "Background service unavailable",
                BrandTheme.SecondaryText);
            serviceStateLabel.Visible = true;
            SetIndicator(queueIndicatorLabel, "Queue status unavailable",
                BrandTheme.SecondaryText);
            SetServiceNotice("Cannot read the service: " + SafeMessage(message));
            // An empty endpoint list with currentStatus null draws the single fallback line
            // "Status unavailable".
            UpdateEndpoints(new ServiceEndpointProjection[0], false);
            endpointDirectoryLabel.Visible = false;
            SetIndicator(credentialIndicatorLabel,
                "Activation status unavailable", BrandTheme.SecondaryText);
            SetIndicator(jobPageLabel,
                "Service unavailable; showing the last received job page", BrandTheme.Attention);
        }

        /// <summary>
        /// Opens a folder through the Windows shell on a worker thread so a slow network path does
        /// not freeze the window; a blank path shows a message instead of starting anything.
        /// </summary>
        private async void OpenFolder(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    SetCommandFeedback("This folder is not available yet.", true);
                    return;
                }
                // UseShellExecute with the "open" verb hands the path to the shell's folder
                // handler; a shell failure surfaces as Win32Exception, which the filter below also
                // catches.
                await Task.Run(() => Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                    Verb = "open"
                }));
            }
            catch (Exception exception) when (IsControlFailure(exception)
                || exception is Win32Exception)
            {
                if (!IsDisposed)
                {
                    lastCommandErrorCode = "folder_open_failed";
                    SetCommandFeedback("Windows could not open this folder in the administrator account. Check the path in Settings or open its UNC path in Explorer. A saved service login does not grant Explorer access.", true);
                }
            }
        }

        /// <summary>
        /// Writes to the settings-page label when settings are visible and to the jobs-page label
        /// otherwise; the text always goes through SafeMessage and errors use the attention color.
        /// </summary>
        private void SetCommandFeedback(string message, bool error)
        {
            Label feedback = settingsPage.Visible ? commandFeedbackLabel : jobActionFeedback;
            SetIndicator(feedback, SafeMessage(message),
                error ? BrandTheme.Attention : BrandTheme.Text);
            feedback.Visible = true;
        }

        /// <summary>
        /// Shows a modal diagnostic dialog and mirrors its message inline. commandGeneration is
        /// bumped first so refresh replies started before the dialog are dropped, and the
        /// presentation is kept for Copy diagnostics.
        /// </summary>
        private void ShowCommandDialog(
            string title,
            string message,
            bool error,
            ServiceCommandDiagnostic diagnostic = null,
            string inputFolder = null,
            string outputFolder = null)
        {
            // Polls keep ticking while the modal dialog is open, so this bump ensures only reads
            // started after it can apply.
            commandGeneration++;
            SetCommandFeedback(message, error);
            lastCommandPresentation = CommandDiagnosticPresentation.Create(title, message, error,
                diagnostic, currentStatus?.ServiceExecutableVersion, currentStatus?.LoadedCoreVersion,
                inputFolder, outputFolder);
            using (CommandDiagnosticDialog dialog = new CommandDiagnosticDialog(lastCommandPresentation))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Assigns text and color only when they differ, so a poll that reports the same state does
        /// not reset the labels.
        /// </summary>
        private static void SetIndicator(Label label, string text, Color color)
        {
            if (label.Text != text)
            {
                label.Text = text;
            }
            if (label.ForeColor != color)
            {
                label.ForeColor = color;
            }
        }

        private static string FormatActivityTime(DateTime timestamp)
        {
            return timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// A null value is treated as empty, and assigning only on a real difference avoids a
        /// TextChanged event and a caret reset in a box the user may be editing.
        /// </summary>
        private static void SetTextIfChanged(TextBox editor, string value)
        {
            if (editor.Text != (value ?? string.Empty))
            {
                editor.Text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Skipped while ApplyStatus writes saved paths; ApplyStatus calls UpdateControls itself
        /// afterwards.
        /// </summary>
        private void EditorValueChanged(object sender, EventArgs args)
        {
            if (!applyingConfiguration)
            {
                UpdateControls();
            }
        }

        /// <summary>
        /// The comparison is exact and ordinal, so a change only in letter case or a trailing
        /// backslash still counts as unsaved.
        /// </summary>
        private bool HasUnsavedFolders()
        {
            return savedInputFolder != inputFolderTextBox.Text
                || savedOutputFolder != outputFolderTextBox.Text;
        }

        /// <summary>
        /// Recomputes every enabled and visible state in layers: basic readiness, then
        /// ServiceCommandAvailability for Save, Enable and Disable, then UpdateNetworkControls,
        /// which narrows several of those, then a setup-pending override, then history buttons. The
        /// order matters, because later layers read or override earlier assignments.
        /// </summary>
        private void UpdateControls()
        {
            // saveKeyButton is created in ApplyBranding; until then most of the controls used
            // below do not exist.
            if (saveKeyButton == null)
            {
                return;
            }
            // Ready means a status exists, the service is ready and no command is running.
            bool ready = currentStatus != null && currentStatus.ProcessingReady
                && !operationInProgress;
            bool hasUnsavedNetworkChanges = HasUnsavedNetworkChanges();
            // Three messages share one label: waiting for settings, unsaved network or folder
            // changes, or unconfirmed folder edits.
            folderChangesLabel.Text = !configurationLoaded
                ? "Waiting for the service to load the saved settings…"
                : hasUnsavedNetworkChanges
                    ? "Folder or network access changes have not been saved."
                    : "Folder changes have not been confirmed as saved.";
            folderChangesLabel.Visible = !configurationLoaded || HasUnsavedFolders()
                || hasUnsavedNetworkChanges;
            // UpdateNetworkControls replaces the folder editor values set here with a stricter
            // rule that also requires configurationLoaded and no blocking operation.
            outputFolderTextBox.Enabled = siteKeyTextBox.Enabled = ready;
            inputFolderTextBox.Enabled = browseInputButton.Enabled = browseOutputButton.Enabled = ready;
            ServiceCommandAvailability availability = ServiceCommandAvailability
                .Evaluate(currentStatus, HasUnsavedFolders(), operationInProgress);
            // UpdateNetworkControls reads this value back as one of its reasons to keep Save
            // enabled, so it must be assigned first.
            saveButton.Enabled = availability.CanSave;
            saveKeyButton.Enabled = ready && siteKeyTextBox.Text.Trim().Length > 0;
            bool setupPending = currentStatus != null && !currentStatus.ProcessingReady;
            startButton.Text = setupPending ? "Finish setup" : "Enable";
            startButton.AutoSize = true;
            // During pending setup the button runs Finish setup and depends only on the service's
            // CanFinishSetup and the busy flag.
            startButton.Enabled = setupPending
                ? currentStatus.CanFinishSetup && !operationInProgress
                : availability.CanEnable;
            stopButton.Enabled = availability.CanDisable;
            // Disable is shown only when ready and enabled; in every other case, including no
            // status, Enable or Finish setup takes its place.
            bool showDisable = !setupPending && currentStatus != null
                && currentStatus.Enabled;
            stopButton.Visible = showDisable;
            startButton.Visible = !showDisable;
            refreshButton.Enabled = !operationInProgress;
            availableDesignsButton.Enabled = ready && currentStatus.CredentialPresent;
            // The Open buttons follow the saved paths, not the edited text, so they open what the
            // service is actually using.
            openInputButton.Enabled = !string.IsNullOrWhiteSpace(savedInputFolder);
            openOutputButton.Enabled = !string.IsNullOrWhiteSpace(savedOutputFolder);
            // The archive button opens the "archive" subfolder of the saved input folder, so it
            // follows the input button.
            openArchiveButton.Enabled = openInputButton.Enabled;
            UpdateNetworkControls();
            // Applied after UpdateNetworkControls so that nothing it re-enabled stays editable
            // while setup is pending.
            if (currentStatus != null && !currentStatus.ProcessingReady)
            {
                outputFolderTextBox.Enabled = inputFolderTextBox.Enabled
                    = browseInputButton.Enabled = browseOutputButton.Enabled
                    = saveButton.Enabled = saveKeyButton.Enabled = false;
                networkEditor.Enabled = saveNetworkLoginButton.Enabled = false;
            }
            UpdateHistoryControls();
        }

        /// <summary>
        /// Waits until the setup attempt file changes and then exits the whole application; the
        /// closingForSetup flag lets the exit pass the unsaved-changes prompt. Closing the form
        /// first cancels the wait without exiting.
        /// </summary>
        internal async Task CloseWhenSetupChangesAsync(SetupAttempt attempt)
        {
            try
            {
                await SetupClientLifetime.WaitForChangeAsync(
                    SetupAttempt.DefaultPath, attempt, formCancellation.Token);
                if (!IsDisposed && !formCancellation.IsCancellationRequested)
                {
                    closingForSetup = true;
                    Application.Exit();
                }
            }
            catch (OperationCanceledException) when (formCancellation.IsCancellationRequested) { }
        }

        /// <summary>
        /// Asks before a user-initiated close when a folder or login operation is unresolved or
        /// edits are unsaved, defaulting to No; once closing goes ahead it stops both timers,
        /// cancels all pending awaits and clears the password boxes.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs args)
        {
            // Another handler already cancelled this close, so no prompt and no cleanup run.
            if (args.Cancel)
            {
                return;
            }
            if (!closingForSetup && args.CloseReason == CloseReason.UserClosing)
            {
                bool operationUncertain = folderOperationInProgress
                    || networkLoginSaveInProgress;
                // && binds tighter than ||, so unsaved network changes prompt even before
                // configuration loads, while unsaved folders prompt only after it loads.
                if (operationUncertain
                    || (configurationLoaded && HasUnsavedFolders()
                        || HasUnsavedNetworkChanges()))
                {
                    string message = operationUncertain
                        ? "A folder or network-login operation is still running. Its result has not been confirmed. Close anyway? Reopen Caldaro to check the saved settings."
                        : "The folder or network access changes shown have not been confirmed as saved. Close anyway? Unsaved edits will be discarded; logins already saved remain saved.";
                    // Button2 is the default, so pressing Enter keeps the window open.
                    if (MessageBox.Show(
                        this,
                        message,
                        "Folder changes not confirmed",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        args.Cancel = true;
                        return;
                    }
                }
            }
            statusTimer.Stop();
            statusTimer.Dispose();
            searchTimer.Stop();
            searchTimer.Dispose();
            // Cancelling makes every in-flight await end through its OperationCanceledException
            // filter without touching controls.
            formCancellation.Cancel();
            // Typed passwords are wiped from the text boxes before the form is torn down.
            ClearNetworkPasswords();
        }

        /// <summary>
        /// These exception types are the expected failures of local service calls and validation,
        /// and each catch filter uses this list; any other type is not caught by those handlers.
        /// </summary>
        private static bool IsControlFailure(Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException
                || exception is TimeoutException || exception is InvalidOperationException
                || exception is ArgumentException;
        }

        /// <summary>
        /// Makes any message fit one label line: null or blank becomes a generic failure text, CR,
        /// LF and tab become spaces, and the result is trimmed and cut to 512 characters, so a
        /// 600-character message keeps its first 512.
        /// </summary>
        private static string SafeMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "The local service command failed.";
            }
            string normalized = message.Replace('\r', ' ')
                .Replace('\n', ' ').Replace('\t', ' ').Trim();
            return normalized.Length <= 512 ? normalized : normalized.Substring(0, 512);
        }

        /// <summary>
        /// Maps the exception type to a fixed token for diagnostics; InvalidOperationException,
        /// ArgumentException and anything else give "local_command_invalid".
        /// </summary>
        private static string ControlFailureCode(Exception exception)
        {
            if (exception is TimeoutException) { return "local_response_timeout"; }
            if (exception is UnauthorizedAccessException) { return "local_access_denied"; }
            if (exception is IOException) { return "local_connection_interrupted"; }
            return "local_command_invalid";
        }

        /// <summary>
        /// Access-denied and I/O failures get fixed guidance, and the I/O text warns that the
        /// command may have been saved; timeouts and other types show their own message through
        /// SafeMessage.
        /// </summary>
        private static string ControlFailureMessage(Exception exception)
        {
            if (exception is TimeoutException) { return SafeMessage(exception.Message); }
            if (exception is UnauthorizedAccessException)
            {
                return "Access to the local service was denied. Reopen Caldaro as administrator; if this continues, copy diagnostics for support.";
            }
            if (exception is IOException)
            {
                return "The connection to the local service was interrupted. Refresh status before trying again; a command may already have been saved. If this continues, copy diagnostics for support.";
            }
            return SafeMessage(exception.Message);
        }

        /// <summary>
        /// Builds the report for a local failure. When the command was sent it reuses the last
        /// transport diagnostic if it belongs to the same command, otherwise it synthesizes one; a
        /// transport "success" is rewritten as uncertain because something failed after the reply.
        /// Example: configure succeeded but returned no folders, giving
        /// "local_saved_state_unconfirmed" with the same request id.
        /// </summary>
        private ServiceCommandDiagnostic LocalCommandReport(
            Exception exception,
            string command,
            bool sent)
        {
            ServiceCommandDiagnostic transport = sent
                ? compositionRoot.LastCommandDiagnostic : null;
            // When the command was never sent the synthesized report says "validation", "failure"
            // and "unchanged"; when it was sent it says "unknown", "uncertain" and "unconfirmed".
            if (transport == null || transport.Command != command)
            {
                transport = new ServiceCommandDiagnostic {
                    TimestampUtc = DateTime.UtcNow, Command = command,
                    ErrorCode = ControlFailureCode(exception),
                    NativeErrorCode = ServiceFailureDiagnostics.GetNativeErrorCode(exception),
                    Stage = sent ? "unknown" : "validation", Outcome = sent ? "uncertain" : "failure",
                    SettingsState = sent ? "unconfirmed" : "unchanged" };
            }
            if (transport.Outcome == "success")
            {
                transport = new ServiceCommandDiagnostic {
                    RequestId = transport.RequestId, TimestampUtc = DateTime.UtcNow, Command = command,
                    ErrorCode = "local_saved_state_unconfirmed", Stage = "status_refresh",
                    Outcome = "uncertain", SettingsState = "unconfirmed" };
            }
            return transport;
        }

        /// <summary>
        /// The form's own validation messages are shown word for word, and any other failure is
        /// explained from the report. These literals must match the texts thrown in
        /// ApplyFoldersAsync and SaveNetworkLoginsAsync exactly, or those messages fall through to
        /// the generic explanation.
        /// </summary>
        private static string LocalValidationExplanation(Exception exception, ServiceCommandDiagnostic report)
        {
            string message = exception.Message;
            bool networkValidation = message == "Windows sign-in access is not ready. Wait for it to connect or select Retry."
                || message == "Save a network login for the selected folders, then check and apply them."
                || message == "Save the replacement network login before checking and applying folders."
                || message == "Choose a network folder before saving its login."
                || message == "Enter the account and password for each network login that has not been saved.";
            return networkValidation ? exception.Message
                : CommandDiagnosticPresentation.FailureExplanation(report);
        }

        /// <summary>
        /// Assembles the support text from version numbers, state tokens and flags; free-form
        /// status values pass through DiagnosticToken or DiagnosticVersion, and absent status
        /// values read "none" or "unavailable".
        /// </summary>
        private string BuildDiagnostics()
        {
            return new StringBuilder("Caldaro diagnostics").AppendLine()
                .AppendLine("Application: " + typeof(MainForm).Assembly.GetName().Version)
                .AppendLine("Service: " + DiagnosticVersion(currentStatus?.ServiceExecutableVersion))
                .AppendLine("Core: " + DiagnosticVersion(currentStatus?.LoadedCoreVersion))
                .AppendLine("Service state: " + DiagnosticToken(currentStatus?.ServiceState))
                .AppendLine("Processing ready: " + (currentStatus?.ProcessingReady.ToString() ?? "unavailable"))
                .AppendLine("Enabled: " + (currentStatus?.Enabled.ToString() ?? "unavailable"))
                .AppendLine("Activation: " + DiagnosticToken(currentStatus?.ActivationState))
                .AppendLine("Service code: " + DiagnosticToken(currentStatus?.ErrorCode))
                .AppendLine("Activation code: " + DiagnosticToken(currentStatus?.ActivationErrorCode))
                .AppendLine("Address refresh code: " + DiagnosticToken(currentStatus?.EndpointDirectoryErrorCode))
                .AppendLine("Last command code: " + DiagnosticToken(lastCommandErrorCode))
                .AppendLine("Windows sign-in connection: " + windowsSessionState)
                .AppendLine("Windows sign-in launch pending: " + (!windowsSessionConnection.CanRetry))
                .AppendLine("Folder check pending: " + folderOperationInProgress)
                .AppendLine("Login save pending: " + networkLoginSaveInProgress)
                .AppendLine("Other command pending: " + operationInProgress)
                .AppendLine(lastCommandPresentation?.CopyText(false) ?? string.Empty)
                .AppendLine(currentStatus?.LastCommandDiagnostic == null
                    ? string.Empty : CommandDiagnosticPresentation.Create("Last service command",
                        "Service-reported command state.", false, currentStatus.LastCommandDiagnostic,
                        currentStatus.ServiceExecutableVersion, currentStatus.LoadedCoreVersion, null, null).CopyText(false))
                .ToString();
        }

        /// <summary>
        /// Keeps a value only if it is 1 to 80 characters of ASCII letters, digits, underscore or
        /// hyphen: null or empty gives "none", "access_rejected" is kept, and anything containing a
        /// space, slash or colon becomes "unavailable".
        /// </summary>
        private static string DiagnosticToken(string value)
        {
            return string.IsNullOrEmpty(value) ? "none"
                : (value.Length <= 80 && value.All(character =>
                    (character >= 'a' && character <= 'z')
                    || (character >= 'A' && character <= 'Z')
                    || (character >= '0' && character <= '9') || character == '_'
                    || character == '-') ? value : "unavailable");
        }

        /// <summary>
        /// Accepts only text that Version.TryParse reads, so null or free text becomes
        /// "unavailable" and "2.1.0" round-trips as "2.1.0".
        /// </summary>
        private static string DiagnosticVersion(string value)
        {
            Version version;
            return Version.TryParse(value, out version) ? version.ToString() : "unavailable";
        }

        /// <summary>
        /// Clipboard.SetText throws ExternalException when another process holds the clipboard,
        /// which is reported as busy so the user can retry.
        /// </summary>
        private void CopyDiagnostics()
        {
            try
            {
                Clipboard.SetText(BuildDiagnostics());
                SetCommandFeedback("Diagnostics copied: versions, service state and error codes. Accounts, paths, jobs and credentials are excluded.", false);
            }
            catch (ExternalException)
            {
                SetCommandFeedback("The clipboard is busy. Try Copy diagnostics again.", true);
            }
        }

        /// <summary>
        /// Disposes the components container when there is one; fonts created by the theme methods
        /// are disposed through Disposed handlers instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Creates the controls with a fixed-position layout; ApplyBranding later moves many of
        /// them into table layouts and disposes the ones it leaves behind.
        /// </summary>
        private void InitializeComponent()
        {
            this.prototypeLabel = new System.Windows.Forms.Label();
            this.inputFolderLabel = new System.Windows.Forms.Label();
            this.inputFolderTextBox = new System.Windows.Forms.TextBox();
            this.browseInputButton = new System.Windows.Forms.Button();
            this.outputFolderLabel = new System.Windows.Forms.Label();
            this.outputFolderTextBox = new System.Windows.Forms.TextBox();
            this.browseOutputButton = new System.Windows.Forms.Button();
            this.endpointLabel = new System.Windows.Forms.Label();
            this.endpointTextBox = new System.Windows.Forms.TextBox();
            this.siteKeyLabel = new System.Windows.Forms.Label();
            this.siteKeyTextBox = new System.Windows.Forms.TextBox();
            this.enabledCheckBox = new System.Windows.Forms.CheckBox();
            this.allowInsecureHttpCheckBox = new System.Windows.Forms.CheckBox();
            this.saveButton = new System.Windows.Forms.Button();
            this.startButton = new System.Windows.Forms.Button();
            this.stopButton = new System.Windows.Forms.Button();
            this.refreshButton = new System.Windows.Forms.Button();
            this.stateLabel = new System.Windows.Forms.Label();
            this.stateValueLabel = new System.Windows.Forms.Label();
            this.notificationLabel = new System.Windows.Forms.Label();
            this.statusSummaryPanel = new System.Windows.Forms.Panel();
            this.processingIndicatorLabel = new System.Windows.Forms.Label();
            this.serverIndicatorLabel = new System.Windows.Forms.Label();
            this.queueIndicatorLabel = new System.Windows.Forms.Label();
            this.credentialIndicatorLabel = new System.Windows.Forms.Label();
            this.activityLabel = new System.Windows.Forms.Label();
            this.activityListView = new System.Windows.Forms.ListView();
            this.timeColumn = new System.Windows.Forms.ColumnHeader();
            this.severityColumn = new System.Windows.Forms.ColumnHeader();
            this.jobColumn = new System.Windows.Forms.ColumnHeader();
            this.statusColumn = new System.Windows.Forms.ColumnHeader();
            this.messageColumn = new System.Windows.Forms.ColumnHeader();
            this.statusSummaryPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // prototypeLabel
            // 
            this.prototypeLabel.AutoSize = true;
            this.prototypeLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.prototypeLabel.ForeColor = System.Drawing.Color.DarkBlue;
            this.prototypeLabel.Location = new System.Drawing.Point(18, 15);
            this.prototypeLabel.Name = "prototypeLabel";
            this.prototypeLabel.Size = new System.Drawing.Size(668, 15);
            this.prototypeLabel.TabIndex = 0;
            this.prototypeLabel.Text = "LDS design client · Processing continues when this window closes.";
            // 
            // inputFolderLabel
            // 
            this.inputFolderLabel.AutoSize = true;
            this.inputFolderLabel.Location = new System.Drawing.Point(18, 47);
            this.inputFolderLabel.Name = "inputFolderLabel";
            this.inputFolderLabel.Size = new System.Drawing.Size(69, 15);
            this.inputFolderLabel.TabIndex = 1;
            this.inputFolderLabel.Text = "Input folder";
            // 
            // inputFolderTextBox
            // 
            this.inputFolderTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.inputFolderTextBox.Location = new System.Drawing.Point(151, 44);
            this.inputFolderTextBox.Name = "inputFolderTextBox";
            this.inputFolderTextBox.Size = new System.Drawing.Size(645, 23);
            this.inputFolderTextBox.TabIndex = 2;
            // 
            // browseInputButton
            // 
            this.browseInputButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.browseInputButton.Location = new System.Drawing.Point(808, 43);
            this.browseInputButton.Name = "browseInputButton";
            this.browseInputButton.Size = new System.Drawing.Size(90, 25);
            this.browseInputButton.TabIndex = 3;
            this.browseInputButton.Text = "Browse…";
            this.browseInputButton.UseVisualStyleBackColor = true;
            this.browseInputButton.Click += new System.EventHandler(this.BrowseInputButton_Click);
            // 
            // outputFolderLabel
            // 
            this.outputFolderLabel.AutoSize = true;
            this.outputFolderLabel.Location = new System.Drawing.Point(18, 81);
            this.outputFolderLabel.Name = "outputFolderLabel";
            this.outputFolderLabel.Size = new System.Drawing.Size(78, 15);
            this.outputFolderLabel.TabIndex = 4;
            this.outputFolderLabel.Text = "Output folder";
            // 
            // outputFolderTextBox
            // 
            this.outputFolderTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.outputFolderTextBox.Location = new System.Drawing.Point(151, 78);
            this.outputFolderTextBox.Name = "outputFolderTextBox";
            this.outputFolderTextBox.Size = new System.Drawing.Size(645, 23);
            this.outputFolderTextBox.TabIndex = 5;
            // 
            // browseOutputButton
            // 
            this.browseOutputButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.browseOutputButton.Location = new System.Drawing.Point(808, 77);
            this.browseOutputButton.Name = "browseOutputButton";
            this.browseOutputButton.Size = new System.Drawing.Size(90, 25);
            this.browseOutputButton.TabIndex = 6;
            this.browseOutputButton.Text = "Browse…";
            this.browseOutputButton.UseVisualStyleBackColor = true;
            this.browseOutputButton.Click += new System.EventHandler(this.BrowseOutputButton_Click);
            // 
            // endpointLabel
            // 
            this.endpointLabel.AutoSize = true;
            this.endpointLabel.Location = new System.Drawing.Point(18, 115);
            this.endpointLabel.Name = "endpointLabel";
            this.endpointLabel.Size = new System.Drawing.Size(119, 15);
            this.endpointLabel.TabIndex = 7;
            this.endpointLabel.Text = "Endpoints (in order)";
            // 
            // endpointTextBox
            // 
            this.endpointTextBox.AcceptsReturn = true;
            this.endpointTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.endpointTextBox.Location = new System.Drawing.Point(151, 112);
            this.endpointTextBox.Multiline = true;
            this.endpointTextBox.Name = "endpointTextBox";
            this.endpointTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.endpointTextBox.Size = new System.Drawing.Size(747, 52);
            this.endpointTextBox.TabIndex = 8;
            // 
            // siteKeyLabel
            // 
            this.siteKeyLabel.AutoSize = true;
            this.siteKeyLabel.Location = new System.Drawing.Point(18, 180);
            this.siteKeyLabel.Name = "siteKeyLabel";
            this.siteKeyLabel.Size = new System.Drawing.Size(120, 15);
            this.siteKeyLabel.TabIndex = 9;
            this.siteKeyLabel.Text = "Replacement site key";
            // 
            // siteKeyTextBox
            // 
            this.siteKeyTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.siteKeyTextBox.Location = new System.Drawing.Point(151, 177);
            this.siteKeyTextBox.Name = "siteKeyTextBox";
            this.siteKeyTextBox.Size = new System.Drawing.Size(747, 23);
            this.siteKeyTextBox.TabIndex = 10;
            this.siteKeyTextBox.UseSystemPasswordChar = true;
            // 
            // enabledCheckBox
            // 
            this.enabledCheckBox.AutoSize = true;
            this.enabledCheckBox.Location = new System.Drawing.Point(151, 214);
            this.enabledCheckBox.Name = "enabledCheckBox";
            this.enabledCheckBox.Size = new System.Drawing.Size(192, 19);
            this.enabledCheckBox.TabIndex = 11;
            this.enabledCheckBox.Text = "Enable unattended processing";
            this.enabledCheckBox.UseVisualStyleBackColor = true;
            // 
            // allowInsecureHttpCheckBox
            // 
            this.allowInsecureHttpCheckBox.AutoSize = true;
            this.allowInsecureHttpCheckBox.Location = new System.Drawing.Point(370, 214);
            this.allowInsecureHttpCheckBox.Name = "allowInsecureHttpCheckBox";
            this.allowInsecureHttpCheckBox.Size = new System.Drawing.Size(323, 19);
            this.allowInsecureHttpCheckBox.TabIndex = 12;
            this.allowInsecureHttpCheckBox.Text = "Allow insecure HTTP for any endpoint (testing only)";
            this.allowInsecureHttpCheckBox.UseVisualStyleBackColor = true;
            // 
            // saveButton
            // 
            this.saveButton.Location = new System.Drawing.Point(151, 247);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(90, 30);
            this.saveButton.TabIndex = 13;
            this.saveButton.Text = "Save";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new System.EventHandler(this.SaveButton_Click);
            // 
            // startButton
            // 
            this.startButton.Location = new System.Drawing.Point(351, 247);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(90, 30);
            this.startButton.TabIndex = 15;
            this.startButton.Text = "Enable";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler(this.StartButton_Click);
            // 
            // stopButton
            // 
            this.stopButton.Location = new System.Drawing.Point(451, 247);
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size(90, 30);
            this.stopButton.TabIndex = 16;
            this.stopButton.Text = "Disable";
            this.stopButton.UseVisualStyleBackColor = true;
            this.stopButton.Click += new System.EventHandler(this.StopButton_Click);
            // 
            // refreshButton
            // 
            this.refreshButton.Location = new System.Drawing.Point(251, 247);
            this.refreshButton.Name = "refreshButton";
            this.refreshButton.Size = new System.Drawing.Size(90, 30);
            this.refreshButton.TabIndex = 14;
            this.refreshButton.Text = "Refresh";
            this.refreshButton.UseVisualStyleBackColor = true;
            this.refreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // stateLabel
            // 
            this.stateLabel.AutoSize = true;
            this.stateLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.stateLabel.Location = new System.Drawing.Point(18, 302);
            this.stateLabel.Name = "stateLabel";
            this.stateLabel.Size = new System.Drawing.Size(81, 15);
            this.stateLabel.TabIndex = 18;
            this.stateLabel.Text = "Service state:";
            // 
            // stateValueLabel
            // 
            this.stateValueLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.stateValueLabel.AutoEllipsis = true;
            this.stateValueLabel.Location = new System.Drawing.Point(105, 302);
            this.stateValueLabel.Name = "stateValueLabel";
            this.stateValueLabel.Size = new System.Drawing.Size(793, 18);
            this.stateValueLabel.TabIndex = 19;
            this.stateValueLabel.Text = "Connecting to service…";
            // 
            // notificationLabel
            // 
            this.notificationLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.notificationLabel.AutoEllipsis = true;
            this.notificationLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.notificationLabel.Location = new System.Drawing.Point(21, 326);
            this.notificationLabel.Name = "notificationLabel";
            this.notificationLabel.Size = new System.Drawing.Size(877, 34);
            this.notificationLabel.TabIndex = 20;
            // 
            // statusSummaryPanel
            // 
            this.statusSummaryPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.statusSummaryPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.statusSummaryPanel.Controls.Add(this.credentialIndicatorLabel);
            this.statusSummaryPanel.Controls.Add(this.queueIndicatorLabel);
            this.statusSummaryPanel.Controls.Add(this.serverIndicatorLabel);
            this.statusSummaryPanel.Controls.Add(this.processingIndicatorLabel);
            this.statusSummaryPanel.Location = new System.Drawing.Point(21, 366);
            this.statusSummaryPanel.Name = "statusSummaryPanel";
            this.statusSummaryPanel.Size = new System.Drawing.Size(877, 108);
            this.statusSummaryPanel.TabIndex = 21;
            // 
            // processingIndicatorLabel
            // 
            this.processingIndicatorLabel.AutoEllipsis = true;
            this.processingIndicatorLabel.Location = new System.Drawing.Point(10, 10);
            this.processingIndicatorLabel.Name = "processingIndicatorLabel";
            this.processingIndicatorLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.processingIndicatorLabel.Size = new System.Drawing.Size(854, 20);
            this.processingIndicatorLabel.TabIndex = 0;
            this.processingIndicatorLabel.Text = "Processing: Connecting…";
            // 
            // serverIndicatorLabel
            // 
            this.serverIndicatorLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.serverIndicatorLabel.AutoEllipsis = true;
            this.serverIndicatorLabel.Location = new System.Drawing.Point(10, 34);
            this.serverIndicatorLabel.Name = "serverIndicatorLabel";
            this.serverIndicatorLabel.Size = new System.Drawing.Size(854, 20);
            this.serverIndicatorLabel.TabIndex = 1;
            this.serverIndicatorLabel.Text = "Server: Connecting…";
            // 
            // queueIndicatorLabel
            // 
            this.queueIndicatorLabel.AutoEllipsis = true;
            this.queueIndicatorLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.queueIndicatorLabel.Location = new System.Drawing.Point(10, 58);
            this.queueIndicatorLabel.Name = "queueIndicatorLabel";
            this.queueIndicatorLabel.Size = new System.Drawing.Size(854, 20);
            this.queueIndicatorLabel.TabIndex = 2;
            this.queueIndicatorLabel.Text = "Queue: Loading…";
            // 
            // credentialIndicatorLabel
            // 
            this.credentialIndicatorLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.credentialIndicatorLabel.AutoEllipsis = true;
            this.credentialIndicatorLabel.Location = new System.Drawing.Point(10, 82);
            this.credentialIndicatorLabel.Name = "credentialIndicatorLabel";
            this.credentialIndicatorLabel.Size = new System.Drawing.Size(854, 20);
            this.credentialIndicatorLabel.TabIndex = 3;
            this.credentialIndicatorLabel.Text = "Credential: Loading…";
            // 
            // activityLabel
            // 
            this.activityLabel.AutoSize = true;
            this.activityLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.activityLabel.Location = new System.Drawing.Point(18, 488);
            this.activityLabel.Name = "activityLabel";
            this.activityLabel.Size = new System.Drawing.Size(96, 15);
            this.activityLabel.TabIndex = 22;
            this.activityLabel.Text = "Recent service activity";
            // 
            // activityListView
            // 
            this.activityListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.activityListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.timeColumn,
            this.severityColumn,
            this.jobColumn,
            this.statusColumn,
            this.messageColumn});
            this.activityListView.FullRowSelect = true;
            this.activityListView.GridLines = true;
            this.activityListView.HideSelection = false;
            this.activityListView.Location = new System.Drawing.Point(21, 511);
            this.activityListView.MultiSelect = false;
            this.activityListView.Name = "activityListView";
            this.activityListView.Size = new System.Drawing.Size(877, 227);
            this.activityListView.TabIndex = 23;
            this.activityListView.UseCompatibleStateImageBehavior = false;
            this.activityListView.View = System.Windows.Forms.View.Details;
            // 
            // timeColumn
            // 
            this.timeColumn.Text = "Observed";
            this.timeColumn.Width = 130;
            // 
            // severityColumn
            // 
            this.severityColumn.Text = "Severity";
            this.severityColumn.Width = 75;
            // 
            // jobColumn
            // 
            this.jobColumn.Text = "Job ID";
            this.jobColumn.Width = 235;
            // 
            // statusColumn
            // 
            this.statusColumn.Text = "Status";
            this.statusColumn.Width = 145;
            // 
            // messageColumn
            // 
            this.messageColumn.Text = "Message";
            this.messageColumn.Width = 270;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(920, 760);
            this.DoubleBuffered = true;
            this.Controls.Add(this.activityListView);
            this.Controls.Add(this.activityLabel);
            this.Controls.Add(this.statusSummaryPanel);
            this.Controls.Add(this.notificationLabel);
            this.Controls.Add(this.stateValueLabel);
            this.Controls.Add(this.stateLabel);
            this.Controls.Add(this.refreshButton);
            this.Controls.Add(this.stopButton);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.allowInsecureHttpCheckBox);
            this.Controls.Add(this.enabledCheckBox);
            this.Controls.Add(this.siteKeyTextBox);
            this.Controls.Add(this.siteKeyLabel);
            this.Controls.Add(this.endpointTextBox);
            this.Controls.Add(this.endpointLabel);
            this.Controls.Add(this.browseOutputButton);
            this.Controls.Add(this.outputFolderTextBox);
            this.Controls.Add(this.outputFolderLabel);
            this.Controls.Add(this.browseInputButton);
            this.Controls.Add(this.inputFolderTextBox);
            this.Controls.Add(this.inputFolderLabel);
            this.Controls.Add(this.prototypeLabel);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.MinimumSize = new System.Drawing.Size(800, 680);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Caldaro Platform V1 Configuration and Status";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.statusSummaryPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Builds the jobs page header, filter row, feedback label, grid and paging row; grid
        /// clicks open details or retry a job, and filter or search changes reset to the first page
        /// before history is read again.
        /// </summary>
        private void AddRecentJobsSection(TableLayoutPanel content)
        {
            TableLayoutPanel section = NewTable(2);
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            section.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            section.Controls.Add(Heading("Jobs", 20), 0, 0);
            FlowLayoutPanel buttons = NewActions();
            buttons.Anchor = AnchorStyles.Right;
            openInputButton = new Button { Text = "Open input" };
            openOutputButton = new Button { Text = "Open output" };
            openArchiveButton = new Button { Text = "Open archive" };
            // The lambdas read the saved paths when clicked, not when created, so they always open
            // the currently confirmed folder.
            openInputButton.Click += (sender, args) => OpenFolder(savedInputFolder);
            openOutputButton.Click += (sender, args) => OpenFolder(savedOutputFolder);
            // With no saved input the path is null, so OpenFolder shows its "not available yet"
            // message.
            openArchiveButton.Click += (sender, args) => OpenFolder(
                string.IsNullOrWhiteSpace(savedInputFolder) ? null : Path.Combine(savedInputFolder, "archive"));
            // The refresh button from InitializeComponent is reused here, keeping its
            // RefreshButton_Click handler.
            refreshButton.Text = "Refresh";
            buttons.Controls.AddRange(new Control[] { openInputButton, openOutputButton, openArchiveButton, refreshButton });
            section.Controls.Add(buttons, 1, 0);
            AddSection(content, section);

            FlowLayoutPanel filters = NewActions();
            filters.Margin = new Padding(0, 0, 0, 12);
            filters.Controls.Add(new Label { Text = "Show", AutoSize = true, Margin = new Padding(0, 6, 10, 0) });
            jobFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, AccessibleName = "Job filter" };
            // Index 1 ("Needs attention") becomes AttentionOnly in the history query.
            jobFilter.Items.AddRange(new object[] { "All jobs", "Needs attention" });
            jobFilter.SelectedIndex = 0;
            jobSearch = new TextBox { Width = 240, MaxLength = 64, AccessibleName = "Search JOB number" };
            filters.Controls.Add(jobFilter);
            filters.Controls.Add(new Label { Text = "Search JOB", AutoSize = true, Margin = new Padding(20, 6, 10, 0) });
            filters.Controls.Add(jobSearch);
            AddSection(content, filters);
            jobActionFeedback = new Label { AutoSize = true, Visible = false, Margin = new Padding(0, 0, 0, 10),
                AccessibleName = "Job action feedback" };
            AddSection(content, jobActionFeedback);
            // Search changes wait 300 ms of quiet before a refresh, so typing a job number sends
            // one request instead of one per keystroke.
            searchTimer.Interval = 300;
            // Stopping first makes each pause fire exactly one refresh.
            searchTimer.Tick += async (sender, args) => { searchTimer.Stop(); await RefreshHistoryAsync(); };
            jobSearch.TextChanged += (sender, args) =>
            {
                // Resetting the page bumps historyGeneration, so a reply in flight for the
                // previous search is discarded and queried again with the new text.
                ResetJobPage();
                searchTimer.Stop();
                searchTimer.Start();
            };
            // The filter change refreshes at once, without the search debounce.
            jobFilter.SelectedIndexChanged += async (sender, args) =>
            {
                ResetJobPage();
                await RefreshHistoryAsync();
            };

            jobsGrid = new JobsTable
            {
                Dock = DockStyle.Fill, Height = 260, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
                MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = BrandTheme.Surface, BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = BrandTheme.Border, EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 38,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                AllowUserToResizeColumns = true,
                AccessibleName = "Jobs with original prescription, warnings and per-row Details buttons"
            };
            jobsGrid.RowTemplate.Height = 42;
            jobsGrid.DefaultCellStyle.Padding = new Padding(4);
            jobsGrid.DefaultCellStyle.SelectionBackColor = BrandTheme.Selection;
            jobsGrid.DefaultCellStyle.SelectionForeColor = SystemInformation.HighContrast
                ? SystemColors.HighlightText : BrandTheme.Text;
            jobsGrid.DefaultCellStyle.ForeColor = BrandTheme.Text;
            jobsGrid.ColumnHeadersDefaultCellStyle.BackColor = BrandTheme.Surface;
            jobsGrid.ColumnHeadersDefaultCellStyle.ForeColor = BrandTheme.SecondaryText;
            jobsGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = BrandTheme.Surface;
            jobsGrid.ColumnHeadersDefaultCellStyle.SelectionForeColor = BrandTheme.Text;
            jobsGrid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 4, 8, 4);
            // Each column's Name is its header string, but the messages column displays "Messages"
            // and is addressed by "Warnings / messages" in UpdateJobRows. Minimum widths: Rx 180,
            // Received 100, messages 120, Status 82, JOB 86.
            foreach (string header in new[] { "JOB", "Received", "Status", "Right Rx", "Left Rx", "Warnings / messages" })
            {
                jobsGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header == "Warnings / messages" ? "Messages" : header, Name = header,
                    MinimumWidth = header.Contains("Rx") ? 180 : header == "Received" ? 100 : header == "Warnings / messages" ? 120 : header == "Status" ? 82 : 86,
                    FillWeight = header == "Warnings / messages" ? 175 : header.Contains("Rx") ? 155 : 100,
                    SortMode = DataGridViewColumnSortMode.NotSortable });
            }
            // The link settings are made once the column belongs to the grid: Mono's link setters
            // need the grid.
            DataGridViewLinkColumn detailsColumn = new DataGridViewLinkColumn { HeaderText = string.Empty, Name = "Details",
                MinimumWidth = 72, FillWeight = 48 };
            // The remaining link settings below depend on this Add having run first.
            jobsGrid.Columns.Add(detailsColumn);
            detailsColumn.Text = "Details";
            detailsColumn.UseColumnTextForLinkValue = true;
            detailsColumn.TrackVisitedState = false; detailsColumn.LinkColor = detailsColumn.ActiveLinkColor = BrandTheme.Attention;
            detailsColumn.LinkBehavior = LinkBehavior.HoverUnderline;
            // Rows that cannot be retried swap this button cell for an empty text cell in
            // UpdateJobRows.
            jobsGrid.Columns.Add(new DataGridViewButtonColumn { HeaderText = string.Empty, Name = "Retry",
                MinimumWidth = 62, FillWeight = 48, FlatStyle = FlatStyle.Flat });
            // The unscaled minimum width is stored in Tag so ApplyJobGridScale can rescale from
            // the original value at any DPI.
            foreach (DataGridViewColumn column in jobsGrid.Columns)
            {
                column.Tag = column.MinimumWidth;
            }
            // Row index -1 is the header row and is ignored; each row's Tag holds its job id Guid,
            // set in UpdateJobRows.
            jobsGrid.CellContentClick += async (sender, args) =>
            {
                // Retry acts only when the cell value is "Retry", because rows that cannot be
                // retried carry an empty text cell in that column.
                if (args.RowIndex >= 0 && args.ColumnIndex == jobsGrid.Columns["Details"].Index)
                {
                    await ShowJobDetailsAsync((Guid)jobsGrid.Rows[args.RowIndex].Tag);
                }
                else if (args.RowIndex >= 0 && args.ColumnIndex == jobsGrid.Columns["Retry"].Index
                    && Equals(jobsGrid.Rows[args.RowIndex].Cells[args.ColumnIndex].Value, "Retry"))
                {
                    await RetryJobAsync((Guid)jobsGrid.Rows[args.RowIndex].Tag);
                }
            };
            // Double-clicking any data column left of Details opens the details dialog; the link
            // and button columns keep their own click handling.
            jobsGrid.CellDoubleClick += async (sender, args) =>
            {
                if (args.RowIndex >= 0 && args.ColumnIndex < jobsGrid.Columns["Details"].Index)
                {
                    await ShowJobDetailsAsync((Guid)jobsGrid.Rows[args.RowIndex].Tag);
                }
            };
            AddSection(content, jobsGrid);
            jobsGrid.Dock = DockStyle.Fill;
            // Gives the grid's row the remaining height, so the grid grows with the window.
            content.RowStyles[content.RowCount - 1] = new RowStyle(SizeType.Percent, 100f);

            // The activity toggle is later added to this same row, so AddActivitySection must run
            // after this method.
            FlowLayoutPanel paging = NewActions();
            jobPagingActions = paging;
            paging.Margin = new Padding(0, 12, 0, 0);
            previousJobsButton = new Button { Text = "Previous" };
            nextJobsButton = new Button { Text = "Next" };
            jobPageLabel = new Label { Text = "Loading jobs…", AutoSize = true,
                Margin = new Padding(0, 8, 12, 0) };
            // Previous is clamped at zero. Next adds a page without checking the end;
            // RefreshHistoryAsync adopts the offset the service returns.
            previousJobsButton.Click += async (sender, args) =>
            { jobOffset = Math.Max(0, jobOffset - ServiceHistoryQuery.JobPageSize); historyGeneration++; resetJobScroll = true; await RefreshHistoryAsync(); };
            nextJobsButton.Click += async (sender, args) =>
            { jobOffset += ServiceHistoryQuery.JobPageSize; historyGeneration++; resetJobScroll = true; await RefreshHistoryAsync(); };
            paging.Controls.Add(previousJobsButton);
            paging.Controls.Add(nextJobsButton);
            paging.Controls.Add(jobPageLabel);
            AddSection(content, paging);
            // A fixed footnote explaining what the Rx columns contain and which jobs stay listed.
            AddSection(content, new Label
            {
                Text = "Completed: last 24 hours  ·  Unfinished jobs stay visible  ·  Rx: SPH / CYL × AX / ADD",
                AutoSize = true, ForeColor = BrandTheme.SecondaryText, Margin = new Padding(0, 4, 0, 6)
            });
        }

        /// <summary>
        /// Adds a collapsible activity list below the jobs grid and puts its toggle into the jobs
        /// paging row; the list from InitializeComponent is reused with new column widths. Activity
        /// is requested only while the section is expanded.
        /// </summary>
        private void AddActivitySection(TableLayoutPanel content)
        {
            Button toggle = new Button {
                Text = "Show activity", AccessibleName = "Show or hide service activity from the last 24 hours" };
            // jobPagingActions exists only after AddRecentJobsSection, which sets the required
            // call order.
            jobPagingActions.Controls.Add(toggle);
            toggle.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            activitySection = NewTable(1);
            activitySection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            activitySection.Visible = false;
            activityListView.Dock = DockStyle.Fill;
            activityListView.Height = 150;
            activityListView.GridLines = false;
            jobColumn.Text = "JOB"; jobColumn.Width = 150; messageColumn.Width = 420;
            AddSection(activitySection, activityListView);
            // The list gets a fixed 150-pixel row so expanding it does not shrink the jobs grid's
            // share unpredictably.
            activitySection.RowStyles[activitySection.RowCount - 1] =
                new RowStyle(SizeType.Absolute, 150);
            FlowLayoutPanel navigation = NewActions();
            previousActivityButton = new Button { Text = "Previous" };
            nextActivityButton = new Button { Text = "Next" };
            activityPageLabel = new Label { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            // Previous clamps at zero; both buttons bump historyGeneration and rely on the
            // service's returned offset for the final position.
            previousActivityButton.Click += async (sender, args) =>
            { activityOffset = Math.Max(0, activityOffset - ServiceHistoryQuery.ActivityPageSize); historyGeneration++; await RefreshHistoryAsync(); };
            nextActivityButton.Click += async (sender, args) =>
            { activityOffset += ServiceHistoryQuery.ActivityPageSize; historyGeneration++; await RefreshHistoryAsync(); };
            navigation.Controls.Add(previousActivityButton);
            navigation.Controls.Add(nextActivityButton);
            navigation.Controls.Add(activityPageLabel);
            AddSection(activitySection, navigation);
            AddSection(content, activitySection);
            toggle.Click += async (sender, args) =>
            {
                activityExpanded = !activityExpanded;
                activitySection.Visible = activityExpanded;
                toggle.Text = activityExpanded ? "Hide activity" : "Show activity";
                // Bumping the generation drops any reply that used the old activity setting;
                // collapsing does not refetch, and the next refresh omits activity.
                historyGeneration++;
                if (activityExpanded) { await RefreshHistoryAsync(); }
            };
        }

        /// <summary>
        /// Returns jobs to the first page and scrolls to the top, and invalidates any history reply
        /// in flight.
        /// </summary>
        private void ResetJobPage()
        {
            jobOffset = 0;
            historyGeneration++;
            resetJobScroll = true;
        }

        /// <summary>
        /// Reads one page of jobs and, when expanded, activity for the current filter, search and
        /// offsets. It is skipped while another history read or any command runs, or while the
        /// service is not ready; if the query changed during the await, the reply is dropped and
        /// the method runs again.
        /// </summary>
        private async Task RefreshHistoryAsync()
        {
            if (historyRefreshInProgress || operationInProgress || currentStatus == null
                || !currentStatus.ProcessingReady || formCancellation.IsCancellationRequested)
            {
                return;
            }
            // Both counters are snapshot, so a query change or a command during the await drops
            // the reply.
            int generation = historyGeneration;
            int command = commandGeneration;
            historyRefreshInProgress = true;
            try
            {
                ServiceControlResponse response = await compositionRoot.GetHistoryAsync(
                    new ServiceHistoryQuery
                    {
                        JobOffset = jobOffset,
                        ActivityOffset = activityOffset,
                        AttentionOnly = jobFilter.SelectedIndex == 1,
                        Search = jobSearch.Text.Trim(),
                        IncludeActivity = activityExpanded
                    }, formCancellation.Token);
                if (generation != historyGeneration || command != commandGeneration
                    || IsDisposed || formCancellation.IsCancellationRequested)
                {
                    return;
                }
                // A failed reply only updates the page label; the grid keeps the last received
                // page.
                if (!response.Success || response.History == null)
                {
                    SetIndicator(jobPageLabel, response.ErrorMessage ?? "History is unavailable",
                        BrandTheme.Attention);
                    return;
                }
                ServiceHistoryProjection history = response.History;
                // The service's offset is adopted, so a Next past the end lands wherever the
                // service places it.
                jobOffset = history.JobOffset;
                jobCount = history.JobCount;
                UpdateJobRows(history.Jobs);
                SetIndicator(jobPageLabel, PageText(jobOffset, history.Jobs.Length, jobCount, "jobs"),
                    BrandTheme.SecondaryText);
                // Activity state is only written when activity was requested, so collapsing keeps
                // the last activity offset.
                if (activityExpanded)
                {
                    activityOffset = history.ActivityOffset;
                    activityCount = history.ActivityCount;
                    UpdateActivityRows(history.Activity);
                    SetIndicator(activityPageLabel, PageText(activityOffset, history.Activity.Length,
                        activityCount, "events") + (history.ActivityUnavailable
                        ? " · Some activity or expiry is unavailable" : " · Last 24 hours"),
                        history.ActivityUnavailable ? BrandTheme.Attention : BrandTheme.SecondaryText);
                }
            }
            catch (OperationCanceledException) when (formCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (IsControlFailure(exception))
            {
                if (generation == historyGeneration && !IsDisposed)
                {
                    SetIndicator(jobPageLabel,
                        "History could not be refreshed; showing the last received page",
                        BrandTheme.Attention);
                }
            }
            finally
            {
                historyRefreshInProgress = false;
                if (!IsDisposed)
                {
                    UpdateHistoryControls();
                }
            }
            // A Next click or search change made while this call ran was skipped by the
            // in-progress guard; the bumped generation is picked up here by one more call. A
            // changed commandGeneration alone does not trigger it.
            if (generation != historyGeneration && !formCancellation.IsCancellationRequested)
            {
                await RefreshHistoryAsync();
            }
        }

        /// <summary>
        /// Shows a one-based range, for example offset 30 with 15 rows and a total of 45 gives
        /// "31–45 of 45 jobs"; a total of zero gives "No matching jobs".
        /// </summary>
        private static string PageText(int offset, int count, int total, string noun)
        {
            return total == 0 ? "No matching " + noun
                : (offset + 1) + "–" + (offset + count) + " of " + total + " " + noun;
        }

        /// <summary>
        /// Paging buttons are enabled only when ready and no history read is running; the grid
        /// stays enabled during history reads but not during commands.
        /// </summary>
        private void UpdateHistoryControls()
        {
            // The paging buttons are created in ApplyBranding, and UpdateControls can run before
            // that.
            if (previousJobsButton == null)
            {
                return;
            }
            bool ready = currentStatus != null && currentStatus.ProcessingReady
                && !operationInProgress && !historyRefreshInProgress;
            previousJobsButton.Enabled = ready && jobOffset > 0;
            // The page sizes are the same steps the Previous and Next handlers use. Next is enabled
            // only while another full or partial page remains; for example, offset 30 with 60 jobs
            // leaves Next off.
            nextJobsButton.Enabled = ready && jobOffset + ServiceHistoryQuery.JobPageSize < jobCount;
            // Activity paging uses the same rule with its own page size and total.
            previousActivityButton.Enabled = ready && activityOffset > 0;
            nextActivityButton.Enabled = ready && activityOffset + ServiceHistoryQuery.ActivityPageSize < activityCount;
            jobsGrid.Enabled = currentStatus != null && currentStatus.ProcessingReady
                && !operationInProgress;
        }

        /// <summary>
        /// Rebuilds the grid from a history page only when something visible changed, so polls do
        /// not reset the selection or scroll. On a rebuild the selected job and the top visible job
        /// are found again by id, the horizontal scroll is kept, and resetJobScroll forces the
        /// first row and the top instead.
        /// </summary>
        private void UpdateJobRows(ServiceJobProjection[] jobs)
        {
            string[][] rows = jobs.Select(job => new[] { job.JobName ?? "JOB unavailable",
                job.AcceptedAtUtc.ToLocalTime().ToString("dd MMM  HH:mm",
                    CultureInfo.CurrentCulture),
                job.Status, FormatRx(job.Rx, "R"), FormatRx(job.Rx, "L"), FormatMessageCount(job) })
                .ToArray();
            // Unchanged means the same row count and, row by row, the same job id, the same Retry
            // value and the same text in the first six cells.
            bool unchanged = jobsGrid.Rows.Count == rows.Length && rows.Select((row, i) =>
                (Guid)jobsGrid.Rows[i].Tag == jobs[i].JobId && Equals(jobsGrid.Rows[i].Cells["Retry"].Value,
                    jobs[i].CanRetry ? "Retry" : string.Empty) && row.Select((value, j) =>
                        Equals(value, jobsGrid.Rows[i].Cells[j].Value)).All(equal => equal)).All(equal => equal);
            if (unchanged)
            {
                // The reset request is consumed even when nothing is redrawn, so it cannot affect
                // a later rebuild.
                resetJobScroll = false;
                return;
            }
            Guid? selected = jobsGrid.CurrentRow?.Tag as Guid?;
            int firstDisplayed = jobsGrid.FirstDisplayedScrollingRowIndex;
            // Mono reports row 0 as displayed even in an empty grid, so the index is checked too.
            Guid? topId = firstDisplayed < 0 || firstDisplayed >= jobsGrid.Rows.Count ? null : jobsGrid.Rows[firstDisplayed].Tag as Guid?;
            // Captured before Rows.Clear, which resets scrolling.
            int horizontalOffset = jobsGrid.HorizontalScrollingOffset;
            jobsGrid.SuspendLayout();
            try
            {
                jobsGrid.Rows.Clear();
                for (int i = 0; i < rows.Length; i++)
                {
                    DataGridViewRow row = jobsGrid.Rows[jobsGrid.Rows.Add(rows[i].Cast<object>().ToArray())];
                    row.Tag = jobs[i].JobId;
                    // Replacing the button cell with a text cell removes the button for jobs that
                    // cannot be retried; the empty value also makes the click handler ignore the
                    // cell.
                    if (!jobs[i].CanRetry) { row.Cells["Retry"] = new DataGridViewTextBoxCell(); }
                    row.Cells["Retry"].Value = jobs[i].CanRetry ? "Retry" : string.Empty;
                    row.Cells["Received"].Style.ForeColor = BrandTheme.SecondaryText;
                    row.Cells["Received"].ToolTipText = FormatActivityTime(jobs[i].AcceptedAtUtc);
                    // Successful jobs use the available color, "Failed" and "Needs review" the
                    // failure color, and every other status the attention color.
                    row.Cells["Status"].Style.ForeColor = jobs[i].Successful ? BrandTheme.Available
                        : jobs[i].Status == "Failed" || jobs[i].Status == "Needs review"
                            ? BrandTheme.Failure : BrandTheme.Attention;
                    // The tooltip repeats the message summary and adds the raw error code in
                    // parentheses when there is one.
                    row.Cells["Warnings / messages"].ToolTipText = FormatMessageCount(jobs[i])
                        + (jobs[i].ErrorCode == null ? string.Empty : " (" + jobs[i].ErrorCode + ")");
                }
                if (jobsGrid.Rows.Count > 0)
                {
                    // The previous selection is kept by job id when that job is still on the page;
                    // otherwise the first row becomes current.
                    DataGridViewRow selectedRow = resetJobScroll || selected == null ? null
                        : jobsGrid.Rows.Cast<DataGridViewRow>()
                            .FirstOrDefault(row => Equals(row.Tag, selected.Value));
                    jobsGrid.CurrentCell = (selectedRow ?? jobsGrid.Rows[0]).Cells[0];
                    DataGridViewRow topRow = resetJobScroll || topId == null ? null
                        : jobsGrid.Rows.Cast<DataGridViewRow>()
                            .FirstOrDefault(row => Equals(row.Tag, topId.Value));
                    // Without the old top row, the old index is clamped into range: first
                    // displayed 12 with only 5 new rows scrolls to row 4; with resetJobScroll it
                    // scrolls to row 0.
                    jobsGrid.FirstDisplayedScrollingRowIndex = topRow == null
                        ? (resetJobScroll ? 0 : Math.Min(Math.Max(0, firstDisplayed), jobsGrid.Rows.Count - 1))
                        : topRow.Index;
                    jobsGrid.HorizontalScrollingOffset = horizontalOffset;
                }
            }
            finally { resetJobScroll = false; jobsGrid.ResumeLayout(); }
        }

        /// <summary>
        /// Rebuilds the activity list only when some cell text differs; each item's Name is a key
        /// built from timestamp, job id, status and message, used to restore the selected item and
        /// the top item after the rebuild.
        /// </summary>
        private void UpdateActivityRows(ServiceActivityProjection[] activity)
        {
            string[][] rows = activity.Select(item => new[] {
                FormatActivityTime(item.TimestampUtc), item.Severity,
                item.JobName ?? (item.JobId.HasValue ? "JOB unavailable" : "—"), item.Status,
                item.Message }).ToArray();
            // Row count and every subitem text must match for the list to be left as it is.
            if (activityListView.Items.Count == rows.Length && rows.Select((row, i) =>
                row.SequenceEqual(activityListView.Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>()
                    .Select(cell => cell.Text))).All(same => same))
            {
                return;
            }
            string topItemName = activityListView.TopItem?.Name;
            string selectedName = activityListView.SelectedItems.Count == 0
                ? null : activityListView.SelectedItems[0].Name;
            activityListView.BeginUpdate();
            try
            {
                activityListView.Items.Clear();
                for (int i = 0; i < rows.Length; i++)
                {
                    ListViewItem item = new ListViewItem(rows[i]);
                    // The "o" round-trip timestamp format makes the key independent of the display
                    // format and culture.
                    item.Name = activity[i].TimestampUtc.ToString("o") + "|" + activity[i].JobId
                        + "|" + activity[i].Status + "|" + activity[i].Message;
                    // Warnings and errors use the attention color; other severities keep the
                    // list's default color.
                    if (activity[i].Severity == "Warning" || activity[i].Severity == "Error")
                    {
                        item.ForeColor = BrandTheme.Attention;
                    }
                    activityListView.Items.Add(item);
                    item.Selected = item.Name == selectedName;
                }
                // The scroll position is restored only if the former top item still exists in the
                // new page.
                if (topItemName != null && activityListView.Items.ContainsKey(topItemName))
                {
                    activityListView.TopItem = activityListView.Items[topItemName];
                }
            }
            finally { activityListView.EndUpdate(); }
        }

        /// <summary>
        /// Asks the service to retry a job under the same busy and generation rules as
        /// ExecuteAsync; on success the filter and page are reset so the new attempt appears at the
        /// start of the list.
        /// </summary>
        private async Task RetryJobAsync(Guid jobId)
        {
            if (operationInProgress || formCancellation.IsCancellationRequested)
            {
                return;
            }
            operationInProgress = true;
            commandGeneration++;
            UpdateControls();
            try
            {
                ServiceControlResponse response = await compositionRoot.RetryJobAsync(
                    jobId, formCancellation.Token);
                if (!IsDisposed && !formCancellation.IsCancellationRequested)
                {
                    if (response.Success)
                    {
                        ApplyStatus(response.Status, loadFolders: false);
                        // If the filter was "Needs attention", this fires SelectedIndexChanged,
                        // whose refresh returns at once because the busy flag is still set; the
                        // refresh in the finally block does the actual reload.
                        jobFilter.SelectedIndex = 0;
                        ResetJobPage();
                    }
                    // The result goes to the jobs-page label directly, whichever page is visible.
                    SetIndicator(jobActionFeedback,
                        response.Success ? "A new attempt has been added to Jobs. The previous attempt is retained."
                            : response.ErrorMessage,
                        response.Success ? BrandTheme.Text : BrandTheme.Attention);
                    jobActionFeedback.Visible = true;
                }
            }
            catch (OperationCanceledException) when (formCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (IsControlFailure(exception))
            {
                if (!IsDisposed)
                {
                    SetIndicator(jobActionFeedback, SafeMessage(exception.Message),
                        BrandTheme.Attention);
                    jobActionFeedback.Visible = true;
                }
            }
            finally
            {
                operationInProgress = false;
                if (!IsDisposed)
                {
                    UpdateControls();
                    await RefreshHistoryAsync();
                }
            }
        }

        /// <summary>
        /// Chooses one summary in priority order: archive error, processing error, warnings,
        /// missing count, then count. Example: warnings with MessageCount 3 and truncated feedback
        /// gives "Warnings · 3+ messages"; a count of 0 gives "None".
        /// </summary>
        private static string FormatMessageCount(ServiceJobProjection job)
        {
            if (job.ArchiveState == "error") { return "Archive needs attention"; }
            if (job.ErrorCode != null) { return ReadableError(job.ErrorCode); }
            if (job.HasWarnings) { return "Warnings · " + job.MessageCount
                + (job.FeedbackTruncated ? "+" : "") + " messages"; }
            if (!job.MessageCount.HasValue) { return "Feedback unavailable"; }
            return job.MessageCount.Value == 0 ? "None" : job.MessageCount + " messages";
        }

        /// <summary>
        /// Known codes get fixed wording; any other code has underscores turned into spaces and its
        /// first letter capitalized, so "folder_missing" becomes "Folder missing", and an empty
        /// code gives "See details".
        /// </summary>
        private static string ReadableError(string code)
        {
            switch (code)
            {
                case "credential_blocked": return "Installation access unavailable";
                case "insufficient_stock_for_thickness": return "Insufficient lens stock";
                case "immutable_conflict": return "Conflicting submission";
                case "invalid_result_spool": return "Saved result needs review";
                case "optical_grade_below_production": return "Optical grade below requirement";
                case "unsupported_product_name": return "Design not supported";
                case "layout_erp_conflict": return "Conflicting layout values";
                default:
                    string text = code.Replace('_', ' ');
                    return text.Length == 0 ? "See details"
                        : char.ToUpperInvariant(text[0]) + text.Substring(1);
            }
        }

        /// <summary>
        /// Called by DisplayScaling with the current DPI; header height 38, row height 42 and
        /// padding 4 are scaled, header padding is twice as wide horizontally, and each minimum
        /// width is rescaled from the value kept in its Tag.
        /// </summary>
        private void ApplyJobGridScale(int dpi)
        {
            jobsGrid.ColumnHeadersHeight = DisplayScaling.Scale(38, dpi);
            jobsGrid.RowTemplate.Height = DisplayScaling.Scale(42, dpi);
            // RowTemplate only affects rows added later, so existing rows are resized one by one.
            foreach (DataGridViewRow row in jobsGrid.Rows)
            {
                row.Height = jobsGrid.RowTemplate.Height;
            }
            int pad = DisplayScaling.Scale(4, dpi);
            jobsGrid.DefaultCellStyle.Padding = new Padding(pad);
            jobsGrid.ColumnHeadersDefaultCellStyle.Padding = new Padding(pad * 2, pad, pad * 2, pad);
            foreach (DataGridViewColumn column in jobsGrid.Columns)
            {
                column.MinimumWidth = DisplayScaling.Scale((int)column.Tag, dpi);
            }
        }

        /// <summary>
        /// Formats one eye, selected by "R" or "L", as sphere / cylinder × axis / addition.
        /// Example: sphere -1.25, cylinder -0.5, axis 90, add 2 gives "-1.25 / -0.50 × 90 / +2.00";
        /// a missing eye or array gives "—".
        /// </summary>
        private static string FormatRx(EyeRxSummary[] values, string eye)
        {
            EyeRxSummary value = (values ?? new EyeRxSummary[0])
                .FirstOrDefault(item => item.Eye == eye);
            return value == null ? "—"
                : SignedPower(value.Sphere) + " / " + SignedPower(value.Cylinder)
                    + " × " + value.Axis.ToString("0.##", CultureInfo.InvariantCulture) + " / "
                    + SignedPower(value.Addition);
        }

        /// <summary>
        /// Positive values get a plus sign, negative values a minus, and zero shows "0.00" without
        /// a sign; the invariant culture keeps the decimal point a period.
        /// </summary>
        private static string SignedPower(double value)
        {
            return value.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Fetches one job's details and shows them as read-only text in a modal dialog. The busy
        /// flag stays set until the dialog closes, so commands and status refreshes are skipped
        /// while it is open. The catch list here omits ArgumentException, unlike IsControlFailure.
        /// </summary>
        private async Task ShowJobDetailsAsync(Guid jobId)
        {
            if (operationInProgress || formCancellation.IsCancellationRequested)
            {
                return;
            }
            operationInProgress = true;
            commandGeneration++;
            UpdateControls();
            try
            {
                ServiceControlResponse response = await compositionRoot
                    .GetJobDetailsAsync(jobId, formCancellation.Token);
                if (IsDisposed || formCancellation.IsCancellationRequested)
                {
                    return;
                }
                // A failed or empty reply shows the service's message, or a default one, in an
                // information box.
                if (!response.Success || response.JobDetails == null)
                {
                    MessageBox.Show(this, response.ErrorMessage
                        ?? "Job details are unavailable.", "Job details",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                ServiceJobDetails details = response.JobDetails;
                StringBuilder text = new StringBuilder()
                    .AppendLine("JOB: " + (details.JobName ?? "Unavailable"))
                    .AppendLine("UUID: " + details.JobId.ToString("D"));
                if (details.RetryOfJobId.HasValue)
                {
                    text.AppendLine("Retry of attempt: " + details.RetryOfJobId.Value.ToString("D"));
                }
                // The archive token "original_attempt" gets a sentence; other tokens are shown as
                // they come.
                text.AppendLine("Input file: " + (details.SourceFileName ?? "Unavailable"))
                    .AppendLine("Archive: " + (details.ArchiveState == "original_attempt"
                        ? "Retained with the original attempt" : details.ArchiveState));
                if (details.ArchivePath != null)
                {
                    text.AppendLine("Archive path: " + details.ArchivePath);
                }
                if (details.ArchiveErrorCode != null)
                {
                    text.AppendLine("Archive error: " + details.ArchiveErrorCode
                        + ". The service will retry automatically.");
                }
                text.AppendLine("Status: " + details.Status)
                    .AppendLine("Design: " + (details.DesignName ?? "Unavailable"));
                if (details.CalculationContract != null)
                {
                    text.AppendLine("Calculation: " + details.CalculationContract + " / "
                        + details.CalculationVersion.ToString(CultureInfo.InvariantCulture));
                }
                if (details.ErrorCode != null)
                {
                    text.AppendLine("Processing code: " + details.ErrorCode);
                }
                if (details.ObservedAtUtc.HasValue)
                {
                    text.AppendLine("Last server response: "
                        + details.ObservedAtUtc.Value.ToLocalTime()
                            .ToString("yyyy-MM-dd HH:mm:ss"));
                }
                if (details.DetailsUnavailable)
                {
                    text.AppendLine("Some design or prescription details are unavailable.");
                }
                if (details.CacheState == "invalid")
                {
                    text.AppendLine("Saved server details could not be read.");
                }
                if (details.CacheState == "busy")
                {
                    text.AppendLine("Saved server details are temporarily unavailable.");
                }
                if (details.CacheState == "write_failed")
                {
                    text.AppendLine("These server details could not be saved and are available for this session.");
                }
                text.AppendLine().AppendLine("Server feedback");
                // Each known feedback state adds one explanatory line; any other state adds
                // nothing.
                switch (details.FeedbackState)
                {
                    case "missing": text.AppendLine("Job feedback has not been received."); break;
                    case "retained": text.AppendLine("Showing retained feedback from the last validated snapshot."); break;
                    case "invalid": text.AppendLine("The latest feedback could not be validated. Retained messages are shown below when available."); break;
                    case "conflict": text.AppendLine("Server feedback revisions conflict. The last validated snapshot is shown below."); break;
                }
                if (details.Feedback != null)
                {
                    if (details.FeedbackAtUtc.HasValue)
                    {
                        text.AppendLine("Snapshot received: "
                            + details.FeedbackAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    if (details.Feedback.Items.Length == 0)
                    {
                        text.AppendLine("The server reported no messages.");
                    }
                    foreach (ServerFeedbackItem message in details.Feedback.Items)
                    {
                        // Known severities are capitalized; an unknown one is shown as "Note" with
                        // its raw token.
                        string severity = message.Severity == "information" ? "Information"
                            : message.Severity == "warning" ? "Warning"
                            : message.Severity == "error" ? "Error"
                            : "Note (" + message.Severity + ")";
                        // An eye value of "R" reads "Right eye", any other non-null value "Left
                        // eye", and null adds nothing.
                        text.AppendLine().AppendLine(severity + " · " + message.Code
                            + (message.Tag == null ? "" : " · " + message.Tag)
                            + (message.Eye == null ? "" : message.Eye == "R" ? " · Right eye" : " · Left eye"));
                        text.AppendLine(message.Message);
                    }
                    if (details.Feedback.Truncated)
                    {
                        text.AppendLine().AppendLine(
                            "Additional feedback was omitted by the server to fit the display limit.");
                    }
                }
                // The latest request error is added only when no feedback item already has the
                // same code and message, so one failure is not listed twice.
                if (details.RequestError != null
                    && (details.Feedback == null || !details.Feedback.Items.Any(message =>
                        message.Code == details.RequestError.Code
                        && message.Message == details.RequestError.Message)))
                {
                    text.AppendLine().AppendLine("Latest server request · "
                        + details.RequestError.Code).AppendLine(details.RequestError.Message);
                }
                // The dialog scales by DPI from a 96-DPI base and uses the form's font; the Close
                // button is the cancel button, so Escape also closes it.
                using (Form dialog = new Form { Text = "Caldaro — Job details", Width = 860,
                    Height = 650, Font = Font, AutoScaleMode = AutoScaleMode.Dpi,
                    AutoScaleDimensions = new SizeF(96F, 96F), MinimumSize = new Size(600, 420), BackColor = BrandTheme.Background, Padding = new Padding(24),
                    StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, ShowInTaskbar = false })
                {
                    TableLayoutPanel content = NewTable(1);
                    content.AutoSize = false;
                    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    AddSection(content, Heading("JOB " + (details.JobName ?? "Unavailable"), 20));
                    TextBox editor = new TextBox { Dock = DockStyle.Fill, Multiline = true,
                        ReadOnly = true, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical,
                        WordWrap = true, Text = text.ToString(), AccessibleName = "Job status, design and server messages" };
                    AddSection(content, editor);
                    editor.Dock = DockStyle.Fill;
                    content.RowStyles[content.RowCount - 1] = new RowStyle(SizeType.Percent, 100);
                    Button close = new Button { Text = "Close", DialogResult = DialogResult.Cancel,
                        Margin = new Padding(0, 12, 0, 0) };
                    AddSection(content, close);
                    close.Anchor = AnchorStyles.Right;
                    dialog.Controls.Add(content);
                    ApplyControlTheme(content, Font);
                    dialog.CancelButton = close;
                    DisplayScaling.Configure(dialog, new Size(600, 420));
                    dialog.ShowDialog(this);
                }
            }
            catch (OperationCanceledException) when (formCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (exception is IOException
                || exception is TimeoutException || exception is InvalidOperationException
                || exception is UnauthorizedAccessException)
            {
                if (!IsDisposed)
                {
                    MessageBox.Show(this,
                        "The local service could not provide job details. Try again when it is available.",
                        "Job details", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            finally
            {
                // No history refresh follows here; the next timer tick or command refresh picks up
                // any change.
                operationInProgress = false;
                if (!IsDisposed) { UpdateControls(); }
            }
        }

        /// <summary>
        /// Keeps the busy flag set while the designs dialog is open, which receives the fetch
        /// delegate and the form's token; after it closes, status is read again.
        /// </summary>
        private async void AvailableDesignsButton_Click(object sender, EventArgs eventArgs)
        {
            if (operationInProgress || formCancellation.IsCancellationRequested)
            {
                return;
            }
            operationInProgress = true;
            commandGeneration++;
            UpdateControls();
            try
            {
                using (DesignsDialog dialog = new DesignsDialog(compositionRoot.GetDesignsAsync,
                    formCancellation.Token, Font))
                {
                    dialog.ShowDialog(this);
                }
            }
            finally
            {
                operationInProgress = false;
                UpdateControls();
            }
            // Called after the finally block so the busy flag is already clear; otherwise the
            // refresh would return at once.
            await RefreshStatusAsync(loadFolders: false);
        }

        /// <summary>
        /// Lays out the processing and server connection cards side by side at 50% each, with
        /// Enable and Disable in a right column spanning the processing card, followed by a notice
        /// card that stays hidden until SetServiceNotice has text.
        /// </summary>
        private void AddStatusSection(TableLayoutPanel content)
        {
            TableLayoutPanel grid = NewTable(2);
            grid.Name = "serviceStatusCards";
            grid.Margin = new Padding(0, 0, 0, 16);
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            TableLayoutPanel processing = NewStatusCard("Processing",
                out processingHeading);
            processing.Margin = new Padding(0, 0, 6, 0);
            stateValueLabel.Text = "Connecting…";
            stateValueLabel.Margin = new Padding(0, 2, 0, 4);
            stateValueLabel.AccessibleName = "Processing state";
            AddSection(processing, stateValueLabel);
            serviceStateLabel = new Label { Text = "Checking the background service",
                Margin = new Padding(0, 0, 0, 8) };
            AddSection(processing, serviceStateLabel);
            serviceStateLabel.Visible = false;
            queueIndicatorLabel.Margin = new Padding(0, 4, 0, 0);
            AddSection(processing, queueIndicatorLabel);
            FlowLayoutPanel actions = NewActions();
            actions.WrapContents = false;
            actions.Dock = DockStyle.None;
            actions.Anchor = AnchorStyles.Right;
            actions.Margin = new Padding(16, 0, 0, 0);
            actions.Controls.Add(startButton);
            actions.Controls.Add(stopButton);
            // The column count changes after the rows were added in column 0, so the buttons get
            // their own auto-sized column.
            processing.ColumnCount = 2;
            processing.ColumnStyles.Clear();
            processing.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            processing.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            processing.Controls.Add(actions, 1, 0);
            // Spans every row present so far, which is the heading plus the three labels above.
            processing.SetRowSpan(actions, processing.RowCount);
            TableLayoutPanel connection = NewStatusCard("Server connection",
                out connectionHeading);
            connection.Margin = new Padding(6, 0, 0, 0);
            endpointRows = NewActions();
            endpointRows.FlowDirection = FlowDirection.TopDown;
            endpointRows.WrapContents = false;
            endpointRows.Margin = Padding.Empty;
            // Re-wraps endpoint labels whenever the card's width changes.
            endpointRows.SizeChanged += (sender, args) => SizeEndpointLabels();
            AddSection(connection, endpointRows);
            endpointDirectoryLabel = new Label { AutoSize = true, Margin = new Padding(0, 4, 0, 4),
                Visible = false };
            AddSection(connection, endpointDirectoryLabel);
            grid.Controls.Add(processing, 0, 0);
            grid.Controls.Add(connection, 1, 0);
            AddSection(content, grid);

            // The notice card starts hidden, and SetServiceNotice shows it only for non-blank
            // text.
            serviceNoticePanel = NewStatusCard("Service notice", out noticeHeading);
            serviceNoticePanel.Name = "serviceNoticePanel";
            serviceNoticePanel.MinimumSize = Size.Empty;
            serviceNoticePanel.BackColor = BrandTheme.NoticeBackground;
            serviceNoticePanel.Margin = new Padding(0, 0, 0, 12);
            notificationLabel.Margin = Padding.Empty;
            notificationLabel.AccessibleName = "Service notice";
            AddSection(serviceNoticePanel, notificationLabel);
            AddSection(content, serviceNoticePanel);
            serviceNoticePanel.Visible = false;
        }

        /// <summary>
        /// Creates a padded card with a heading row; the heading goes out through the parameter so
        /// ApplyStatusTheme can make it bold later.
        /// </summary>
        private static TableLayoutPanel NewStatusCard(string title, out Label heading)
        {
            TableLayoutPanel card = NewTable(1);
            card.Padding = new Padding(16, 12, 16, 12);
            card.MinimumSize = new Size(0, 100);
            card.BackColor = BrandTheme.Surface;
            card.BorderStyle = BorderStyle.None;
            card.AccessibleName = title;
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            heading = new Label { Text = title, Margin = new Padding(0, 0, 0, 4) };
            AddSection(card, heading);
            return card;
        }

        /// <summary>
        /// Must run after ApplyControlTheme, which gives every control the body font; this then
        /// sets the bold headings and the large state font. Both fonts are disposed with the form.
        /// </summary>
        private void ApplyStatusTheme(Font body)
        {
            Font headingFont = new Font(body.FontFamily, body.Size, FontStyle.Bold);
            statusValueFont = new Font(body.FontFamily, 15f, FontStyle.Regular);
            foreach (Label heading in new[] { processingHeading, connectionHeading,
                noticeHeading })
            {
                heading.Font = headingFont;
            }
            stateValueLabel.Font = statusValueFont;
            serviceStateLabel.ForeColor = BrandTheme.SecondaryText;
            Disposed += (sender, args) => { headingFont.Dispose(); statusValueFont.Dispose(); };
            // Draws the initial endpoint placeholder; with no status yet it reads "Status
            // unavailable" and needs statusValueFont, created above.
            UpdateEndpoints(new ServiceEndpointProjection[0], false);
        }

        /// <summary>
        /// While not ready, the text depends on setup state; once ready, disabled wins over any
        /// service state; when enabled, each known state has its own text and any unknown state
        /// reads "Needs attention".
        /// </summary>
        private void UpdateProcessingStatus(ServiceStatusProjection status)
        {
            string processing = !status.ProcessingReady
                ? (status.ServiceState == "Validating" ? "Checking saved work"
                    : status.ServiceState == "SetupPending" ? "Finish setup" : "Needs attention") : !status.Enabled ? "Disabled"
                : status.ServiceState == "Watching" ? "Enabled" : status.ServiceState == "Starting" ? "Starting"
                : status.ServiceState == "WaitingForFolder" ? "Waiting for input folder"
                : status.ServiceState == "WaitingForWindowsSignIn" ? "Waiting for Windows sign-in"
                : status.ServiceState == "CancellingNetworkOperation" ? "Finishing folder operation"
                : "Needs attention";
            SetIndicator(stateValueLabel, processing, BrandTheme.Text);
            serviceStateLabel.Visible = false;
        }

        /// <summary>
        /// Blank or whitespace text hides the whole notice card rather than showing an empty one.
        /// </summary>
        private void SetServiceNotice(string message)
        {
            SetIndicator(notificationLabel, message, BrandTheme.Text);
            serviceNoticePanel.Visible = !string.IsNullOrWhiteSpace(message);
        }

        /// <summary>
        /// Turns each endpoint into a state text and color; without a credential every endpoint
        /// shows "Activate to check access". The labels are rebuilt only when the address, state
        /// and color key differs from the last one drawn, and each endpoint gets a large state
        /// label over a smaller address label.
        /// </summary>
        private void UpdateEndpoints(ServiceEndpointProjection[] endpoints,
            bool credentialPresent)
        {
            var rows = endpoints.Select(endpoint => new
            {
                Address = endpoint.Address,
                State = !credentialPresent ? "Activate to check access" : endpoint.State == "available"
                    ? endpoint.Preferred ? "Available" : "Available · standby"
                    : endpoint.State == "unreachable" ? "Unreachable"
                    : endpoint.State == "access_rejected" ? "Access rejected"
                    : endpoint.State == "server_busy" ? "Server busy"
                    : endpoint.State == "unexpected_response" ? "Unexpected response"
                    : endpoint.State == "stale" ? "Check overdue" : "Not checked yet",
                Color = !credentialPresent || endpoint.State == "unchecked"
                    || endpoint.State == "stale" ? BrandTheme.SecondaryText
                    : endpoint.State == "available" ? BrandTheme.Available : BrandTheme.Attention
            }).ToArray();
            // The fallback line is used only when the list is empty and depends on whether any
            // status and a ready service are present.
            string fallbackState = currentStatus == null ? "Status unavailable"
                : !currentStatus.ProcessingReady ? "Waiting for setup" : "Not checked yet";
            // Colors enter the key as ARGB values so a color-only change also triggers a rebuild.
            string presentation = string.Join("\n",
                rows.Length == 0 ? new[] { fallbackState } : rows.Select(row =>
                    row.Address + "|" + row.State + "|" + row.Color.ToArgb()).ToArray());
            if (endpointPresentation == presentation)
            {
                return;
            }
            endpointPresentation = presentation;
            endpointRows.SuspendLayout();
            // The controls are copied to an array first because disposing a control removes it
            // from the collection being iterated.
            foreach (Control control in endpointRows.Controls.Cast<Control>().ToArray())
            {
                control.Dispose();
            }
            if (rows.Length == 0)
            {
                AddEndpointLabel(fallbackState, statusValueFont, BrandTheme.SecondaryText,
                    new Padding(0, 2, 0, 4));
            }
            foreach (var row in rows)
            {
                AddEndpointLabel(row.State, statusValueFont, row.Color, new Padding(0, 2, 0, 4));
                AddEndpointLabel(row.Address, Font, BrandTheme.SecondaryText,
                    new Padding(0, 0, 0, 8));
            }
            SizeEndpointLabels();
            endpointRows.ResumeLayout(true);
        }

        /// <summary>
        /// The fixed 360-pixel maximum is temporary; SizeEndpointLabels replaces it with the card's
        /// width.
        /// </summary>
        private void AddEndpointLabel(string text, Font font, Color color, Padding margin)
        {
            endpointRows.Controls.Add(new Label { AutoSize = true, Text = text,
                Font = font, ForeColor = color, Margin = margin,
                MaximumSize = new Size(360, 0), AccessibleName = text });
        }

        /// <summary>
        /// Keeps every label at least 120 pixels wide and no wider than the panel's client width
        /// minus its padding, so long addresses wrap instead of widening the card.
        /// </summary>
        private void SizeEndpointLabels()
        {
            int width = Math.Max(120, endpointRows.ClientSize.Width - endpointRows.Padding.Horizontal);
            foreach (Control label in endpointRows.Controls)
            {
                label.MaximumSize = new Size(width, 0);
            }
        }

        /// <summary>
        /// Builds the network access block: a summary line with Change, and an editor with the two
        /// access modes, the session picker, Retry, unattended login fields, a save-state label and
        /// Discard. Change handlers are attached last, so the initial Checked values set here do
        /// not mark the editor dirty.
        /// </summary>
        private void AddNetworkSection(TableLayoutPanel content)
        {
            networkSection = NewTable(1);
            networkSection.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            networkSection.Padding = new Padding(12);
            networkSection.Margin = new Padding(0, 0, 0, 8);
            networkSection.BackColor = BrandTheme.Surface;
            // Hidden until UpdateNetworkControls finds a UNC path in either folder box.
            networkSection.Visible = false;

            networkSummary = NewActions();
            networkSummaryLabel = new Label { AutoSize = true, Margin = new Padding(0, 8, 12, 0) };
            Button change = new Button { Text = "Change", AccessibleName = "Change network folder access" };
            // Opening the editor marks nothing dirty; it only keeps the editor visible.
            change.Click += (sender, args) => { networkEditing = true; UpdateNetworkControls(); };
            networkSummary.Controls.Add(networkSummaryLabel);
            networkSummary.Controls.Add(change);
            AddSection(networkSection, networkSummary);

            networkEditor = NewTable(1);
            networkEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddSection(networkEditor, new Label { Text = "Network folder access", AutoSize = true });
            FlowLayoutPanel accessRow = NewActions();
            sessionAccessButton = new RadioButton { Text = "Use my Windows sign-in", AutoSize = true,
                Checked = true, Margin = new Padding(0, 6, 24, 6) };
            unattendedAccessButton = new RadioButton { Text = "Run while signed out", AutoSize = true,
                Margin = new Padding(0, 6, 0, 6) };
            accessRow.Controls.Add(sessionAccessButton);
            accessRow.Controls.Add(unattendedAccessButton);
            AddSection(networkEditor, accessRow);
            networkSessionBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 420, AccessibleName = "Verified Windows sign-in for network folders" };
            AddSection(networkEditor, networkSessionBox);
            windowsAccountLabel = new Label { AutoSize = true };
            AddSection(networkEditor, windowsAccountLabel);
            sessionAccessHelp = new Label { AutoSize = true };
            AddSection(networkEditor, sessionAccessHelp);

            retryWindowsAccessButton = new Button { Text = "Retry",
                AccessibleName = "Retry Windows sign-in access" };
            retryWindowsAccessButton.Click += async (sender, args) =>
            {
                windowsSessionConnection.Start();
                // The state is set to Connecting before the refresh so the label updates at once;
                // the next Observe call replaces it.
                windowsSessionState = WindowsSessionConnectionState.Connecting;
                UpdateNetworkControls();
                await RefreshStatusAsync(loadFolders: false);
            };
            AddSection(networkEditor, retryWindowsAccessButton);
            retryWindowsAccessButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            unattendedFields = NewTable(1);
            unattendedFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddSection(unattendedFields, new Label { Text = "Use an account with access to the selected network folders.",
                AutoSize = true });
            AddSection(unattendedFields, CreateNetworkLoginFields("Network account",
                out networkUserTextBox, out networkPasswordTextBox));
            // Starts checked, so one account covers both folders unless the user unchecks it.
            reuseNetworkAccount = new CheckBox { Text = "Use this account for both folders",
                Checked = true, AutoSize = true };
            AddSection(unattendedFields, reuseNetworkAccount);
            outputLoginFields = CreateNetworkLoginFields("Output account",
                out outputNetworkUserTextBox, out outputNetworkPasswordTextBox);
            AddSection(unattendedFields, outputLoginFields);
            saveNetworkLoginButton = new Button { Text = "Save network login",
                AccessibleName = "Save network login independently of folder availability" };
            saveNetworkLoginButton.Click += async (sender, args) => await SaveNetworkLoginsAsync();
            AddSection(unattendedFields, saveNetworkLoginButton);
            saveNetworkLoginButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            AddSection(unattendedFields, new Label { Text = "Saving a login does not change folders. Check & apply verifies access through the service.", AutoSize = true });
            AddSection(networkEditor, unattendedFields);
            networkDraftLabel = new Label { AutoSize = true,
                AccessibleName = "Network access save state" };
            AddSection(networkEditor, networkDraftLabel);
            discardNetworkEditsButton = new Button { Text = "Discard access edits" };
            // Discard takes effect only when a status exists, because the editor is refilled from
            // the saved profiles.
            discardNetworkEditsButton.Click += (sender, args) =>
            {
                DiscardNetworkEdits();
            };
            AddSection(networkEditor, discardNetworkEditsButton);
            discardNetworkEditsButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            AddSection(networkSection, networkEditor);
            AddSection(content, networkSection);
            sessionAccessButton.CheckedChanged += NetworkEditorChanged;
            unattendedAccessButton.CheckedChanged += NetworkEditorChanged;
            reuseNetworkAccount.CheckedChanged += NetworkEditorChanged;
            networkSessionBox.SelectedIndexChanged += NetworkEditorChanged;
            networkUserTextBox.TextChanged += NetworkEditorChanged;
            networkPasswordTextBox.TextChanged += NetworkEditorChanged;
            outputNetworkUserTextBox.TextChanged += NetworkEditorChanged;
            outputNetworkPasswordTextBox.TextChanged += NetworkEditorChanged;
        }

        /// <summary>
        /// Builds a label-and-box grid for one account; user names are capped at 256 characters and
        /// passwords at 1024 and masked.
        /// </summary>
        private static TableLayoutPanel CreateNetworkLoginFields(string accountLabel,
            out TextBox user, out TextBox password)
        {
            TableLayoutPanel fields = NewTable(2);
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            user = new TextBox { Dock = DockStyle.Fill, MaxLength = 256,
                AccessibleName = accountLabel + " user name",
                Margin = new Padding(0, 4, 0, 8) };
            password = new TextBox { Dock = DockStyle.Fill, MaxLength = 1024,
                UseSystemPasswordChar = true, AccessibleName = accountLabel + " password",
                Margin = new Padding(0, 4, 0, 8) };
            fields.RowCount = 2;
            fields.Controls.Add(new Label { Text = accountLabel, AutoSize = true,
                Margin = new Padding(0, 8, 8, 8) }, 0, 0);
            fields.Controls.Add(user, 1, 0);
            fields.Controls.Add(new Label { Text = "Password", AutoSize = true,
                Margin = new Padding(0, 8, 8, 8) }, 0, 1);
            fields.Controls.Add(password, 1, 1);
            return fields;
        }

        /// <summary>
        /// Only paths starting with two backslashes count, so "\\\\srv\\share" is a network folder
        /// while a mapped "Z:\\x" is treated as local.
        /// </summary>
        private static bool IsNetworkFolder(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && path.StartsWith("\\\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the UNC paths typed in the input and then the output box, with case-insensitive
        /// duplicates removed, so the same share in both boxes yields one root and index 0 is the
        /// input when both are network paths.
        /// </summary>
        private string[] SelectedNetworkRoots()
        {
            return new[] { inputFolderTextBox.Text, outputFolderTextBox.Text }
                .Where(IsNetworkFolder).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Finds the first saved profile whose roots equal the path or contain it: saved
        /// "\\\\srv\\share" matches "\\\\srv\\share\\in" but not "\\\\srv\\share2", because the
        /// prefix must end in a backslash.
        /// </summary>
        private NetworkAccessProfileProjection ProfileFor(string root)
        {
            return (currentStatus?.NetworkAccessProfiles
                ?? new NetworkAccessProfileProjection[0]).FirstOrDefault(profile =>
                    (profile.Roots ?? new string[0]).Any(saved =>
                        string.Equals(saved, root, StringComparison.OrdinalIgnoreCase)
                        || root.StartsWith(saved + "\\", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Records a user edit in the network editor; writes made by the form itself are ignored.
        /// Any edit marks access dirty, and login field edits also mark the login dirty and
        /// withdraw earlier password confirmations: an output-field edit drops only the output
        /// root, and any other login edit drops them all.
        /// </summary>
        private void NetworkEditorChanged(object sender, EventArgs args)
        {
            if (applyingNetworkStatus)
            {
                return;
            }
            if (sender == networkSessionBox)
            {
                // Remembers the chosen SID so it can be reselected after the session list is
                // rebuilt.
                preferredWindowsUserSid = (networkSessionBox.SelectedItem as SessionChoice)?.Session.UserSid;
            }
            networkAccessDirty = true;
            if (sender == networkUserTextBox || sender == networkPasswordTextBox
                || sender == outputNetworkUserTextBox || sender == outputNetworkPasswordTextBox
                || sender == reuseNetworkAccount)
            {
                networkLoginDirty = true;
                if (sender == outputNetworkUserTextBox || sender == outputNetworkPasswordTextBox)
                {
                    confirmedNetworkLoginRoots.Remove(outputFolderTextBox.Text);
                }
                else
                {
                    confirmedNetworkLoginRoots.Clear();
                }
            }
            UpdateControls();
        }

        /// <summary>
        /// Uses the main account fields when reuse is checked, when the input folder is not a
        /// network path, or for the input root itself; otherwise the output fields. Example: local
        /// input with a UNC output uses the main fields for the output.
        /// </summary>
        private string NetworkUserFor(string root)
        {
            return reuseNetworkAccount.Checked || !IsNetworkFolder(inputFolderTextBox.Text)
                || string.Equals(root, inputFolderTextBox.Text,
                    StringComparison.OrdinalIgnoreCase)
                ? networkUserTextBox.Text.Trim() : outputNetworkUserTextBox.Text.Trim();
        }

        /// <summary>
        /// Picks the password under exactly the same rule as NetworkUserFor, so a user name and
        /// password always come from the same pair of boxes.
        /// </summary>
        private string NetworkPasswordFor(string root)
        {
            return reuseNetworkAccount.Checked || !IsNetworkFolder(inputFolderTextBox.Text)
                || string.Equals(root, inputFolderTextBox.Text, StringComparison.OrdinalIgnoreCase)
                ? networkPasswordTextBox.Text : outputNetworkPasswordTextBox.Text;
        }

        /// <summary>
        /// A root needs a save when it has no profile, its profile is not unattended, the saved
        /// user name differs ignoring case, or a password is typed that was not yet confirmed for
        /// this root. An empty password with a matching unattended profile needs none.
        /// </summary>
        private bool NetworkLoginNeedsSave(string root)
        {
            NetworkAccessProfileProjection profile = ProfileFor(root);
            return profile == null || profile.Mode != "unattended"
                || !string.Equals(profile.UserName, NetworkUserFor(root),
                    StringComparison.OrdinalIgnoreCase)
                || (NetworkPasswordFor(root).Length > 0 && !confirmedNetworkLoginRoots.Contains(root));
        }

        /// <summary>
        /// Reports unsaved network access only after a user edit. In unattended mode any root that
        /// needs a login save counts; in session mode any root whose profile is not
        /// windows_session, or whose SID differs ordinally from the selected or remembered SID,
        /// counts.
        /// </summary>
        private bool HasUnsavedNetworkChanges()
        {
            if (!networkAccessDirty)
            {
                return false;
            }
            string[] roots = SelectedNetworkRoots();
            if (unattendedAccessButton.Checked)
            {
                return roots.Any(NetworkLoginNeedsSave);
            }
            // When nothing is selected, the remembered SID stands in, so an account that is not
            // signed in can still match its saved profile.
            string selectedSid = (networkSessionBox.SelectedItem as SessionChoice)?.Session.UserSid
                ?? preferredWindowsUserSid;
            return roots.Any(root => ProfileFor(root)?.Mode != "windows_session"
                || !string.Equals(ProfileFor(root)?.UserSid, selectedSid, StringComparison.Ordinal));
        }

        /// <summary>
        /// Resets the editor to its defaults under the suppression flag, clears all dirty state and
        /// confirmations, then lets ApplyNetworkStatus refill it from the saved profiles, which it
        /// does because nothing is dirty any more.
        /// </summary>
        private void DiscardNetworkEdits()
        {
            if (currentStatus == null)
            {
                return;
            }
            applyingNetworkStatus = true;
            try
            {
                ClearNetworkPasswords();
                networkUserTextBox.Clear();
                outputNetworkUserTextBox.Clear();
                sessionAccessButton.Checked = true;
                reuseNetworkAccount.Checked = true;
                preferredWindowsUserSid = null;
            }
            finally { applyingNetworkStatus = false; }
            confirmedNetworkLoginRoots.Clear();
            networkEditing = false;
            networkAccessDirty = false;
            networkLoginDirty = false;
            ApplyNetworkStatus(currentStatus, false);
            UpdateControls();
        }

        /// <summary>
        /// Brings the network editor in line with a status: it rebuilds the session list when its
        /// members change, refills mode and accounts from the saved profiles unless the user is
        /// editing, and selects the matching Windows account. appliedFolders, true after a folder
        /// apply, lets saved profiles replace edits that have no pending login changes and clears
        /// the dirty flags.
        /// </summary>
        private void ApplyNetworkStatus(ServiceStatusProjection status, bool appliedFolders)
        {
            int desktopSessionId = Process.GetCurrentProcess().SessionId;
            // Keeps one session per user SID, preferring this process's own desktop session and
            // then the lowest session id, and sorts by user name. Example: a SID in sessions 3 and
            // 1 with desktop session 3 keeps session 3.
            NetworkSessionProjection[] activeSessions = (status.AvailableNetworkSessions
                    ?? new NetworkSessionProjection[0])
                .GroupBy(session => session.UserSid)
                .Select(group => group.OrderByDescending(session => session.SessionId == desktopSessionId)
                    .ThenBy(session => session.SessionId).First())
                .OrderBy(session => session.UserName).ToArray();
            windowsSessionState = windowsSessionConnection.Observe(activeSessions);
            applyingNetworkStatus = true;
            try
            {
                // The combo box is refilled only when the keys differ, so an unchanged list keeps
                // its items across polls.
                if (!availableNetworkSessions.Select(SessionKey)
                    .SequenceEqual(activeSessions.Select(SessionKey)))
                {
                    availableNetworkSessions = activeSessions;
                    networkSessionBox.Items.Clear();
                    foreach (NetworkSessionProjection session in activeSessions)
                    {
                        networkSessionBox.Items.Add(new SessionChoice(session));
                    }
                }
                if (!(networkEditing || networkAccessDirty)
                    || (appliedFolders && !networkLoginDirty))
                {
                    string[] roots = SelectedNetworkRoots();
                    // The first root's profile drives the mode and main account; the output
                    // profile, when there is a second root, fills the output fields.
                    NetworkAccessProfileProjection profile = roots.Length == 0 ? null : ProfileFor(roots[0]);
                    if (profile != null)
                    {
                        unattendedAccessButton.Checked = profile.Mode == "unattended";
                        sessionAccessButton.Checked = !unattendedAccessButton.Checked;
                        networkUserTextBox.Text = profile.UserName ?? string.Empty;
                        NetworkAccessProfileProjection outputProfile = roots.Length > 1
                            ? ProfileFor(roots[1]) : profile;
                        // Reuse is checked when there is no output profile or both profiles share
                        // mode, user name and SID.
                        reuseNetworkAccount.Checked = outputProfile == null
                            || (outputProfile.Mode == profile.Mode
                                && outputProfile.UserName == profile.UserName
                                && outputProfile.UserSid == profile.UserSid);
                        outputNetworkUserTextBox.Text = outputProfile?.UserName ?? string.Empty;
                        preferredWindowsUserSid = profile.Mode == "windows_session" ? profile.UserSid : null;
                    }
                    if (appliedFolders)
                    {
                        networkEditing = false;
                        networkAccessDirty = false;
                        networkLoginDirty = false;
                    }
                }
                // SelectAccount chooses among the deduplicated sessions using the remembered SID,
                // the desktop user's SID and this session id; no match clears the selection with
                // index -1.
                NetworkSessionProjection selected = WindowsSessionConnection.SelectAccount(
                    activeSessions, preferredWindowsUserSid, windowsSessionConnection.DesktopUserSid,
                    desktopSessionId);
                networkSessionBox.SelectedIndex = selected == null ? -1 : Array.IndexOf(activeSessions, selected);
            }
            finally { applyingNetworkStatus = false; }
        }

        /// <summary>
        /// Combines SID, session id and user name, so a change in any of them rebuilds the combo
        /// box.
        /// </summary>
        private static string SessionKey(NetworkSessionProjection session)
        {
            return session.UserSid + ":" + session.SessionId + ":" + session.UserName;
        }

        /// <summary>
        /// Shows or hides the network block and decides its summary or editor view, the session and
        /// unattended fields, and the labels, then narrows the folder, Save, Enable, Disable and
        /// login-save buttons for any running operation. Runs inside UpdateControls after the basic
        /// states are set.
        /// </summary>
        private void UpdateNetworkControls()
        {
            if (networkSection == null)
            {
                return;
            }
            string[] roots = SelectedNetworkRoots();
            bool hasSelection = roots.Length != 0;
            NetworkAccessProfileProjection[] profiles = roots.Select(ProfileFor).ToArray();
            // Stored means every selected root already has a profile and the folder boxes match
            // the saved paths.
            bool stored = hasSelection && profiles.All(profile => profile != null && !HasUnsavedFolders());
            networkSection.Visible = hasSelection;
            // The editor opens when something is not stored, after Change, or while edits are
            // unsaved; otherwise only the summary line shows.
            networkEditor.Visible = !stored || networkEditing || networkAccessDirty;
            networkSummary.Visible = stored && !networkEditor.Visible;
            if (stored)
            {
                // One segment per profile, with duplicates removed, naming the mode and account;
                // when a profile has no user name, the matching session name or the raw SID is
                // used.
                networkSummaryLabel.Text = "Network access: " + string.Join(" · ",
                    profiles.Select(profile => (profile.Mode == "windows_session"
                        ? "Windows sign-in: " : "Run while signed out: ") + (profile.UserName
                            ?? availableNetworkSessions.FirstOrDefault(session =>
                                session.UserSid == profile.UserSid)?.UserName ?? profile.UserSid)
                    + (profile.State == "waiting_for_windows_sign_in"
                        ? " — Waiting for Windows sign-in" : string.Empty)).Distinct());
            }
            NetworkSessionProjection selectedSession = (networkSessionBox.SelectedItem
                as SessionChoice)?.Session;
            // The configured account counts as missing only when nothing is selected, a SID is
            // remembered and it is not the desktop user's own SID.
            bool configuredSessionMissing = selectedSession == null
                && preferredWindowsUserSid != null
                && preferredWindowsUserSid != windowsSessionConnection.DesktopUserSid;
            // The picker appears only when there is a real choice: more than one session, or the
            // configured account is missing while some session exists.
            networkSessionBox.Visible = sessionAccessButton.Checked
                && (availableNetworkSessions.Length > 1
                    || (configuredSessionMissing && availableNetworkSessions.Length != 0));
            windowsAccountLabel.Visible = sessionAccessHelp.Visible = sessionAccessButton.Checked;
            windowsAccountLabel.Text = selectedSession != null
                ? "Windows sign-in connected: " + selectedSession.UserName
                : configuredSessionMissing ? "Waiting for the configured Windows account to sign in."
                    : windowsSessionState == WindowsSessionConnectionState.Unavailable
                        ? (windowsSessionConnection.CanRetry
                            ? "Couldn’t connect to your Windows sign-in. Select Retry. If it fails again, copy diagnostics for support."
                            : "Windows is still starting sign-in access. Wait for Explorer to respond, or close and reopen Caldaro.")
                        : "Connecting to your Windows sign-in…";
            sessionAccessHelp.Text = "Processing continues when you close this window or lock Windows. It waits when this Windows user signs out.";
            // Retry appears only in session mode with no selected account after the connection
            // reports Unavailable, and is enabled only when the connection allows another start.
            retryWindowsAccessButton.Visible = sessionAccessButton.Checked
                && selectedSession == null
                && windowsSessionState == WindowsSessionConnectionState.Unavailable;
            retryWindowsAccessButton.Enabled = windowsSessionConnection.CanRetry;
            unattendedFields.Visible = unattendedAccessButton.Checked;
            // Separate account fields make sense only when both folders are UNC paths.
            bool splitNetworkFolders = IsNetworkFolder(inputFolderTextBox.Text)
                && IsNetworkFolder(outputFolderTextBox.Text);
            reuseNetworkAccount.Visible = splitNetworkFolders;
            outputLoginFields.Visible = splitNetworkFolders && !reuseNetworkAccount.Checked;
            // Any folder, login or command operation in flight blocks editing of paths and access
            // mode.
            bool blocking = folderOperationInProgress || folderSelectionInProgress
                || operationInProgress || networkLoginSaveInProgress;
            bool ready = configurationLoaded && currentStatus != null && currentStatus.ProcessingReady;
            // Replaces the folder editor states set in UpdateControls with a rule that also
            // requires configurationLoaded and no blocking operation.
            inputFolderTextBox.Enabled = outputFolderTextBox.Enabled
                = browseInputButton.Enabled = browseOutputButton.Enabled = ready && !blocking;
            networkEditor.Enabled = ready && !operationInProgress && !networkLoginSaveInProgress;
            sessionAccessButton.Enabled = unattendedAccessButton.Enabled = !blocking;
            networkSessionBox.Enabled = !blocking;
            reuseNetworkAccount.Enabled = !blocking;
            saveButton.Text = hasSelection ? "Check && apply" : "Apply folders";
            // Save is enabled by any pending change, by a network root without a stored profile,
            // or by ServiceCommandAvailability's earlier decision, and never while blocked or
            // without a status.
            saveButton.Enabled = currentStatus != null && !blocking
                && (HasUnsavedFolders() || networkAccessDirty || networkEditing
                    || (!stored && hasSelection) || saveButton.Enabled);
            // Session mode with a network folder but no connected account cannot be applied;
            // ApplyFoldersAsync rejects the same case with a validation error.
            if (hasSelection && sessionAccessButton.Checked && selectedSession == null)
            {
                saveButton.Enabled = false;
            }
            // Start and Stop only lose their enabled state here, never gain it.
            startButton.Enabled = startButton.Enabled && !blocking;
            stopButton.Enabled = stopButton.Enabled && !networkLoginSaveInProgress;
            // Save login needs at least one root needing a save, and every such root must have a
            // user name and a password in its boxes.
            string[] loginRoots = roots.Where(NetworkLoginNeedsSave).ToArray();
            saveNetworkLoginButton.Enabled = ready && !folderSelectionInProgress
                && !operationInProgress && !networkLoginSaveInProgress && loginRoots.Length != 0
                && loginRoots.All(root => NetworkUserFor(root).Length > 0
                    && NetworkPasswordFor(root).Length > 0);
            // The label either warns about unsaved access or, once saved but still dirty, asks for
            // Check & apply; in neither case it is hidden.
            bool unsaved = HasUnsavedNetworkChanges();
            networkDraftLabel.Text = unsaved ? "Network access changes are not saved."
                : networkAccessDirty ? "Network access is saved. Check & apply to verify access and confirm the folder paths."
                    : string.Empty;
            networkDraftLabel.Visible = networkDraftLabel.Text.Length > 0;
            discardNetworkEditsButton.Visible = unsaved;
            discardNetworkEditsButton.Enabled = ready && !blocking;
        }

        /// <summary>
        /// Applies the folders in order: resolves both paths, saves a Windows-session profile per
        /// network root in session mode or checks that unattended logins are saved, then sends the
        /// configuration. commandGeneration is bumped at the start, after each confirmed step and
        /// in finally, so polls that overlapped a step are dropped. A timeout triggers a status
        /// refresh afterwards because the outcome is unknown.
        /// </summary>
        private async Task ApplyFoldersAsync()
        {
            // Any folder, selection, login or command operation in progress makes this a silent
            // no-op.
            if (folderOperationInProgress || folderSelectionInProgress
                || networkLoginSaveInProgress || operationInProgress)
            {
                return;
            }
            folderOperationInProgress = true;
            // Set only for timeouts, where the service may have saved the change without replying.
            bool reconcile = false;
            bool commandSent = false;
            // activeCommand and commandSent tell LocalCommandReport which command was in flight
            // and whether it reached the service.
            string activeCommand = "configure";
            commandGeneration++;
            UpdateControls();
            try
            {
                // Resolved paths are written back into the boxes before anything is validated or
                // sent.
                await ResolveSelectedFoldersAsync();
                if (SelectedNetworkRoots().Length != 0 && sessionAccessButton.Checked)
                {
                    SessionChoice selected = networkSessionBox.SelectedItem as SessionChoice;
                    if (selected == null)
                    {
                        throw new InvalidOperationException(
                            "Windows sign-in access is not ready. Wait for it to connect or select Retry.");
                    }
                    foreach (string root in SelectedNetworkRoots())
                    {
                        // One request per root; NewNetworkRequest reuses an existing profile's id
                        // and roots so the service updates it instead of adding another.
                        NetworkAccessProfileRequest request = NewNetworkRequest(
                            new[] { root }, "windows_session", null, null);
                        request.UserSid = selected.Session.UserSid;
                        activeCommand = "save_network_access";
                        commandSent = true;
                        ServiceControlResponse accessResponse = await compositionRoot
                            .SaveNetworkAccessAsync(request, formCancellation.Token);
                        if (IsDisposed || formCancellation.IsCancellationRequested)
                        {
                            return;
                        }
                        if (!accessResponse.Success)
                        {
                            lastCommandErrorCode = DiagnosticToken(accessResponse.ErrorCode);
                            ShowFolderApplyFailure(accessResponse.Diagnostic);
                            return;
                        }
                        // The bump comes before ApplyStatus so a poll that overlapped this save
                        // cannot overwrite the status just received.
                        commandGeneration++;
                        ApplyStatus(accessResponse.Status, false);
                    }
                }
                else
                {
                    // In unattended mode nothing is saved here; the logins must already have been
                    // saved with Save network login.
                    if (SelectedNetworkRoots().Any(root =>
                        ProfileFor(root)?.Mode != "unattended"))
                    {
                        throw new InvalidOperationException(
                            "Save a network login for the selected folders, then check and apply them.");
                    }
                    // A typed but unconfirmed password or a changed user name also blocks the
                    // apply until that login is saved.
                    if (SelectedNetworkRoots().Any(NetworkLoginNeedsSave))
                    {
                        throw new InvalidOperationException(
                            "Save the replacement network login before checking and applying folders.");
                    }
                }
                SetCommandFeedback("Checking folder access through the service…", false);
                // Only the folders come from the editor; the endpoints are carried over from the
                // saved configuration, or the initial origin when there is none.
                AppConfiguration configuration = new AppConfiguration {
                    SchemaVersion = AppConfiguration.CurrentSchemaVersion,
                    InputFolder = inputFolderTextBox.Text,
                    OutputFolder = outputFolderTextBox.Text,
                    Endpoints = currentStatus?.Configuration?.Endpoints
                        ?? new[] { ClientEndpointProfile.InitialOrigin } };
                activeCommand = "configure";
                commandSent = true;
                ServiceControlResponse response = await compositionRoot
                    .ConfigureAsync(configuration, formCancellation.Token);
                if (IsDisposed || formCancellation.IsCancellationRequested)
                {
                    return;
                }
                if (!response.Success)
                {
                    lastCommandErrorCode = DiagnosticToken(response.ErrorCode);
                    ShowFolderApplyFailure(response.Diagnostic);
                    return;
                }
                commandGeneration++;
                // A success reply without the saved folders throws; because commandSent is true
                // and the transport reported success, LocalCommandReport turns it into
                // "local_saved_state_unconfirmed".
                if (response.Status?.Configuration == null)
                {
                    throw new InvalidOperationException(
                        "The service did not return the saved folders. Reopen Caldaro to check the current settings.");
                }
                // loadFolders true makes the boxes take the saved paths and lets the network
                // editor reload from the profiles and clear its dirty flags.
                ApplyStatus(response.Status, loadFolders: true);
                lastCommandErrorCode = null;
                ShowCommandDialog("Folders applied", "Folder access verified. These folders have been saved.",
                    false, response.Diagnostic, savedInputFolder, savedOutputFolder);
            }
            catch (OperationCanceledException) when (formCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (IsControlFailure(exception))
            {
                // Only a timeout starts the follow-up status refresh; other failures leave the
                // last confirmed status shown.
                reconcile = exception is TimeoutException;
                if (!IsDisposed)
                {
                    lastCommandErrorCode = ControlFailureCode(exception);
                    ServiceCommandDiagnostic report = LocalCommandReport(exception, activeCommand, commandSent);
                    ShowFolderApplyFailure(report, LocalValidationExplanation(exception, report));
                }
            }
            finally
            {
                // Cleared before UpdateControls and the refresh, because RefreshStatusAsync would
                // otherwise be skipped.
                commandGeneration++;
                folderOperationInProgress = false;
                if (!IsDisposed)
                {
                    UpdateControls();
                    if (reconcile)
                    {
                        await RefreshStatusAsync(loadFolders: false);
                    }
                }
            }
        }

        /// <summary>
        /// The dialog carries the edited paths from the boxes, not the saved ones, so the report
        /// shows what was attempted.
        /// </summary>
        private void ShowFolderApplyFailure(ServiceCommandDiagnostic report, string explanation = null)
        {
            ShowCommandDialog("Folder changes not confirmed",
                "Folder changes were not confirmed. "
                    + (explanation ?? CommandDiagnosticPresentation.FailureExplanation(report))
                    + "\nThe paths shown may contain unsaved edits. Resolve the error and use Check & apply again.",
                true, report, inputFolderTextBox.Text, outputFolderTextBox.Text);
        }

        /// <summary>
        /// Reads both boxes on the UI thread, resolves both paths together on a worker thread, and
        /// writes them back only if the form was not closed meanwhile; a resolve failure throws
        /// before either box changes.
        /// </summary>
        private async Task ResolveSelectedFoldersAsync()
        {
            string input = inputFolderTextBox.Text;
            string output = outputFolderTextBox.Text;
            string[] resolved = await Task.Run(
                () => new[] { NetworkFolderSelection.Resolve(input),
                    NetworkFolderSelection.Resolve(output) },
                formCancellation.Token);
            // Without this check, a close during resolution could still write into the boxes.
            formCancellation.Token.ThrowIfCancellationRequested();
            inputFolderTextBox.Text = resolved[0];
            outputFolderTextBox.Text = resolved[1];
        }

        /// <summary>
        /// Saves an unattended login for each selected root that needs one, one request at a time,
        /// stopping at the first failure and telling the user whether an earlier login was already
        /// saved. Passwords are removed from each request right after sending and again in finally;
        /// after full success the password boxes are cleared while access stays marked dirty, so
        /// the form still asks for Check &amp; apply.
        /// </summary>
        private async Task SaveNetworkLoginsAsync()
        {
            if (networkLoginSaveInProgress || folderSelectionInProgress || operationInProgress)
            {
                return;
            }
            NetworkAccessProfileRequest[] requests = null;
            int confirmedCount = 0;
            bool commandSent = false;
            ServiceCommandDiagnostic lastReport = null;
            networkLoginSaveInProgress = true;
            commandGeneration++;
            UpdateControls();
            try
            {
                await ResolveSelectedFoldersAsync();
                string[] roots = SelectedNetworkRoots();
                if (roots.Length == 0)
                {
                    throw new InvalidOperationException(
                        "Choose a network folder before saving its login.");
                }
                // Separate means two network roots with reuse unchecked; only then are individual
                // password boxes cleared per root below.
                bool separate = roots.Length > 1 && !reuseNetworkAccount.Checked;
                // Roots that already match a saved profile are skipped, so a second save after a
                // partial failure sends only the remaining login.
                string[] pendingRoots = roots.Where(NetworkLoginNeedsSave).ToArray();
                if (pendingRoots.Any(root => NetworkUserFor(root).Length == 0
                    || NetworkPasswordFor(root).Length == 0))
                {
                    throw new InvalidOperationException(
                        "Enter the account and password for each network login that has not been saved.");
                }
                requests = pendingRoots
                    .Select(root => NewNetworkRequest(new[] { root }, "unattended",
                        NetworkUserFor(root), NetworkPasswordFor(root)))
                    .ToArray();
                for (int index = 0; index < requests.Length; index++)
                {
                    commandSent = true;
                    ServiceControlResponse response = await compositionRoot
                        .SaveNetworkAccessAsync(requests[index], formCancellation.Token);
                    lastReport = response.Diagnostic;
                    // The request's password is cleared as soon as the call returns, whatever the
                    // outcome.
                    requests[index].Password = null;
                    if (IsDisposed || formCancellation.IsCancellationRequested)
                    {
                        return;
                    }
                    if (!response.Success)
                    {
                        lastCommandErrorCode = DiagnosticToken(response.ErrorCode);
                        // A rejected login ends the loop; confirmedCount tells the user whether an
                        // earlier login was already saved.
                        ShowCommandDialog("Network login not confirmed",
                            (confirmedCount > 0
                                ? "The earlier login was saved. Only the remaining login needs another save.\n\n"
                                : string.Empty)
                                + CommandDiagnosticPresentation.FailureExplanation(response.Diagnostic),
                            true, response.Diagnostic, inputFolderTextBox.Text, outputFolderTextBox.Text);
                        return;
                    }
                    // A success without a status cannot be applied, so it is reported as an
                    // unconfirmed save through the catch below.
                    if (response.Status == null)
                    {
                        throw new InvalidOperationException(
                            "The service did not return the saved network-access state. Refresh status before trying again.");
                    }
                    // Marking the root confirmed keeps the password still in the box from counting
                    // as an unsaved change.
                    confirmedNetworkLoginRoots.Add(pendingRoots[index]);
                    confirmedCount++;
                    applyingNetworkStatus = true;
                    try
                    {
                        // Only the saved root's box is cleared, so the other root's password stays
                        // available for a retry after a later failure.
                        if (separate && string.Equals(pendingRoots[index], inputFolderTextBox.Text,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            networkPasswordTextBox.Clear();
                        }
                        if (separate && string.Equals(pendingRoots[index], outputFolderTextBox.Text,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            outputNetworkPasswordTextBox.Clear();
                        }
                    }
                    finally { applyingNetworkStatus = false; }
                    commandGeneration++;
                    ApplyStatus(response.Status, loadFolders: false);
                }
                // Cleared under the suppression flag so emptying the boxes does not mark the login
                // dirty again.
                applyingNetworkStatus = true;
                try { ClearNetworkPasswords(); }
                finally { applyingNetworkStatus = false; }
                networkLoginDirty = false;
                lastCommandErrorCode = null;
                ShowCommandDialog("Network login saved",
                    "The network login has been saved.\n\n"
                    + "Select Check & apply to verify access and save the selected folder paths.",
                    false, lastReport);
            }
            catch (OperationCanceledException) when (formCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (IsControlFailure(exception))
            {
                if (!IsDisposed)
                {
                    lastCommandErrorCode = ControlFailureCode(exception);
                    ServiceCommandDiagnostic report = LocalCommandReport(exception, "save_network_access", commandSent);
                    ShowCommandDialog("Network login not confirmed",
                        (confirmedCount > 0
                            ? "The earlier login was saved. Only the remaining login needs another save.\n\n"
                            : string.Empty)
                        + "The remaining login save could not be confirmed. "
                        + LocalValidationExplanation(exception, report)
                        + "\n\nSaved logins remain saved when this window closes.",
                        true, report, inputFolderTextBox.Text, outputFolderTextBox.Text);
                }
            }
            finally
            {
                // Runs on every exit path, including failures and cancellation, so no request
                // keeps a password.
                if (requests != null)
                {
                    foreach (NetworkAccessProfileRequest request in requests)
                    {
                        request.Password = null;
                    }
                }
                commandGeneration++;
                networkLoginSaveInProgress = false;
                if (!IsDisposed)
                {
                    UpdateControls();
                }
            }
        }

        /// <summary>
        /// Builds a request for the first root's existing profile, when there is one, by reusing
        /// its id and full root list; otherwise a new profile is requested for the given roots.
        /// </summary>
        private NetworkAccessProfileRequest NewNetworkRequest(
            string[] roots,
            string mode,
            string userName,
            string password)
        {
            NetworkAccessProfileProjection existing = ProfileFor(roots[0]);
            return new NetworkAccessProfileRequest
            {
                ProfileId = existing?.ProfileId,
                Mode = mode,
                Roots = existing?.Roots ?? roots,
                UserName = userName,
                Password = password
            };
        }

        /// <summary>
        /// Null-conditional, because closing can run before these boxes exist.
        /// </summary>
        private void ClearNetworkPasswords()
        {
            networkPasswordTextBox?.Clear();
            outputNetworkPasswordTextBox?.Clear();
        }

        /// <summary>
        /// Replaces the initial layout with the branded one: a header with logo and navigation, the
        /// status cards, a host panel holding the jobs and settings pages, the feedback label and a
        /// footer. Controls from InitializeComponent are moved into the new tables; whatever is
        /// left on the form afterwards is removed and disposed.
        /// </summary>
        private void ApplyBranding(BrandAssets brand)
        {
            SuspendLayout();
            Text = "Caldaro";
            Icon = brand.Icon;
            // Scaling switches to DPI from a 96-DPI base, replacing the font-based scaling set in
            // InitializeComponent.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Font = brand.BodyFont;
            BackColor = BrandTheme.Background;
            ForeColor = BrandTheme.Text;
            ClientSize = new Size(1180, 780);
            MinimumSize = new Size(980, 700);
            TableLayoutPanel root = NewTable(1);
            root.AutoSize = false;
            root.Padding = new Padding(24, 16, 24, 12);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            TableLayoutPanel header = NewTable(2);
            header.Margin = new Padding(0, 0, 0, 12);
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Controls.Add(new PictureBox { Image = brand.Logo, SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(180, 60), MinimumSize = new Size(180, 60), BackColor = BrandTheme.Background,
                AccessibleName = "Caldaro Lenses", TabStop = false, Margin = Padding.Empty }, 0, 0);
            FlowLayoutPanel navigation = NewActions();
            navigation.Anchor = AnchorStyles.Right;
            jobsNavigation = new Button { Text = "Jobs", AccessibleName = "Show jobs" };
            availableDesignsButton = new Button { Text = "Designs",
                AccessibleName = "Available designs" };
            settingsNavigation = new Button { Text = "Settings", AccessibleName = "Show settings" };
            jobsNavigation.Click += (sender, args) => ShowPage(settings: false);
            settingsNavigation.Click += (sender, args) => ShowPage(settings: true);
            availableDesignsButton.Click += AvailableDesignsButton_Click;
            navigation.Controls.AddRange(new Control[] { jobsNavigation, availableDesignsButton, settingsNavigation });
            header.Controls.Add(navigation, 1, 0);
            AddSection(root, header);
            AddStatusSection(root);

            viewHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            jobsPage = NewTable(1);
            jobsPage.AutoSize = false;
            jobsPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The jobs section must come before the activity section, which adds its toggle to the
            // jobs paging row.
            AddRecentJobsSection(jobsPage);
            AddActivitySection(jobsPage);
            settingsPage = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                Visible = false, Margin = Padding.Empty };
            TableLayoutPanel settings = NewTable(1);
            settings.Dock = DockStyle.Top;
            settings.Padding = new Padding(0, 0, 16, 12);
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddSection(settings, Heading("Settings", 20));

            TableLayoutPanel installation = NewSettingsSection("Installation");
            // This label is moved out of the old summary panel into the Installation section, so
            // the panel's disposal below does not affect it.
            credentialIndicatorLabel.Text = "Checking activation…";
            credentialIndicatorLabel.Margin = new Padding(0, 0, 0, 8);
            AddSection(installation, credentialIndicatorLabel);
            activationFields = NewTable(3);
            ConfigureFieldColumns(activationFields);
            saveKeyButton = new Button { Text = "Activate",
                AccessibleName = "Activate this installation independently of folders" };
            saveKeyButton.Click += SaveKeyButton_Click;
            // The key box keeps its masked input from InitializeComponent and gets a 256-character
            // limit.
            siteKeyLabel.Text = "Activation key";
            siteKeyTextBox.MaxLength = 256;
            AddField(activationFields, siteKeyLabel, siteKeyTextBox, saveKeyButton);
            AddSection(installation, activationFields);
            AddSection(settings, installation);

            TableLayoutPanel folders = NewSettingsSection("Work folders");
            TableLayoutPanel fields = NewTable(3);
            ConfigureFieldColumns(fields);
            AddField(fields, inputFolderLabel, inputFolderTextBox, browseInputButton);
            AddField(fields, outputFolderLabel, outputFolderTextBox, browseOutputButton);
            AddSection(folders, fields);
            AddSection(folders, new Label { Text = "Enter a local folder or a network path such as \\\\server\\share\\folder. Browse uses the administrator account; the service's saved login applies only to processing.", AutoSize = true });
            // Later set to the attention color, but ApplyControlTheme below resets every
            // descendant's ForeColor to the text color.
            folderChangesLabel = new Label { Text = "Folder changes have not been confirmed as saved.",
                AutoSize = true, ForeColor = BrandTheme.Attention,
                AccessibleName = "Unsaved folder changes", Visible = false };
            AddSection(folders, folderChangesLabel);
            // The network block sits under the folder fields so its visibility follows the folder
            // paths.
            AddNetworkSection(folders);
            FlowLayoutPanel saveRow = NewActions();
            saveButton.Text = "Apply folders";
            saveRow.Controls.Add(saveButton);
            AddSection(folders, saveRow);
            AddSection(settings, folders);
            // Created here but placed below the page host, and ShowPage shows it only on the
            // settings page.
            commandFeedbackLabel = new Label { AutoSize = true, MinimumSize = new Size(0, 24),
                AccessibleName = "Command feedback" };
            settingsPage.Controls.Add(settings);

            viewHost.Controls.Add(jobsPage);
            viewHost.Controls.Add(settingsPage);
            AddSection(root, viewHost);
            viewHost.Dock = DockStyle.Fill;
            root.RowStyles[root.RowCount - 1] = new RowStyle(SizeType.Percent, 100);
            AddSection(root, commandFeedbackLabel);
            // The label from InitializeComponent is reused in the footer with new text.
            prototypeLabel.Text = "Processing continues when this window closes";
            prototypeLabel.AutoSize = true;
            prototypeLabel.Margin = new Padding(0, 10, 0, 0);
            FlowLayoutPanel footer = NewActions();
            footer.Controls.Add(prototypeLabel);
            Button copyDiagnostics = new Button { Text = "Copy diagnostics",
                AccessibleName = "Copy safe setup diagnostics for support",
                Margin = new Padding(20, 0, 0, 0) };
            copyDiagnostics.Click += (sender, args) => CopyDiagnostics();
            footer.Controls.Add(copyDiagnostics);
            AddSection(root, footer);

            // Copied to an array because removal changes the collection; controls already moved
            // into the new layout are no longer in it, so only unused originals are disposed.
            foreach (Control existing in Controls.Cast<Control>().ToArray())
            {
                Controls.Remove(existing);
                existing.Dispose();
            }
            Controls.Add(root);
            // Applied to the whole tree first; ApplyStatusTheme then sets the heading and state
            // fonts over it.
            ApplyControlTheme(root, brand.BodyFont);
            ApplyStatusTheme(brand.BodyFont);
            prototypeLabel.ForeColor = BrandTheme.SecondaryText;
            ShowPage(false);
            // DisplayScaling receives ApplyJobGridScale as the callback for rescaling the grid on
            // DPI changes.
            DisplayScaling.Configure(this, new Size(980, 700), ApplyJobGridScale);
            ResumeLayout(performLayout: true);
        }

        /// <summary>
        /// Swaps the two pages in the shared host and marks the active navigation button by color
        /// and accessible description.
        /// </summary>
        private void ShowPage(bool settings)
        {
            settingsPage.Visible = settings;
            // The feedback label is shown only on the settings page and only when it has text.
            commandFeedbackLabel.Visible = settings && !string.IsNullOrEmpty(commandFeedbackLabel.Text);
            jobsPage.Visible = !settings;
            (settings ? settingsPage : jobsPage).BringToFront();
            jobsNavigation.BackColor = settings ? BrandTheme.Surface : BrandTheme.Selection;
            settingsNavigation.BackColor = settings ? BrandTheme.Selection : BrandTheme.Surface;
            jobsNavigation.AccessibleDescription = settings ? "Open jobs" : "Current page";
            settingsNavigation.AccessibleDescription = settings ? "Current page" : "Open settings";
        }

        /// <summary>
        /// Hides the key entry once a credential exists, and on the first ready status opens
        /// Settings if activation or configuration is missing; later statuses never switch the
        /// page.
        /// </summary>
        private void UpdateSettingsPresentation(ServiceStatusProjection status)
        {
            activationFields.Visible = !status.CredentialPresent;
            if (!initialPageChosen && status.ProcessingReady)
            {
                initialPageChosen = true;
                if (!status.CredentialPresent || !status.ConfigurationPresent)
                {
                    ShowPage(settings: true);
                }
            }
        }

        /// <summary>
        /// Label column 130 pixels, editor column fills, action column fits its button.
        /// </summary>
        private static void ConfigureFieldColumns(TableLayoutPanel fields)
        {
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        }

        /// <summary>
        /// The size goes into Tag as a float, which ApplyControlTheme reads to give the label its
        /// own bold font.
        /// </summary>
        private static Label Heading(string text, float size)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 4, 0, 14), Tag = size };
        }

        /// <summary>
        /// A padded surface panel with a 12-point heading; callers add rows below it with
        /// AddSection.
        /// </summary>
        private static TableLayoutPanel NewSettingsSection(string title)
        {
            TableLayoutPanel section = NewTable(1);
            section.Padding = new Padding(20, 16, 20, 12);
            section.Margin = new Padding(0, 0, 0, 16);
            section.BackColor = BrandTheme.Surface;
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddSection(section, Heading(title, 12));
            return section;
        }

        /// <summary>
        /// Every table grows and shrinks with its content unless a caller switches AutoSize off.
        /// </summary>
        private static TableLayoutPanel NewTable(int columns)
        {
            return new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill, ColumnCount = columns, Margin = Padding.Empty };
        }

        private static FlowLayoutPanel NewActions()
        {
            return new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
        }

        /// <summary>
        /// Appends the control as a new auto-sized row in column 0 and gives it the row index as
        /// its tab order. Example: a table with two rows places the control in row 2 and ends with
        /// three rows. Labels are forced to wrap fully instead of truncating.
        /// </summary>
        private static void AddSection(TableLayoutPanel table, Control control)
        {
            if (control is Label label)
            {
                label.AutoSize = true;
                label.AutoEllipsis = false;
            }
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            control.TabIndex = table.RowCount;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(control, 0, table.RowCount++);
        }

        /// <summary>
        /// Places label, editor and button in one new row; tab order is row*3+1 for the editor and
        /// row*3+2 for the button, so row 1 gives 4 and 5.
        /// </summary>
        private static void AddField(TableLayoutPanel table, Label label, TextBox editor, Button action)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            label.Margin = new Padding(0, 8, 18, 8);
            editor.Margin = new Padding(0, 6, 0, 8);
            editor.Dock = DockStyle.Fill;
            editor.TabIndex = row * 3 + 1;
            action.Margin = new Padding(12, 2, 0, 8);
            action.TabIndex = row * 3 + 2;
            table.Controls.Add(label, 0, row);
            table.Controls.Add(editor, 1, row);
            table.Controls.Add(action, 2, row);
        }

        /// <summary>
        /// Walks the whole control tree, setting the font and text color on every descendant;
        /// controls whose Tag is a float get a bold font of that size, disposed with the control.
        /// Colors set earlier are overwritten, so colors that must survive are set after this call.
        /// </summary>
        internal static void ApplyControlTheme(Control parent, Font font)
        {
            foreach (Control control in parent.Controls)
            {
                control.Font = font;
                control.ForeColor = BrandTheme.Text;
                if (control.Tag is float headingSize)
                {
                    Font headingFont = new Font(font.FontFamily, headingSize, FontStyle.Bold);
                    control.Font = headingFont;
                    control.Disposed += (sender, args) => headingFont.Dispose();
                }
                if (control is Button button)
                {
                    button.AutoSize = true;
                    button.MinimumSize = new Size(88, 36);
                    button.Padding = new Padding(10, 2, 10, 2);
                    button.Margin = new Padding(0, 0, 8, 4);
                    // In high-contrast mode buttons keep the standard system look instead of the
                    // flat branded style.
                    button.FlatStyle = SystemInformation.HighContrast ? FlatStyle.Standard : FlatStyle.Flat;
                    button.FlatAppearance.BorderColor = BrandTheme.Border;
                    button.FlatAppearance.MouseOverBackColor = BrandTheme.Selection;
                    button.FlatAppearance.MouseDownBackColor = BrandTheme.AccentHover;
                    button.BackColor = BrandTheme.Surface;
                    button.UseVisualStyleBackColor = SystemInformation.HighContrast;
                }
                else if (control is TextBox || control is ListView)
                {
                    control.BackColor = BrandTheme.Surface;
                }
                ApplyControlTheme(control, font);
            }
        }
        #endregion
    }
}
