/*
 * Wraps calls to a local service made through ServiceControlClient, giving each command its own
 * time budget and recording a ServiceCommandDiagnostic for commands that change settings. It also
 * turns drive-letter paths into UNC share paths, and starts a companion agent through the desktop
 * shell to learn the shell user's SID. CompositionRoot links each caller token to a timeout source
 * and rethrows an expired budget as TimeoutException, while the caller's own cancellation passes
 * through as OperationCanceledException. WindowsSessionConnection drives the launcher through a
 * supplied delegate and matches the SID it returns against the session lists the caller passes to
 * Observe.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Caldaro.Core.Configuration;
using Caldaro.Core.Control;
using Caldaro.Core.Runtime;
using Caldaro.Core.Security;

namespace Caldaro
{
    /// <summary>
    /// Holds one ServiceControlClient and the LastCommandDiagnostic of the latest mutation;
    /// overlapping calls on one instance share that property, so the last call to set it wins.
    /// </summary>
    public sealed class CompositionRoot : IDisposable
    {
        private readonly ServiceControlClient controlClient = new ServiceControlClient(5000);

        /// <summary>
        /// Reset to null at the start of every mutation, ConfigureAsync and SetEnabledAsync, then
        /// set to the service's diagnostic on a reply or to a locally built one on failure; status,
        /// designs, history, job details and retry leave it untouched.
        /// </summary>
        public ServiceCommandDiagnostic LastCommandDiagnostic { get; private set; }

        public async Task<ServiceControlResponse> GetStatusAsync(CancellationToken cancellationToken)
        {
            // The linked source fires on either the caller's token or the budget, and the filter
            // checks only the caller's token, so an expired budget becomes TimeoutException while
            // caller cancellation propagates unchanged.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            budget.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                return await SendAsync("status", null, null, budget.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("The local service did not return status in time.");
            }
        }

        public async Task<ServiceControlResponse> GetDesignsAsync(CancellationToken cancellationToken)
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Designs get 18 seconds instead of 10, and the timeout text asks the user to refresh
            // again.
            budget.CancelAfter(TimeSpan.FromSeconds(18));
            try
            {
                return await SendAsync("designs", null, null, budget.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("The local service did not return a design list in time. Try Refresh again.");
            }
        }

        public async Task<ServiceControlResponse> GetHistoryAsync(ServiceHistoryQuery query, CancellationToken token)
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
            budget.CancelAfter(TimeSpan.FromSeconds(10));
            // History and job commands build the request directly so it can carry HistoryQuery or
            // JobId, bypassing the plain SendAsync helper.
            try { return await controlClient.SendAsync(new ServiceControlRequest { Command = "history", HistoryQuery = query }, budget.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("The local service did not return history in time."); }
        }

        public async Task<ServiceControlResponse> RetryJobAsync(Guid jobId, CancellationToken token)
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
            budget.CancelAfter(TimeSpan.FromSeconds(15));
            // Retry gets 15 seconds and does not go through SendMutationRequestAsync, so it
            // neither resets nor sets LastCommandDiagnostic.
            try { return await controlClient.SendAsync(new ServiceControlRequest { Command = "retry_job", JobId = jobId }, budget.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("The retry response did not arrive. Refresh jobs; repeating Retry will recover the same attempt."); }
        }

        public async Task<ServiceControlResponse> GetJobDetailsAsync(Guid jobId, CancellationToken cancellationToken)
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            budget.CancelAfter(TimeSpan.FromSeconds(10));
            try { return await controlClient.SendAsync(new ServiceControlRequest { Command = "job_details", JobId = jobId }, budget.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new TimeoutException("The local service did not return job details in time."); }
        }

        /// <summary>
        /// Folders are provisioned locally before configure is sent, so a provisioning failure
        /// never reaches the service. Cancellation is excluded by the filter and leaves
        /// LastCommandDiagnostic null.
        /// </summary>
        public async Task<ServiceControlResponse> ConfigureAsync(AppConfiguration configuration, CancellationToken cancellationToken)
        {
            LastCommandDiagnostic = null;
            try
            {
                await ProvisionFoldersAsync(configuration, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                // Nothing was sent, so the response here exists only to carry the error code into
                // CreateCommandDiagnostic, and the settings are marked unchanged.
                LastCommandDiagnostic = ServiceFailureDiagnostics.CreateCommandDiagnostic(new ServiceControlRequest { Command = "configure", Configuration = configuration }, new ServiceControlResponse { ErrorCode = "folder_permissions_failed" }, exception, false);
                LastCommandDiagnostic.Outcome = "failure";
                LastCommandDiagnostic.SettingsState = "unchanged";
                throw;
            }
            // SendMutationAsync clears LastCommandDiagnostic again and applies the 30-second
            // mutation budget.
            return await SendMutationAsync("configure", configuration, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The password is cleared on the caller's profile object in finally, whether the send
        /// succeeds, fails or is cancelled; a null profile is sent as is.
        /// </summary>
        public async Task<ServiceControlResponse> SaveNetworkAccessAsync(NetworkAccessProfileRequest profile, CancellationToken token)
        {
            try { return await SendMutationRequestAsync(new ServiceControlRequest { Command = "save_network_access", NetworkAccess = profile }, token).ConfigureAwait(false); }
            finally { if (profile != null) profile.Password = null; }
        }
        public Task<ServiceControlResponse> FinishSetupAsync(CancellationToken token) => SendMutationAsync("finish_setup", null, null, token);
        /// <summary>
        /// activate carries the key in ReplacementSiteKey; finish_setup sends no payload.
        /// </summary>
        public Task<ServiceControlResponse> ActivateAsync(string key, CancellationToken token) => SendMutationAsync("activate", null, key, token);
        /// <summary>
        /// Enabling first fetches status and provisions folders for the configuration the service
        /// reports, while disabling goes straight to the command. Example: enable with
        /// status.Success false returns that status response, sends no enable command and leaves
        /// LastCommandDiagnostic null.
        /// </summary>
        public async Task<ServiceControlResponse> SetEnabledAsync(bool enabled, CancellationToken cancellationToken)
        {
            LastCommandDiagnostic = null;
            if (enabled)
            {
                AppConfiguration configuration = null;
                try
                {
                    var status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
                    if (!status.Success)
                        return status;
                    configuration = status.Status?.Configuration;
                    // With no configuration in the status, provisioning is skipped and enable is
                    // still sent.
                    if (configuration != null)
                        await ProvisionFoldersAsync(configuration, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (!(exception is OperationCanceledException))
                {
                    // configuration is still null only when fetching status threw (a
                    // TimeoutException from GetStatusAsync passes the filter), giving
                    // command_failed at stage status_refresh; otherwise the failure came from
                    // provisioning.
                    LastCommandDiagnostic = ServiceFailureDiagnostics.CreateCommandDiagnostic(new ServiceControlRequest { Command = "enable", Configuration = configuration }, new ServiceControlResponse { ErrorCode = configuration == null ? "command_failed" : "folder_permissions_failed" }, exception, false);
                    LastCommandDiagnostic.Outcome = "failure";
                    LastCommandDiagnostic.SettingsState = "unchanged";
                    if (configuration == null)
                        LastCommandDiagnostic.Stage = "status_refresh";
                    throw;
                }
            }
            return await SendMutationAsync(enabled ? "enable" : "disable", null, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the synchronous provisioner on the thread pool; the token can stop the work before
        /// it starts and is also handed to Provision.
        /// </summary>
        private static Task ProvisionFoldersAsync(AppConfiguration configuration, CancellationToken cancellationToken)
            => Task.Run(() => new WorkFolderPermissionProvisioner().Provision(configuration, cancellationToken), cancellationToken);

        public void Dispose() { }
        private Task<ServiceControlResponse> SendMutationAsync(string command, AppConfiguration configuration, string key, CancellationToken token)
            => SendMutationRequestAsync(new ServiceControlRequest { Command = command, Configuration = configuration, ReplacementSiteKey = key }, token);

        /// <summary>
        /// A reply of any kind sets the diagnostic to what the service returned, possibly null. Any
        /// non-cancellation failure, including the budget's TimeoutException, records an uncertain
        /// outcome, since the command may have reached the service without a reply coming back.
        /// </summary>
        private async Task<ServiceControlResponse> SendMutationRequestAsync(ServiceControlRequest request, CancellationToken token)
        {
            LastCommandDiagnostic = null;
            try
            {
                var response = await WithMutationResponseBudgetAsync(budget => controlClient.SendAsync(request, budget), token).ConfigureAwait(false);
                LastCommandDiagnostic = response.Diagnostic;
                return response;
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                // TimeoutException maps to local_response_timeout and every other exception to
                // local_response_unconfirmed; AccessMode is filled only when the request carries
                // NetworkAccess.
                LastCommandDiagnostic = new ServiceCommandDiagnostic { RequestId = request.RequestId, TimestampUtc = DateTime.UtcNow, Command = request.Command, ErrorCode = exception is TimeoutException ? "local_response_timeout" : "local_response_unconfirmed", Stage = "unknown", NativeErrorCode = ServiceFailureDiagnostics.GetNativeErrorCode(exception), AccessMode = request.NetworkAccess?.Mode, Outcome = "uncertain", SettingsState = "unconfirmed" };
                throw;
            }
        }

        /// <summary>
        /// Takes the sender as a delegate and an optional budget, defaulting to 30 seconds.
        /// Example: with a 2-second budget and a sender that honours its token, the call throws
        /// TimeoutException after about 2 seconds, unless the caller's token was cancelled first,
        /// in which case OperationCanceledException passes through.
        /// </summary>
        internal static async Task<ServiceControlResponse> WithMutationResponseBudgetAsync(Func<CancellationToken, Task<ServiceControlResponse>> send, CancellationToken token, TimeSpan? responseBudget = null)
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
            budget.CancelAfter(responseBudget ?? TimeSpan.FromSeconds(30));
            try { return await send(budget.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("The service has not confirmed this command. It may still finish. Refresh status before trying again; saved settings and queued jobs are retained."); }
        }
        /// <summary>
        /// Plain send with no budget or diagnostic; status and designs wrap it in their own
        /// budgets.
        /// </summary>
        private Task<ServiceControlResponse> SendAsync(string command, AppConfiguration configuration, string replacementSiteKey, CancellationToken cancellationToken)
            => controlClient.SendAsync(new ServiceControlRequest { Command = command, Configuration = configuration, ReplacementSiteKey = replacementSiteKey }, cancellationToken);
    }

    /// <summary>
    /// Turns a drive-letter path on a mapped network drive into its UNC form, leaves local and
    /// already-UNC paths alone, and throws IOException when the drive or its mapping is not visible
    /// from this process.
    /// </summary>
    static class NetworkFolderSelection
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetDriveType(string rootPathName);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetGetUniversalName(string localPath, int infoLevel, IntPtr buffer, ref int bufferSize);

        internal static string Resolve(string path)
        {
            return Resolve(path, GetDriveType, ResolveMappedName);
        }

        /// <summary>
        /// The drive-type lookup and the mapping resolver are injected so the branching can run
        /// without real drives. Example: 'Z:\docs' with type 4 and a mapping of '\\srv\share\docs'
        /// returns the share path; 'C:\data' with type 3 comes back unchanged; type 0 or 1 throws.
        /// </summary>
        internal static string Resolve(string path, Func<string, uint> driveTypeForRoot, Func<string, string> resolveMapping)
        {
            // Blank input and paths that already start with two backslashes are returned
            // untouched.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith("\\\\", StringComparison.Ordinal))
                return path;
            // Only the 'X:\' form is examined; relative paths, a bare 'C:' or forward slashes fall
            // through unchanged.
            if (path.Length < 3 || path[1] != ':' || path[2] != '\\')
                return path;
            // The root passed to the lookup is the first three characters, such as 'Z:\'.
            var driveType = driveTypeForRoot(path.Substring(0, 3));
            if (driveType == 0 || driveType == 1)
                throw UnavailableMapping();
            // Any type other than 0, 1 and 4 is returned as entered; only type 4 goes on to the
            // mapping lookup.
            if (driveType != 4)
                return path;
            var share = resolveMapping(path);
            // A mapping result that is blank or does not start with two backslashes is rejected
            // rather than returned.
            if (string.IsNullOrWhiteSpace(share) || !share.StartsWith("\\\\", StringComparison.Ordinal))
                throw UnavailableMapping();
            return share;
        }

        static string ResolveMappedName(string path)
        {
            return ResolveMappedName(path, WNetGetUniversalName);
        }

        internal delegate int UniversalNameQuery(string path, int infoLevel, IntPtr buffer, ref int bufferSize);

        /// <summary>
        /// Allocates one fixed 64 KB unmanaged buffer, queries info level 1, then reads a pointer
        /// stored at the start of the buffer and the Unicode string it points to. Any nonzero
        /// return from the query throws the same unavailable-mapping error.
        /// </summary>
        internal static string ResolveMappedName(string path, UniversalNameQuery query)
        {
            const int UniversalNameInfoLevel = 1;
            var size = 64 * 1024;
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var result = query(path, UniversalNameInfoLevel, buffer, ref size);
                if (result != 0)
                    throw UnavailableMapping();
                // PtrToStringUni copies the text into a managed string before finally frees the
                // buffer.
                return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        static IOException UnavailableMapping()
        {
            return new IOException("This mapped drive is not visible in this Windows context. Enter its network path, such as \\\\server\\share\\folder, or browse to the share directly.");
        }
    }

    /// <summary>
    /// Finds the desktop shell window, checks that its process runs in this session, reads the user
    /// SID from its token, and then asks that shell through COM to open Caldaro.SessionAgent.exe,
    /// so the agent is started by the shell process and not by this one.
    /// </summary>
    sealed class WindowsSessionLauncher
    {
        [DllImport("user32.dll")]
        static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("kernel32.dll")]
        static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("advapi32.dll")]
        static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

        [DllImport("advapi32.dll")]
        static extern bool GetTokenInformation(SafeAccessTokenHandle token, int kind, byte[] buffer, int length, out int required);

        internal Task<string> StartAsync()
        {
            // RunContinuationsAsynchronously keeps awaiting code from running on the STA thread
            // that completes the task.
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                // Every failure is replaced by one generic InvalidOperationException, so callers
                // never see the underlying cause.
                try { completion.SetResult(StartOnDesktop()); }
                catch (Exception) { completion.SetException(new InvalidOperationException("Windows sign-in access could not be started.")); }
            })
            {
                IsBackground = true,
                Name = "Caldaro Windows sign-in startup"
            };
            // The shell COM calls run on a single-threaded apartment thread, and the apartment
            // must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }

        static string StartOnDesktop()
        {
            var shell = GetShellWindow();
            if (shell == IntPtr.Zero)
                throw new InvalidOperationException();
            GetWindowThreadProcessId(shell, out var shellProcessId);
            // The checked cast throws OverflowException for ids above int.MaxValue, which
            // StartAsync reports as its generic error.
            using (var shellProcess = Process.GetProcessById(checked((int)shellProcessId)))
            {
                // A shell window owned by a process in another Windows session is rejected.
                if (shellProcess.SessionId != Process.GetCurrentProcess().SessionId)
                    throw new InvalidOperationException();
            }
            string sid;
            using (var process = OpenProcess(0x1000, false, shellProcessId))
            {
                if (process.IsInvalid || !OpenProcessToken(process, 0x8, out var token))
                    throw new InvalidOperationException();
                using (token)
                using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
                {
                    var elevation = new byte[4];
                    // Four bytes are read for info class 20. The call must succeed, the value in
                    // elevation must be zero and the identity must have a user, or the launch is
                    // refused before any process starts.
                    if (!GetTokenInformation(token, 20, elevation, elevation.Length, out _) || BitConverter.ToInt32(elevation, 0) != 0 || identity.User == null)
                        throw new InvalidOperationException();
                    sid = identity.User.Value;
                }
            }
            // The agent must sit next to this assembly; if the file is missing, nothing is
            // launched.
            var folder = Path.GetDirectoryName(typeof(WindowsSessionLauncher).Assembly.Location);
            var agent = Path.Combine(folder, "Caldaro.SessionAgent.exe");
            if (!File.Exists(agent))
                throw new InvalidOperationException();
            // Each COM object obtained is tracked here so finally can release it even when a later
            // step throws.
            object shellApp = null, shellDocument = null, browser = null, shellView = null, folderView = null, application = null;
            try
            {
                shellApp = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"), true));
                object desktopLocation = 0, emptyRoot = null;
                // Looks up a shell window with location 0, no root, window class 8 and option 1,
                // returning both a window object and its handle.
                shellDocument = ((IShellWindows)shellApp).FindWindowSW(ref desktopLocation, ref emptyRoot, 8, out var returnedWindow, 1);
                // The returned handle is compared with the low 32 bits of the GetShellWindow
                // handle, so the launch goes on only if the COM lookup found that same window.
                if (returnedWindow != unchecked((int)(uint)shell.ToInt64()))
                    throw new InvalidOperationException();
                var topLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
                var shellBrowserIid = typeof(IShellBrowser).GUID;
                // The chain runs from that window to its top-level browser, then its active view,
                // the view's dispatch object and finally the Application object, whose
                // ShellExecute starts the agent in the agent's own folder.
                browser = ((IShellServiceProvider)shellDocument).QueryService(ref topLevelBrowser, ref shellBrowserIid);
                shellView = ((IShellBrowser)browser).QueryActiveShellView();
                var dispatchIid = new Guid("00020400-0000-0000-C000-000000000046");
                folderView = ((IShellView)shellView).GetItemObject(0, ref dispatchIid);
                application = ((IShellFolderView)folderView).Application;
                ((IShellDispatch)application).ShellExecute(agent, string.Empty, folder, "open", 0);
                // The SID is returned once ShellExecute returns; nothing waits for the agent to
                // run or connect.
                return sid;
            }
            finally
            {
                // Released in reverse order of acquisition, with entries left null by a failed
                // step skipped.
                foreach (var value in new[] { application, folderView, shellView, browser, shellDocument, shellApp })
                    if (value != null && Marshal.IsComObject(value))
                        Marshal.ReleaseComObject(value);
            }
        }

        /// <summary>
        /// These interfaces declare only the members this code calls.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
        interface IShellWindows
        {
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW([MarshalAs(UnmanagedType.Struct)] ref object location, [MarshalAs(UnmanagedType.Struct)] ref object root, int windowClass, out int window, int options);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
        interface IShellServiceProvider
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            object QueryService(ref Guid service, ref Guid iid);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214E2-0000-0000-C000-000000000046")]
        interface IShellBrowser
        {
            /// <summary>
            /// The gap member keeps QueryActiveShellView on its native vtable slot; removing or
            /// moving it would shift the call onto a different method.
            /// </summary>
            void _VtblGap1_12();
            [return: MarshalAs(UnmanagedType.Interface)]
            IShellView QueryActiveShellView();
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214E3-0000-0000-C000-000000000046")]
        interface IShellView
        {
            /// <summary>
            /// Same slot-keeping role for GetItemObject as in IShellBrowser.
            /// </summary>
            void _VtblGap1_12();
            [return: MarshalAs(UnmanagedType.Interface)]
            object GetItemObject(uint aspect, ref Guid iid);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
        interface IShellFolderView
        {
            object Application { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("A4C6892C-3BA9-11D2-9DEA-00C04FB16162")]
        interface IShellDispatch
        {
            void ShellExecute([MarshalAs(UnmanagedType.BStr)] string file, [MarshalAs(UnmanagedType.Struct)] object arguments, [MarshalAs(UnmanagedType.Struct)] object directory, [MarshalAs(UnmanagedType.Struct)] object operation, [MarshalAs(UnmanagedType.Struct)] object show);
        }
    }

    /// <summary>
    /// Tracks one launch attempt for one session id with a 15-second deadline, and reports Ready
    /// once a session list shows that session with the SID the launch returned.
    /// </summary>
    sealed class WindowsSessionConnection
    {
        readonly int sessionId;
        readonly Func<Task<string>> launch;
        readonly Func<DateTime> now;
        /// <summary>
        /// Null until the first Start; a finished task stays here until the next Start replaces it.
        /// </summary>
        Task<string> attempt;
        DateTime deadline;
        /// <summary>
        /// Set on a Ready result, so that losing the match later starts a fresh launch instead of
        /// waiting on an old finished attempt.
        /// </summary>
        bool wasReady;
        internal WindowsSessionConnection(int sessionId, Func<Task<string>> launch, Func<DateTime> now)
        {
            this.sessionId = sessionId;
            this.launch = launch;
            this.now = now;
        }
        /// <summary>
        /// Null while the attempt is pending, faulted or cancelled.
        /// </summary>
        internal string DesktopUserSid => attempt?.Status == TaskStatus.RanToCompletion ? attempt.Result : null;
        /// <summary>
        /// A new launch is allowed only when none exists or the current one has finished, so two
        /// launches never overlap.
        /// </summary>
        internal bool CanRetry => attempt == null || attempt.IsCompleted;
        internal void Start()
        {
            if (!CanRetry)
                return;
            // The deadline restarts with every launch and is measured with the injected clock.
            deadline = now().AddSeconds(15);
            // A launch delegate that throws at once is stored as a faulted task, so Observe
            // reports Unavailable just as it does for an asynchronous failure.
            try { attempt = launch(); }
            catch (Exception exception) { attempt = Task.FromException<string>(exception); }
            // Reading Exception marks a faulted attempt's exception as observed; successful and
            // cancelled attempts skip this continuation.
            attempt.ContinueWith(task => { _ = task.Exception; }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }
        internal WindowsSessionConnectionState Observe(NetworkSessionProjection[] sessions)
        {
            // Ready needs a session with both this id and the launched SID; while the SID is null,
            // nothing matches.
            if ((sessions ?? new NetworkSessionProjection[0]).Any(session => session.SessionId == sessionId && session.UserSid == DesktopUserSid && DesktopUserSid != null))
            {
                wasReady = true;
                return WindowsSessionConnectionState.Ready;
            }
            // The first observation launches, and after a Ready a vanished match launches again. A
            // faulted attempt is not relaunched here, so the caller must call Start, which
            // CanRetry then allows.
            if (attempt == null || wasReady)
            {
                wasReady = false;
                Start();
            }
            // Example: a launch at t=0 that returns a SID with no matching session reads
            // Connecting at t=5s and Unavailable from t=15s; a faulted launch reads Unavailable at
            // once.
            return attempt.IsFaulted || attempt.IsCanceled || now() >= deadline ? WindowsSessionConnectionState.Unavailable : WindowsSessionConnectionState.Connecting;
        }
        /// <summary>
        /// preferredSid wins over desktopSid; among sessions for that SID the desktop session comes
        /// first, then the lowest id. Example: sessions 3 and 1 with desktopSessionId 3 pick 3, and
        /// with desktopSessionId 5 pick 1; no match or a null list gives null.
        /// </summary>
        internal static NetworkSessionProjection SelectAccount(NetworkSessionProjection[] sessions, string preferredSid, string desktopSid, int desktopSessionId)
        {
            var sid = preferredSid ?? desktopSid;
            return (sessions ?? new NetworkSessionProjection[0]).Where(session => session.UserSid == sid).OrderByDescending(session => session.SessionId == desktopSessionId).ThenBy(session => session.SessionId).FirstOrDefault();
        }
    }

    /// <summary>How far the window's Windows sign-in link to the service has come.</summary>
    enum WindowsSessionConnectionState
    {
        /// <summary>
        /// Launch pending, or launched but before the deadline with no matching session yet.
        /// </summary>
        Connecting,
        Ready,
        /// <summary>
        /// Launch faulted or cancelled, or the deadline passed without a match.
        /// </summary>
        Unavailable
    }
}
