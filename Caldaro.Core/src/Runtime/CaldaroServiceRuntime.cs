/*
 * Brings the background service's saved machine state up in ordered phases, then serves status,
 * job, design, configuration, network-access and activation requests while a single coordinator
 * does the processing. InitializeAsync or FinishSetupAsync start InitializeStateAsync, which
 * checks the installation gate, takes an exclusive writer lock and validates retained data. It
 * then loads identity, jobs and settings, and starts the coordinator and a maintenance loop.
 * Public calls take the gate semaphore before touching shared fields, and configuration changes
 * also take the transitions semaphore and a generation number so that a newer change supersedes an
 * older one. Activation runs under its own semaphore, and StopAsync cancels and drains all of
 * these before Dispose releases resources.
 */
namespace Caldaro.Core.Runtime {
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;
    using Control;
    using Configuration;
    using Discovery;
    using Jobs;
    using Network;
    using Security;
    /// <summary>
    /// Implements the control, diagnostics and disposal contracts. Before initialization completes,
    /// most calls fail through EnsureInitialized, while GetStatusAsync returns the startup status
    /// instead.
    /// </summary>
    public sealed class CaldaroServiceRuntime : IServiceControlOperations, INetworkServiceControlOperations, IInstallationControlOperations, IJobRetryControlOperations, IServiceCommandDiagnostics, IServiceFolderDiagnostics, IDisposable {
        /// <summary>
        /// Only the first call creates the initialization task. Later callers get that same task,
        /// whatever token they pass.
        /// </summary>
        public Task InitializeAsync(CancellationToken token) {
            ThrowIfDisposed();
            lock (initializationSync) {
                if (initializationTask == null) {
                    // The linked source ends startup either when this caller cancels or when
                    // StopAsync cancels activationStop. It is disposed only after
                    // InitializeStateAsync returns.
                    initializationTask = Task.Run(async () => { using (var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, activationStop.Token)) await InitializeStateAsync(false, lifetime.Token).ConfigureAwait(false); });
                }
                return initializationTask;
            }
        }
        /// <summary>
        /// Returns before any work is done. Progress is reported through the startup status, not
        /// through the returned task.
        /// </summary>
        public Task FinishSetupAsync(CancellationToken token) {
            ThrowIfDisposed();
            token.ThrowIfCancellationRequested();
            lock (initializationSync) {
                // Does nothing if startup already succeeded, the runtime is stopping, or an
                // earlier startup pass is still running, so repeated Finish setup requests never
                // run two passes at once.
                if (initialized || stopping || (initializationTask != null && !initializationTask.IsCompleted)) return Task.CompletedTask;
                // The status is set before the task starts, so the next status read already shows
                // that validation is in progress.
                startupStatus = CreateStartupStatus("Validating", "state_validation_in_progress", "Checking saved work. Processing will resume when these checks finish.", false);
                // resume is true here, which skips the initial approval check and approves the
                // attempt once verification passes. Only StopAsync, through activationStop, can
                // cancel this pass.
                initializationTask = Task.Run(() => InitializeStateAsync(true, activationStop.Token));
                return Task.CompletedTask;
            }
        }
        /// <summary>
        /// Runs the startup phases in a fixed order and records the current phase so that a failure
        /// message can name where it stopped. Only cancellation of its own token escapes.
        /// Installation gate failures leave a SetupPending status, which offers Finish setup unless
        /// the code is setup_repair_required or setup_package_mismatch. Any other failure stops a
        /// coordinator if one was created, faults ProcessingFailure in that case, sets initialized
        /// false and leaves NeedsAttention.
        /// </summary>
        private async Task InitializeStateAsync(bool resume, CancellationToken token) {
            var phase = ServiceStartupPhase.Installation;
            try {
                SetupAttempt attempt = null;
                if (installationGate != null) {
                    attempt = installationGate.ReadAttempt();
                    // On a normal start, an attempt the gate has not approved stops here without
                    // an error. The user must select Finish setup, which reruns this method with
                    // resume true.
                    if (!resume && !installationGate.IsApproved(attempt)) {
                        startupStatus = CreateStartupStatus("SetupPending", "setup_pending", "After Setup finishes, select Finish setup to check saved work and resume Caldaro.", true);
                        return;
                    }
                    // Installation is verified before the data directory is touched, and again
                    // after retained state is validated, so a setup that begins in between is
                    // caught before processing starts.
                    await VerifyInstallationAsync(attempt, !resume, token).ConfigureAwait(false);
                }
                startupStatus = CreateStartupStatus("Validating", "state_validation_in_progress", "Checking saved work. Processing is paused until these checks finish.", false);
                token.ThrowIfCancellationRequested();
                phase = ServiceStartupPhase.PrivateDirectory;
                MachineDataSecurity.EnsureProtectedDirectory(machineDataDirectory);
                phase = ServiceStartupPhase.WriterLease;
                // Opening the lock file with FileShare.None keeps any other process from opening
                // it while this runtime holds it, and the stream stays open until Dispose. A lock
                // file that is a reparse point is refused, so the lock cannot be pointed
                // elsewhere. A lease taken by an earlier failed pass is reused.
                if (writerLease == null) { var path = Path.Combine(machineDataDirectory, "service-writer.lock"); if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("The writer lock must not be redirected."); writerLease = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                phase = ServiceStartupPhase.RetainedState;
                // Uses the injected validator, or by default InstallationStateValidator over the
                // data directory, with the startup token.
                validateRetainedState(token);
                phase = ServiceStartupPhase.NetworkAccess;
                // Loads the saved network access profiles. Cancellation is checked afterwards
                // because LoadState takes no token.
                NetworkAccessManager.LoadState(); token.ThrowIfCancellationRequested();
                if (installationGate != null) {
                    phase = ServiceStartupPhase.Installation;
                    await VerifyInstallationAsync(attempt, !resume, token).ConfigureAwait(false);
                    // Only a resume pass records approval, and only after both verifications and
                    // the retained-state checks have succeeded.
                    if (resume) installationGate.Approve(attempt);
                }
                // The remaining phases write fields that the public methods read, so they run
                // under the gate.
                await gate.WaitAsync(token).ConfigureAwait(false);
                try {
                    // StopAsync sets stopping under the gate. Checking it here keeps a stop that
                    // arrived during validation from being followed by a start.
                    token.ThrowIfCancellationRequested(); if (stopping) return;
                    phase = ServiceStartupPhase.Identity;
                    // Without an activation envelope the identity may be created. With one, the
                    // stored identity must already exist and must carry the same installation id
                    // as the envelope.
                    var envelope = credentialStore.Read(); installation = envelope == null ? identityStore.GetOrCreate() : identityStore.ReadExisting();
                    if (envelope != null && envelope.InstallationId != installation.InstallationId) throw new ConfigurationException("Activation does not belong to the retained installation identity.");
                    phase = ServiceStartupPhase.Jobs;
                    await jobStore.InitializeAsync(token).ConfigureAwait(false);
                    phase = ServiceStartupPhase.Configuration;
                    // A missing configuration is allowed: TryLoad leaves it null and status
                    // reports ConfigurationRequired. Routing is set up before initialized turns
                    // true, because status reads and the coordinator use endpointSelector.
                    configurationStore.TryLoad(out configuration); InitializeEndpointRouting(); runtimeErrorCode = runtimeErrorMessage = null; initialized = true;
                    phase = ServiceStartupPhase.Processing;
                    // Reconciliation starts the coordinator only when settings enable it and a
                    // credential exists. The endpoint directory and the maintenance loop start
                    // afterwards.
                    await ReconcileCoordinatorWithinGateAsync(token).ConfigureAwait(false); endpointDirectory?.Start(); StartMaintenance();
                } finally { gate.Release(); }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (InstallationGateException exception) { startupStatus = CreateStartupStatus("SetupPending", exception.Code, exception.Message, exception.Code != "setup_repair_required" && exception.Code != "setup_package_mismatch"); }
            catch (Exception exception) { if (coordinator != null) { coordinator.RequestStop(); processingFailure.TrySetException(new InvalidOperationException("The Caldaro processing runtime could not start safely.")); } initialized = false; startupStatus = CreateStartupStatus("NeedsAttention", "retained_state_invalid", "Saved Caldaro data could not be validated or accessed. Processing is paused and saved work is retained. Contact support; after the problem is resolved, select Finish setup to retry.\n" + ServiceFailureDiagnostics.CreateStartupMessage(phase, exception), true); }
        }
        /// <summary>
        /// With retryBusy true (a normal start), an installer_busy result is shown as SetupPending
        /// and retried every second until verification passes or the token is cancelled. Every
        /// other gate error propagates. Approval is checked before and after each verify, so an
        /// attempt that is replaced or unapproved during verification is rejected. With retryBusy
        /// false (a resume), there is no approval requirement and no busy retry.
        /// </summary>
        private async Task VerifyInstallationAsync(SetupAttempt attempt, bool retryBusy, CancellationToken token) {
            while (true) {
                token.ThrowIfCancellationRequested();
                if (retryBusy) RequireApprovedAttempt(attempt);
                try { installationGate.Verify(attempt); if (retryBusy) RequireApprovedAttempt(attempt); break; }
                catch (InstallationGateException exception) when (retryBusy && exception.Code == "installer_busy") { startupStatus = CreateStartupStatus("SetupPending", "installer_busy", "Windows is completing an installation. Caldaro will retry automatically when it finishes.", false); await delay.DelayAsync(TimeSpan.FromSeconds(1), token).ConfigureAwait(false); }
            }
        }
        /// <summary>
        /// Rereads the attempt from the gate. If it no longer matches the attempt startup began
        /// with, or that attempt is not approved, startup is sent back to setup_pending.
        /// </summary>
        private void RequireApprovedAttempt(SetupAttempt attempt) { var current = installationGate.ReadAttempt(); if (!attempt.Matches(current) || !installationGate.IsApproved(attempt)) throw new InstallationGateException("setup_pending", "After Setup finishes, select Finish setup to check saved work and resume Caldaro."); }
        /// <summary>
        /// Before any phase has set a status, callers see a generic Starting state.
        /// </summary>
        private ServiceStatusProjection StartupStatus => startupStatus ?? CreateStartupStatus("Starting", "service_starting", "Caldaro is starting.", false);
        /// <summary>
        /// Startup projections report local control as ready but processing as not ready. They fill
        /// every list with an empty array, so clients receive no null collections. Versions are
        /// formatted with four parts.
        /// </summary>
        private ServiceStatusProjection CreateStartupStatus(string state, string code, string message, bool canFinish) { return new ServiceStatusProjection { LocalControlReady = true, ProcessingReady = false, CanFinishSetup = canFinish, ActivationState = "unavailable", ServiceExecutableVersion = serviceExecutableVersion?.ToString(4), LoadedCoreVersion = typeof(CaldaroServiceRuntime).Assembly.GetName().Version.ToString(4), ServiceState = state, ErrorCode = code, ErrorMessage = message, RecentJobs = Array.Empty<ServiceJobProjection>(), RecentActivity = Array.Empty<ServiceActivityProjection>(), Endpoints = Array.Empty<ServiceEndpointProjection>(), RoutingEndpoints = Array.Empty<string>(), NetworkAccessProfiles = Array.Empty<NetworkAccessProfileProjection>(), AvailableNetworkSessions = Array.Empty<NetworkSessionProjection>() }; }
        public NetworkAccessManager NetworkAccessManager { get; }
        /// <summary>
        /// Production entry point: real clock, delay and HTTP client, default secret protection and
        /// folder checks, maintenance enabled, and an installation gate over the same data
        /// directory.
        /// </summary>
        public CaldaroServiceRuntime(string machineDataDirectory, Version serviceExecutableVersion) : this(machineDataDirectory, ProcessingPolicy.Default, new SystemClock(), new SystemDelay(), ClientEndpointProfile.CreateHttpClient(), null, null, null, null, serviceExecutableVersion, true, new InstallationGate(machineDataDirectory, serviceExecutableVersion), null) { }
        private readonly Version serviceExecutableVersion;
        /// <summary>
        /// Guards initializationTask only. A plain lock fits because it is never held across an
        /// await.
        /// </summary>
        private readonly object initializationSync = new object();
        /// <summary>
        /// Serializes configuration transitions, coordinator starts and the final coordinator stop.
        /// Each method that holds both semaphores takes this one before gate.
        /// </summary>
        private readonly SemaphoreSlim transitions = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The start scheduled by a successful activation. StopAsync awaits it last.
        /// </summary>
        private Task pendingStart = Task.CompletedTask;
        private readonly InstallationGate installationGate;
        private readonly Action<CancellationToken> validateRetainedState;
        /// <summary>
        /// Main lock over the configuration, coordinator, identity, error and generation fields. It
        /// is held only for short steps, and network calls and folder checks run outside it.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Faulted when startup fails after creating a coordinator, or when a running coordinator
        /// faults. It is exposed through ProcessingFailure and is only ever completed with an
        /// exception.
        /// </summary>
        private readonly TaskCompletionSource<object> processingFailure = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Serializes activation passes, whether they come from ActivateAsync or from maintenance.
        /// </summary>
        private readonly SemaphoreSlim activationTransitions = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by StopAsync to end startup and any activation pass.
        /// </summary>
        private readonly CancellationTokenSource activationStop = new CancellationTokenSource();
        private Task initializationTask;
        private FileStream writerLease;
        private volatile ServiceStatusProjection startupStatus;
        /// <summary>
        /// Raised by every configure, enable, network-access and stop change. A transition that
        /// captured an older value throws at its next check.
        /// </summary>
        private long configurationGeneration;
        /// <summary>
        /// True while a transition or a stop is shutting down the coordinator. Status then reports
        /// CancellingNetworkOperation and RetryJobAsync refuses.
        /// </summary>
        private volatile bool draining;
        private bool stopping;
        /// <summary>
        /// Token source of the transition in progress, which SetEnabledAsync(false) and StopAsync
        /// can cancel. It is null between transitions.
        /// </summary>
        private CancellationTokenSource transitionCancellation;
        private readonly string machineDataDirectory;
        private readonly ConfigurationStore configurationStore;
        private readonly InstallationIdentityStore identityStore;
        private readonly ActivationStore credentialStore;
        private readonly JobStore jobStore;
        private readonly RecentJobProjector recentJobs;
        private readonly ProcessingPolicy policy;
        private readonly IClock clock;
        private readonly IDelay delay;
        private readonly HttpClient httpClient;
        private readonly ActivityLog activityLog;
        private readonly IWorkFolderAccessChecker workFolderAccess;
        /// <summary>
        /// True when a test selector was injected. Routing setup is then skipped and status reports
        /// the Test profile.
        /// </summary>
        private readonly bool testRouting;
        private EndpointSelector endpointSelector;
        private EndpointDirectoryService endpointDirectory;
        private CaldaroCoordinator coordinator;
        private Task coordinatorObservation;
        private InstallationIdentity installation;
        private AppConfiguration configuration;
        private string runtimeErrorCode;
        private string runtimeErrorMessage;
        /// <summary>
        /// Set true at the end of the Configuration phase and false again if startup fails. It is
        /// volatile because GetStatusAsync reads it before taking the gate.
        /// </summary>
        private volatile bool initialized;
        private bool disposed;
        /// <summary>
        /// Creates the stores over the normalized data directory. Only policy, clock, delay and
        /// httpClient are required. The runtime takes ownership of httpClient and disposes it in
        /// Dispose.
        /// </summary>
        internal CaldaroServiceRuntime(string machineDataDirectory, ProcessingPolicy policy, IClock clock, IDelay delay, HttpClient httpClient, ISecretProtector secretProtector, IWorkFolderAccessChecker workFolderAccess = null, EndpointSelector testEndpointSelector = null, EndpointDirectoryService testEndpointDirectory = null, Version serviceExecutableVersion = null, bool enableMaintenance = false, InstallationGate installationGate = null, Action<CancellationToken> validateRetainedState = null) {
            if (string.IsNullOrWhiteSpace(machineDataDirectory)) throw new ArgumentException("A machine data directory is required.", nameof(machineDataDirectory));
            this.serviceExecutableVersion = serviceExecutableVersion; this.enableMaintenance = enableMaintenance; this.installationGate = installationGate;
            // The default validator reads this.machineDataDirectory only when it runs. By then the
            // full path below has been assigned, so it does not use the raw argument.
            this.validateRetainedState = validateRetainedState ?? (token => new InstallationStateValidator().Validate(this.machineDataDirectory, token, secretProtector));
            this.machineDataDirectory = Path.GetFullPath(machineDataDirectory);
            this.policy = policy ?? throw new ArgumentNullException(nameof(policy));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.delay = delay ?? throw new ArgumentNullException(nameof(delay));
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            configurationStore = new ConfigurationStore(this.machineDataDirectory);
            identityStore = new InstallationIdentityStore(this.machineDataDirectory);
            // With no protector, the activation store uses its own default protection.
            credentialStore = secretProtector == null ? new ActivationStore(this.machineDataDirectory) : new ActivationStore(this.machineDataDirectory, secretProtector);
            jobStore = new JobStore(this.machineDataDirectory);
            recentJobs = new RecentJobProjector(jobStore.Display);
            activityLog = new ActivityLog(this.machineDataDirectory, clock);
            this.workFolderAccess = workFolderAccess ?? new WorkFolderAccessChecker();
            NetworkAccessManager = new NetworkAccessManager(this.machineDataDirectory, secretProtector);
            // The process-wide NetworkWorkAccess.Manager is pointed at this instance only when the
            // default folder checker is used. Dispose clears it only if it still points here.
            if (workFolderAccess == null) NetworkWorkAccess.Manager = NetworkAccessManager;
            endpointSelector = testEndpointSelector;
            testRouting = testEndpointSelector != null;
            endpointDirectory = testEndpointDirectory;
        }
        /// <summary>
        /// Keeps only the most recent diagnostic for status and logs a one-line summary of it. A
        /// failed log write sets maintenanceUnavailable, which status reports as
        /// ActivityUnavailable. Any outcome other than the exact string success is logged as a
        /// warning.
        /// </summary>
        void IServiceFolderDiagnostics.RecordFolderDiagnostic(ServiceCommandDiagnostic diagnostic) {
            Volatile.Write(ref lastCommandDiagnostic, diagnostic);
            // The native error code is formatted with invariant culture, and none is written when
            // it is absent.
            var summary = "request=" + diagnostic.RequestId.ToString("D") + "; command=" + diagnostic.Command + "; code=" + diagnostic.ErrorCode + "; folder=" + diagnostic.FolderRole + "; stage=" + diagnostic.Stage + "; mode=" + diagnostic.AccessMode + "; windows=" + (diagnostic.NativeErrorCode == null ? "none" : diagnostic.NativeErrorCode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "; outcome=" + diagnostic.Outcome + "; settings=" + diagnostic.SettingsState;
            if (!activityLog.TryWrite(new ActivityEventArgs(diagnostic.TimestampUtc, null, "FolderDiagnostic", summary, diagnostic.Outcome == "success" ? ActivitySeverity.Information : ActivitySeverity.Warning), out _)) maintenanceUnavailable = true;
        }
        void IServiceCommandDiagnostics.RecordCommandOutcome(Guid requestId, ServiceDiagnosticOperation operation, ServiceDiagnosticOutcome outcome, Exception cause) {
            // Outcomes with an empty request id or an undefined enum value are dropped without
            // logging.
            if (requestId == Guid.Empty || !Enum.IsDefined(typeof(ServiceDiagnosticOperation), operation) || !Enum.IsDefined(typeof(ServiceDiagnosticOutcome), outcome)) return;
            // Falls back to the loaded assembly version when no service executable version was
            // supplied.
            var version = serviceExecutableVersion ?? typeof(CaldaroServiceRuntime).Assembly.GetName().Version;
            var summary = "request=" + requestId.ToString("D") + "; operation=" + operation + "; version=" + version + "; outcome=" + outcome.ToString().ToLowerInvariant() + "; " + ServiceFailureDiagnostics.CreateCauseMetadata(cause);
            if (!activityLog.TryWrite(new ActivityEventArgs(clock.UtcNow, null, "CommandOutcome", summary, outcome == ServiceDiagnosticOutcome.Success ? ActivitySeverity.Information : ActivitySeverity.Warning), out _)) maintenanceUnavailable = true;
        }
        /// <summary>
        /// A diagnostic stays visible for 24 hours. One stamped 10:00 UTC is returned until 10:00
        /// UTC the next day, then left out of status although it is still stored.
        /// </summary>
        private ServiceCommandDiagnostic CurrentCommandDiagnostic() { var diagnostic = Volatile.Read(ref lastCommandDiagnostic); return diagnostic != null && diagnostic.TimestampUtc >= clock.UtcNow.AddHours(-24) ? diagnostic : null; }
        public Task ProcessingFailure => processingFailure.Task;
        public async Task<ServiceStatusProjection> GetStatusAsync(CancellationToken cancellationToken) {
            // Before initialization, the startup status is returned without waiting on the gate,
            // so slow startup does not hold up status polling.
            ThrowIfDisposed(); if (!initialized) return StartupStatus; await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try {
                EnsureInitialized();
                var jobs = await jobStore.GetJobsAsync(null, cancellationToken).ConfigureAwait(false);
                // The active job is the earliest accepted job in an active state, with JobId
                // breaking ties. latest is the job with the most recent server contact, and it
                // feeds the endpoint and last-contact fields.
                var active = jobs.Where(item => ActiveStates.Contains(item.State)).OrderBy(item => item.Record.AcceptedAtUtc).ThenBy(item => item.Record.JobId).FirstOrDefault();
                var latest = jobs.Where(item => item.Record.LastServerCommunicationUtc != null).OrderByDescending(item => item.Record.LastServerCommunicationUtc.Value).FirstOrDefault();
                // The error fields are copied to locals so the fallbacks below can fill them
                // without changing the stored values.
                var hasCredential = credentialStore.TryGetKeyId(out var credentialId); var runtimeError = runtimeErrorCode; var runtimeMessage = runtimeErrorMessage;
                var activityCoordinator = coordinator;
                var activeMessage = activityCoordinator == null ? null : activityCoordinator.CurrentErrorMessage;
                // Priority order: a stored runtime error, then the coordinator's current error as
                // service_error, then a note that recovery residue was kept.
                if (string.IsNullOrWhiteSpace(runtimeError) && !string.IsNullOrWhiteSpace(activeMessage)) { runtimeError = "service_error"; runtimeMessage = activeMessage; }
                if (string.IsNullOrWhiteSpace(runtimeError) && jobStore.RecoveryResidueCount > 0) { runtimeError = "recovery_residue_retained"; runtimeMessage = "Saved work was recovered after an interruption. Incomplete temporary data was kept for support review; validated jobs can continue processing."; }
                // directoryStatus is null when routing uses a fixed selector. directory is null
                // when a directory service exists but has accepted no document.
                var directoryStatus = endpointDirectory?.Status; var directory = directoryStatus?.Accepted;
                // RoutingEndpoints is empty when a directory exists without an accepted document.
                // The directory counts as stale once more than 24 hours pass since its last check,
                // or since acceptance if it was never checked: accepted at 08:00 and unchecked, it
                // turns stale after 08:00 the next day. FailedCount also includes jobs whose
                // server status is terminal_failed. Activity text is cut to 64 and 256 characters.
                return new ServiceStatusProjection {
                    LocalControlReady = true,
                    ProcessingReady = true,
                    LastCommandDiagnostic = CurrentCommandDiagnostic(),
                    ServiceExecutableVersion = serviceExecutableVersion?.ToString(4), LoadedCoreVersion = typeof(CaldaroServiceRuntime).Assembly.GetName().Version.ToString(4), ServiceState = GetServiceState(), Enabled = configuration != null && configuration.Enabled, ConfigurationPresent = configuration != null, CredentialPresent = credentialStore.HasCredential, ActivationState = ActivationState(), ActivationErrorCode = activationFailure, CredentialKeyId = hasCredential ? credentialId : (Guid?)null, InstallationId = installation.InstallationId, QueueDepth = jobs.Count(item => ActiveStates.Contains(item.State)), NeedsReviewCount = jobs.Count(item => item.State == JobState.NeedsReview), FailedCount = jobs.Count(item => item.State == JobState.Failed || item.Record.ServerStatus == "terminal_failed"), ActivityUnavailable = maintenanceUnavailable, ActiveJobId = active == null ? null : (Guid?)active.Record.JobId, ActiveJobName = active == null ? null : active.Record.JobName, ActiveStage = active == null ? null : active.Record.DeliveryStage, ActiveEndpoint = active != null && !string.IsNullOrWhiteSpace(active.Record.ActiveEndpoint) ? active.Record.ActiveEndpoint : latest?.Record.ActiveEndpoint, AttentionCount = recentJobs.Query(jobs, new ServiceHistoryQuery { AttentionOnly = true }, clock.UtcNow).JobCount, LastSuccessfulCommunicationUtc = latest?.Record.LastServerCommunicationUtc, ErrorCode = runtimeError, ErrorMessage = runtimeMessage, Configuration = configuration, NetworkAccessProfiles = NetworkAccessManager.GetProfiles(), AvailableNetworkSessions = NetworkAccessManager.GetAvailableSessions(), EndpointProfile = testRouting ? "Test" : directoryStatus != null ? "Production" : ClientEndpointProfile.Name, Endpoints = endpointSelector.Observe(clock.UtcNow), RoutingEndpoints = directoryStatus != null && directory == null ? Array.Empty<string>() : endpointSelector.ConfiguredEndpoints.Select(uri => uri.AbsoluteUri).ToArray(), EndpointDirectorySource = directoryStatus == null ? "fixed" : directory == null ? "unavailable" : directory.Source, EndpointDirectoryRevision = directory?.Document.Revision, EndpointDirectoryIssuedAtUtc = directory?.Document.IssuedAtUtc, EndpointDirectoryLastCheckedAtUtc = directory?.LastCheckedAtUtc, EndpointDirectoryErrorCode = directoryStatus?.ErrorCode, EndpointDirectoryStale = directory != null && clock.UtcNow - (directory.LastCheckedAtUtc ?? directory.AcceptedAtUtc) > TimeSpan.FromHours(24), RecentJobs = recentJobs.Query(jobs, new ServiceHistoryQuery(), clock.UtcNow).Jobs, RecentActivity = activityLog.ReadRecent(20).Select(item => new ServiceActivityProjection { TimestampUtc = item.TimestampUtc, Severity = item.Severity.ToString(), JobId = item.JobId, Status = LimitProjectionText(item.Status, 64), Message = LimitProjectionText(item.Message, 256) }).ToArray()
                };
            } finally { gate.Release(); }
        }
        public async Task RetryJobAsync(Guid jobId, Guid requestId, CancellationToken token) {
            ThrowIfDisposed();
            await gate.WaitAsync(token).ConfigureAwait(false);
            try {
                EnsureInitialized();
                // A retry needs a configured, activated runtime that is not draining or stopping.
                // The job is re-queued against the current output folder and installation id.
                if (draining || stopping || configuration == null || !credentialStore.HasCredential) throw new InvalidOperationException("Finish setup, activate and configure folders before retrying a job.");
                await jobStore.RetryFailedJobAsync(jobId, requestId, installation.InstallationId, configuration.OutputFolder, clock.UtcNow, token).ConfigureAwait(false);
            } finally { gate.Release(); }
        }
        public async Task<ServiceJobDetails> GetJobDetailsAsync(Guid jobId, CancellationToken cancellationToken) {
            ThrowIfDisposed();
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try {
                EnsureInitialized();
                var job = await jobStore.GetJobAsync(jobId, cancellationToken).ConfigureAwait(false);
                // A job that does not exist returns null rather than throwing.
                return job == null ? null : RecentJobProjector.Details(job, jobStore.Display.Read(job.Record));
            } finally { gate.Release(); }
        }
        /// <summary>
        /// Builds the client under the gate, then makes the request after releasing it, so a slow
        /// server does not block other commands.
        /// </summary>
        public async Task<PlatformDesignList> GetDesignsAsync(CancellationToken cancellationToken) {
            ThrowIfDisposed();
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            PlatformApiClient client;
            try {
                EnsureInitialized();
                if (!credentialStore.HasCredential) throw new DesignCatalogException("credential_required", "Activate this installation before requesting available designs.");
                // The client limits each request attempt to 4 seconds.
                client = new PlatformApiClient(httpClient, endpointSelector, credentialStore, TimeSpan.FromSeconds(4), clock);
            } finally { gate.Release(); }
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                // The whole call, including any endpoint attempts inside the client, is capped at
                // 12 seconds.
                timeoutSource.CancelAfter(TimeSpan.FromSeconds(12));
                try {
                    var result = await client.GetDesignsAsync(timeoutSource.Token).ConfigureAwait(false);
                    // Results other than success map to coded exceptions in this order: rejected
                    // credentials, a connection diagnostic, a request timeout, endpoint cooldown,
                    // then a generic unavailable error.
                    if (result.Outcome == PlatformApiOutcome.Success) return result.Value;
                    if (result.Outcome == PlatformApiOutcome.AuthenticationFailure) throw new DesignCatalogException("credential_blocked", "Installation access was rejected. Contact the owner and refresh the design list.");
                    if (result.ConnectionDiagnostic != null) throw new DesignCatalogException("designs_connection_failed", result.ConnectionDiagnostic);
                    if (result.ErrorCode == "request_timeout") throw new DesignCatalogException("designs_timeout", "The Windows service did not receive the design list within its connection timeout. Try Refresh again.");
                    if (result.ErrorCode == "endpoint_cooldown") throw new DesignCatalogException("designs_retry_wait", "The server connection is waiting before retrying. Try Refresh again in a few seconds.");
                    throw new DesignCatalogException("designs_unavailable", "Available designs could not be refreshed. Check the server connection and try Refresh again. Queued jobs are unchanged.");
                } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
                    // Cancellation the caller did not request comes from the 12-second cap and is
                    // reported as a timeout. Caller cancellation propagates unchanged.
                    throw new DesignCatalogException("designs_timeout", "The design-list request timed out. Try Refresh when the server is reachable.");
                }
            }
        }
        /// <summary>
        /// Changes only the folders. The enabled flag and endpoints carry over from the saved
        /// configuration, and a first configuration gets the default origin for the current routing
        /// mode. The folders are then verified and saved through ApplyTransitionAsync.
        /// </summary>
        public async Task ConfigureAsync(AppConfiguration requested, CancellationToken cancellationToken) {
            ThrowIfDisposed();
            if (requested == null) throw new ConfigurationException("Folder configuration is required.");
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            long transitionGeneration;
            AppConfiguration snapshot;
            try {
                EnsureInitialized();
                // Claims a generation under the gate. Any later change that lands before the save
                // makes this command fail as superseded.
                transitionGeneration = ++configurationGeneration;
                snapshot = new AppConfiguration {
                    SchemaVersion = requested.SchemaVersion,
                    InputFolder = requested.InputFolder,
                    OutputFolder = requested.OutputFolder,
                    Enabled = configuration != null && configuration.Enabled,
                    Endpoints = configuration == null ? new[] { endpointDirectory == null ? ClientEndpointProfile.InitialOrigin : ClientEndpointProfile.ProductionOrigin } : configuration.Endpoints
                }.ValidateAndNormalize(false, false);
                // When there is no saved configuration, or either folder differs (compared
                // case-insensitively), the snapshot is normalized again with the last argument
                // true. Unchanged folders skip that pass.
                if (configuration == null || !string.Equals(configuration.InputFolder, snapshot.InputFolder, StringComparison.OrdinalIgnoreCase) || !string.Equals(configuration.OutputFolder, snapshot.OutputFolder, StringComparison.OrdinalIgnoreCase)) snapshot = snapshot.ValidateAndNormalize(false, true);
            } finally { gate.Release(); }
            // Runs outside the gate. verify is true, so folder access is checked before anything
            // is stopped.
            await ApplyTransitionAsync(snapshot, transitionGeneration, true, cancellationToken).ConfigureAwait(false);
        }
        public async Task SaveNetworkAccessAsync(NetworkAccessProfileRequest request, CancellationToken token) {
            ThrowIfDisposed();
            await gate.WaitAsync(token).ConfigureAwait(false);
            // Raising the generation makes a transition already in progress fail at its next
            // check, so it must be sent again under the new profile.
            try { EnsureInitialized(); NetworkAccessManager.SaveProfile(request); configurationGeneration++; }
            finally { gate.Release(); }
        }
        public async Task TestNetworkAccessAsync(AppConfiguration requested, CancellationToken token) {
            await gate.WaitAsync(token).ConfigureAwait(false);
            AppConfiguration snapshot;
            try {
                // Checks the requested settings, or the saved ones when none are given, without
                // saving or stopping anything.
                EnsureInitialized(); snapshot = requested ?? configuration;
                if (snapshot == null) throw new ConfigurationException("Folder configuration is required.");
                snapshot = snapshot.ValidateAndNormalize(false, false);
            } finally { gate.Release(); }
            // The folder check blocks, so it runs on the thread pool after the gate is released.
            await Task.Run(() => workFolderAccess.Verify(snapshot, token), token).ConfigureAwait(false);
        }
        /// <summary>
        /// Disabling saves the flag and signals both the coordinator and any transition to stop
        /// while still under the gate, so processing halts even if the transition that follows is
        /// superseded. Enabling saves only through the transition.
        /// </summary>
        public async Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken) {
            ThrowIfDisposed();
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            long transitionGeneration;
            AppConfiguration snapshot;
            try {
                EnsureInitialized();
                if (configuration == null) throw new ConfigurationException("Configuration must be saved before processing is enabled.");
                if (enabled && !credentialStore.HasCredential) throw new ConfigurationException("Confirmed activation is required before processing can be enabled.");
                transitionGeneration = ++configurationGeneration;
                snapshot = configuration.WithEnabled(enabled);
                if (!enabled) { configuration = configurationStore.Save(snapshot); transitionCancellation?.Cancel(); coordinator?.RequestStop(); }
            } finally { gate.Release(); }
            // verify follows enabled: enabling checks folder access, and disabling does not.
            await ApplyTransitionAsync(snapshot, transitionGeneration, enabled, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Steps in order: claim transitions, bind a cancellable token, verify folders, mark
        /// draining, stop the coordinator, then save and restart. The generation is rechecked at
        /// every gate entry because the gate is released between steps. A failure during save or
        /// restart is wrapped in ServiceSettingsWriteException, with a flag saying whether the save
        /// completed.
        /// </summary>
        private async Task ApplyTransitionAsync(AppConfiguration requested, long generation, bool verify, CancellationToken token) {
            var coordinatorDrained = false;
            // Holding transitions for the whole method keeps two transitions, or a transition and
            // a start, from interleaving their stop and restart steps.
            await transitions.WaitAsync(token).ConfigureAwait(false);
            try {
                await gate.WaitAsync(token).ConfigureAwait(false);
                // From here on, the method uses the transition token, so SetEnabledAsync(false) or
                // StopAsync can cancel the verify step and the later waits.
                try { EnsureCurrentGeneration(generation); transitionCancellation = CancellationTokenSource.CreateLinkedTokenSource(token); token = transitionCancellation.Token; }
                finally { gate.Release(); }
                if (verify) await Task.Run(() => workFolderAccess.Verify(requested, token), token).ConfigureAwait(false);
                await gate.WaitAsync(token).ConfigureAwait(false);
                // draining makes status report CancellingNetworkOperation and makes RetryJobAsync
                // refuse while the coordinator stops.
                try { EnsureCurrentGeneration(generation); draining = true; } finally { gate.Release(); }
                // The coordinator is stopped outside the gate, so status and other commands keep
                // working while it drains. coordinatorDrained tells the finally block that a
                // restart may be needed.
                await StopCoordinatorAsync().ConfigureAwait(false); coordinatorDrained = true;
                await gate.WaitAsync(token).ConfigureAwait(false);
                try {
                    // saved records whether configurationStore.Save returned, so the wrapped
                    // exception tells the caller whether the new settings reached disk.
                    EnsureCurrentGeneration(generation); var saved = false;
                    try {
                        // Clearing the runtime error before reconciling lets reconciliation record
                        // a fresh one, such as credential_required.
                        configuration = configurationStore.Save(requested); saved = true; runtimeErrorCode = null; runtimeErrorMessage = null; await ReconcileCoordinatorWithinGateAsync(token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exception) { throw new ServiceSettingsWriteException(exception, saved); }
                } finally { gate.Release(); }
            } finally {
                // Runs even after cancellation, so it waits on the gate without a token. If the
                // coordinator was stopped and this transition was superseded, cancelled or failed
                // to save, processing is restarted from the current settings so it is not left
                // stopped.
                await gate.WaitAsync().ConfigureAwait(false);
                try {
                    transitionCancellation?.Dispose();
                    transitionCancellation = null;
                    draining = false;
                    // Reconciliation returns at once when a coordinator is already running, when
                    // the runtime is stopping, or when settings are disabled. After a successful
                    // save, this step therefore changes nothing.
                    if (coordinatorDrained) await ReconcileCoordinatorWithinGateAsync(CancellationToken.None).ConfigureAwait(false);
                } finally { gate.Release(); transitions.Release(); }
            }
        }
        /// <summary>
        /// Example: ConfigureAsync claims generation 7, then SaveNetworkAccessAsync raises it to 8.
        /// The configure transition throws here at its next gate entry, and if that comes before
        /// its save step, nothing is saved.
        /// </summary>
        private void EnsureCurrentGeneration(long generation) { if (configurationGeneration != generation) throw new ConfigurationException("A newer configuration or access change superseded this command. Check the current settings and try again."); }
        /// <summary>
        /// Takes transitions before gate, in the same order ApplyTransitionAsync uses, and does
        /// nothing once the runtime is disposed.
        /// </summary>
        private async Task StartIfNeededAsync(CancellationToken token) {
            await transitions.WaitAsync(token).ConfigureAwait(false);
            try { await gate.WaitAsync(token).ConfigureAwait(false); try { if (!disposed) await ReconcileCoordinatorWithinGateAsync(token).ConfigureAwait(false); } finally { gate.Release(); } }
            finally { transitions.Release(); }
        }
        /// <summary>
        /// Shutdown order: mark stopping and cancel under the gate, wait for startup, stop the
        /// directory and the maintenance loop, wait out any activation pass, stop the coordinator
        /// under transitions, and finally await any start scheduled by activation. The gate wait
        /// takes no token, so a stop is never abandoned partway.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken) {
            if (disposed) return;
            await gate.WaitAsync().ConfigureAwait(false);
            // Raising the generation supersedes any transition in progress. stopping keeps
            // reconciliation and startup from creating a new coordinator.
            try { stopping = true; activationStop.Cancel(); configurationGeneration++; transitionCancellation?.Cancel(); coordinator?.RequestStop(); }
            finally { gate.Release(); }
            // Startup cancellation is expected here and ignored. Other startup failures are
            // handled inside InitializeStateAsync, which turns them into a status.
            Task pending; lock (initializationSync) pending = initializationTask; if (pending != null) try { await pending.ConfigureAwait(false); } catch (OperationCanceledException) { }
            endpointDirectory?.Stop();
            await StopMaintenanceAsync().ConfigureAwait(false);
            // Acquiring and then releasing activationTransitions waits for any activation pass to
            // finish; activationStop has already cancelled it.
            await activationTransitions.WaitAsync().ConfigureAwait(false); activationTransitions.Release();
            await transitions.WaitAsync().ConfigureAwait(false);
            try {
                draining = true;
                await StopCoordinatorAsync().ConfigureAwait(false);
            } finally { draining = false; transitions.Release(); }
            // A start scheduled by activation sees stopping during reconciliation and creates no
            // coordinator.
            await pendingStart.ConfigureAwait(false);
        }
        /// <summary>
        /// disposed is set only after StopAsync, because StopAsync returns early once it is true.
        /// The semaphores are disposed last since the stop path uses them, and a second call
        /// returns at once.
        /// </summary>
        public void Dispose() {
            if (disposed) return; StopAsync(CancellationToken.None).GetAwaiter().GetResult(); maintenanceCancellation?.Dispose(); disposed = true;
            if (coordinator != null) { coordinator.Dispose(); coordinator = null; }
            // Disposing writerLease closes the lock file so that another instance can open it.
            writerLease?.Dispose(); httpClient.Dispose(); endpointDirectory?.Dispose(); if (NetworkWorkAccess.Manager == NetworkAccessManager) NetworkWorkAccess.Manager = null; NetworkAccessManager.Dispose();
            transitions.Dispose(); activationStop.Dispose(); activationTransitions.Dispose();
            gate.Dispose();
        }
        /// <summary>
        /// Starts a coordinator only when the runtime is initialized, not stopping, has no
        /// coordinator running, and settings are enabled. Missing activation, or an endpoint
        /// directory that cannot route, records a runtime error for status instead. Every caller
        /// shown holds the gate.
        /// </summary>
        private async Task ReconcileCoordinatorWithinGateAsync(CancellationToken cancellationToken) {
            if (!initialized || stopping || coordinator != null || configuration == null || !configuration.Enabled) return;
            if (!credentialStore.HasCredential) { runtimeErrorCode = "credential_required"; runtimeErrorMessage = "Processing is enabled but this installation is not activated."; return; }
            if (endpointDirectory != null && !endpointDirectory.CanRoute) { runtimeErrorCode = "endpoint_routing_unavailable"; runtimeErrorMessage = "The retained endpoint directory requires operator attention. Jobs and credentials are preserved."; return; }
            var platformClient = new PlatformApiClient(httpClient, endpointSelector, credentialStore, policy.HttpClientTimeout, clock);
            coordinator = new CaldaroCoordinator(configuration, jobStore, platformClient, installation.InstallationId, policy, clock, delay, activityLog);
            // The completion task is observed so that a later fault is reported through
            // ProcessingFailure.
            await coordinator.StartAsync(cancellationToken).ConfigureAwait(false); coordinatorObservation = ObserveCoordinatorAsync(coordinator.Completion);
        }
        private async Task StopCoordinatorAsync() {
            if (coordinator == null) return;
            // Stopping passes no token, so the coordinator drains fully.
            await coordinator.StopAsync(CancellationToken.None).ConfigureAwait(false); coordinator.Dispose(); coordinator = null;
            // The observation is awaited only if it has already finished. One that is still
            // pending is dropped and completes on its own.
            if (coordinatorObservation != null && coordinatorObservation.IsCompleted) { await coordinatorObservation.ConfigureAwait(false); coordinatorObservation = null; }
        }
        private async Task ObserveCoordinatorAsync(Task completion) {
            // Any fault of the coordinator's completion task records processing_runtime_failed and
            // faults ProcessingFailure.
            try { await completion.ConfigureAwait(false); }
            catch (Exception) { runtimeErrorCode = "processing_runtime_failed"; runtimeErrorMessage = "The processing runtime stopped unexpectedly; Windows must restart the service."; processingFailure.TrySetException(new InvalidOperationException("The Caldaro processing runtime stopped unexpectedly.")); }
        }
        /// <summary>
        /// Priority order: draining, then the running coordinator's own state, then missing
        /// configuration, a missing credential while enabled, a stored runtime error, and finally
        /// Disabled. Any runtime error other than endpoint_routing_unavailable shows as
        /// FolderAccessRequired.
        /// </summary>
        private string GetServiceState() {
            if (draining || NetworkAccessManager.IsDraining) return "CancellingNetworkOperation";
            var activeState = coordinator;
            if (activeState != null) return activeState.CurrentState.ToString();
            if (configuration == null) return "ConfigurationRequired";
            if (configuration.Enabled && !credentialStore.HasCredential) return "CredentialRequired";
            if (runtimeErrorCode != null) return runtimeErrorCode == "endpoint_routing_unavailable" ? "RoutingAttentionRequired" : "FolderAccessRequired";
            return "Disabled";
        }
        /// <summary>
        /// Retained endpoints are validated first. Then the selector is chosen in this order: an
        /// injected test selector is left alone, an injected directory supplies its selector, a
        /// profile without production discovery gets a fixed single-origin selector, and otherwise
        /// a directory service with an on-disk cache is created and initialized.
        /// </summary>
        private void InitializeEndpointRouting() {
            if (testRouting) return;
            ClientEndpointProfile.ValidateRetainedEndpoints(configuration?.Endpoints, ClientEndpointProfile.IsStaging);
            if (endpointDirectory != null) { endpointDirectory.Initialize(); endpointSelector = endpointDirectory.Selector; return; }
            if (!ClientEndpointProfile.UsesProductionDiscovery) { endpointSelector = new EndpointSelector(new Uri[] { new Uri(ClientEndpointProfile.InitialOrigin) }, policy.InitialRetryDelay, policy.MaximumRetryDelay); return; }
            var validator = ClientEndpointProfile.CreateValidator();
            endpointDirectory = new EndpointDirectoryService(validator, ClientEndpointProfile.Baseline(validator), new EndpointCache(machineDataDirectory, validator), ClientEndpointProfile.CreateHttpClient(), new Uri("https://www.service.example/client/endpoints.json"), clock, policy.InitialRetryDelay, policy.MaximumRetryDelay);
            endpointDirectory.Initialize(); endpointSelector = endpointDirectory.Selector;
        }
        private void EnsureInitialized() { if (!initialized) throw new InvalidOperationException("The service runtime has not initialized."); }
        private void ThrowIfDisposed() { if (disposed) throw new ObjectDisposedException(nameof(CaldaroServiceRuntime)); }
        /// <summary>
        /// Truncates without adding an ellipsis: a 300-character message becomes its first 256
        /// characters. Null values and values within the limit pass through unchanged.
        /// </summary>
        private static string LimitProjectionText(string value, int maximumLength) => string.IsNullOrEmpty(value) || value.Length <= maximumLength ? value : value.Substring(0, maximumLength);

        private readonly bool enableMaintenance;
        private CancellationTokenSource maintenanceCancellation;
        private Task maintenanceTask;
        private volatile bool maintenanceUnavailable;
        private volatile bool activating;
        private string activationFailure;
        /// <summary>
        /// Jobs in these states count toward QueueDepth and can be reported as the active job.
        /// </summary>
        private static readonly JobState[] ActiveStates = new[] { JobState.Pending, JobState.ResultReceived, JobState.Publishing, JobState.TerminalReceived, JobState.TerminalPublishing };
        private ServiceCommandDiagnostic lastCommandDiagnostic;

        /// <summary>
        /// Runs maintenance every 30 seconds until StopMaintenanceAsync cancels it, and starts at
        /// most once per runtime. IO, access and invalid-operation failures set
        /// maintenanceUnavailable and the loop continues. Any other exception ends the loop with
        /// the flag set.
        /// </summary>
        private void StartMaintenance() { if (!enableMaintenance || maintenanceTask != null) return; maintenanceCancellation = new CancellationTokenSource(); var token = maintenanceCancellation.Token; maintenanceTask = Task.Run(async () => { try { while (true) { token.ThrowIfCancellationRequested(); try { await RunMaintenanceOnceAsync(token).ConfigureAwait(false); } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException) { maintenanceUnavailable = true; } await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false); } } catch (OperationCanceledException) when (token.IsCancellationRequested) { } catch (Exception) { maintenanceUnavailable = true; } }); }
        /// <summary>
        /// One pass: retry or refresh activation without a new key, prune the activity log and
        /// display data, then probe every endpoint in the current plan in parallel, outside the
        /// gate.
        /// </summary>
        internal async Task RunMaintenanceOnceAsync(CancellationToken token) {
            await ReconcileActivationAsync(null, token).ConfigureAwait(false);
            // Each pass resets the flag from the prune results, so it clears again once pruning
            // succeeds.
            maintenanceUnavailable = !activityLog.TryPrune();
            await gate.WaitAsync(token).ConfigureAwait(false);
            string key;
            EndpointSelector.AttemptPlan plan;
            try {
                EnsureInitialized(); var jobs = await jobStore.GetJobsAsync(null, token).ConfigureAwait(false); maintenanceUnavailable |= !jobStore.Display.TryPrune(jobs, clock.UtcNow);
                // Probing is skipped without a credential or a routable directory. A credential
                // that cannot be read also skips probing for this pass only.
                if (!credentialStore.HasCredential || (endpointDirectory != null && !endpointDirectory.CanRoute)) return;
                try { key = credentialStore.GetInstallationCredential(); } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException || exception is System.Security.Cryptography.CryptographicException) { return; }
                // The plan is captured under the gate. ProbeAsync then records results only for
                // endpoints the plan still treats as current.
                plan = endpointSelector.CaptureProbe(); } finally { gate.Release(); }
            await Task.WhenAll(plan.Endpoints.Select(endpoint => ProbeAsync(plan, endpoint, key, token))).ConfigureAwait(false);
        }
        /// <summary>
        /// Sends an authenticated HEAD request for one origin's design list with a 4-second budget
        /// and records one outcome. 200 is available, 401 or 403 is access_rejected, 429 or any 5xx
        /// is server_busy, and anything else is unexpected_response. Timeouts and connection or IO
        /// failures keep unreachable. The observation time is taken before the request.
        /// </summary>
        private async Task ProbeAsync(EndpointSelector.AttemptPlan plan, Uri endpoint, string key, CancellationToken token) {
            if (!plan.IsCurrent(endpoint)) return;
            var observedAt = clock.UtcNow; var outcome = "unreachable";
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var request = new HttpRequestMessage(HttpMethod.Head, new Uri(endpoint, "api/v1/designs"))) {
                // Each probe carries a fresh correlation id.
                budget.CancelAfter(TimeSpan.FromSeconds(4)); request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key); request.Headers.Add("x-correlation-id", Guid.NewGuid().ToString("D"));
                try { using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, budget.Token).ConfigureAwait(false)) outcome = response.StatusCode == HttpStatusCode.OK ? "available" : response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden ? "access_rejected" : (int)response.StatusCode >= 500 || response.StatusCode == (HttpStatusCode)429 ? "server_busy" : "unexpected_response"; }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
                catch (HttpRequestException) { }
                catch (IOException) { }
            }
            // A cancelled maintenance token throws here, so no outcome is recorded during
            // shutdown.
            token.ThrowIfCancellationRequested(); plan.RecordObservation(endpoint, outcome, observedAt);
        }
        /// <summary>
        /// Awaits the loop so that no pass is still running when StopAsync moves on.
        /// </summary>
        private async Task StopMaintenanceAsync() { maintenanceCancellation?.Cancel(); if (maintenanceTask != null) await maintenanceTask.ConfigureAwait(false); }
        public async Task<ServiceHistoryProjection> GetHistoryAsync(ServiceHistoryQuery query, CancellationToken token) {
            // An invalid query fails before the gate is taken.
            ThrowIfDisposed(); if (query == null || !query.IsValid()) throw new ArgumentException("The history query is invalid."); await gate.WaitAsync(token).ConfigureAwait(false);
            // ActivityUnavailable combines the maintenance flag with the activity page's own flag.
            try { EnsureInitialized(); var jobs = await jobStore.GetJobsAsync(null, token).ConfigureAwait(false); var result = recentJobs.Query(jobs, query, clock.UtcNow); result.ActivityUnavailable = maintenanceUnavailable;
                // Activity is read a page at a time from the given offset. Job names are filled in
                // only for jobs still in the store.
                if (query.IncludeActivity) { var page = activityLog.ReadPage(query.ActivityOffset, ServiceHistoryQuery.ActivityPageSize); var names = jobs.ToDictionary(job => job.Record.JobId, job => job.Record.JobName); result.ActivityCount = page.Total; result.ActivityOffset = page.Offset; result.ActivityUnavailable |= page.Unavailable; result.Activity = page.Entries.Select(item => new ServiceActivityProjection { TimestampUtc = item.TimestampUtc, Severity = item.Severity.ToString(), JobId = item.JobId, JobName = item.JobId != null && names.ContainsKey(item.JobId.Value) ? names[item.JobId.Value] : null, Status = LimitProjectionText(item.Status, 64), Message = LimitProjectionText(item.Message, 256) }).ToArray(); }
                return result; } finally { gate.Release(); }
        }
        /// <summary>
        /// The key format is checked before any lock is taken. Then the shared activation pass runs
        /// with the key.
        /// </summary>
        public async Task ActivateAsync(string activationKey, CancellationToken cancellationToken) { if (!CredentialStore.TryValidateSiteKey(activationKey, out _)) throw new ConfigurationException("The activation key format is invalid."); await ReconcileActivationAsync(activationKey, cancellationToken).ConfigureAwait(false); }

        /// <summary>
        /// With a key, this creates or matches a pending activation and reports failure by throwing
        /// ActivationException. With null, as maintenance calls it, it only retries an existing
        /// envelope and stays quiet. Each pass is capped at 12 seconds, and only one pass runs at a
        /// time. Endpoints are tried in plan order until one grants access or gives a definitive
        /// answer.
        /// </summary>
        private async Task ReconcileActivationAsync(string activationKey, CancellationToken cancellationToken) {
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, activationStop.Token)) {
            budget.CancelAfter(TimeSpan.FromSeconds(12)); var token = budget.Token;
            // If the 12-second budget runs out while another pass holds the lock, an explicit
            // activation reports activation_pending and maintenance simply returns. Cancellation
            // by the caller or by stop propagates.
            try { await activationTransitions.WaitAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !activationStop.IsCancellationRequested) { if (activationKey != null) throw new ActivationException("activation_pending"); return; }
            try {
                await gate.WaitAsync(token).ConfigureAwait(false);
                ActivationEnvelope state; EndpointSelector.AttemptPlan plan;
                try {
                    // A stop cancels the pass with OperationCanceledException even when the budget
                    // has not run out.
                    EnsureInitialized(); if (stopping) throw new OperationCanceledException(token); state = credentialStore.Read(); plan = endpointSelector.CaptureProbe();
                    // A new key creates a pending envelope bound to the installation id and to the
                    // origins of the current plan. It is saved before any network call.
                    if (state == null) { if (activationKey == null) return; state = ActivationStore.Create(installation.InstallationId, activationKey, plan.Endpoints.Select(endpoint => endpoint.AbsoluteUri).ToArray()); credentialStore.Save(state); }
                    else { if (activationKey != null && state.Confirmed) throw new ActivationException("installation_already_activated"); if (activationKey != null && !string.Equals(activationKey, state.ActivationKey, StringComparison.Ordinal)) throw new ActivationException("activation_pending"); }
                    // Status shows activating while an unconfirmed envelope is being sent.
                    activating = !state.Confirmed; if (activationKey != null) activationFailure = null;
                } finally { gate.Release(); }
                var api = new ActivationApiClient(httpClient);
                foreach (var endpoint in plan.Endpoints) {
                    // A pending activation is sent only to origins recorded when it was created,
                    // compared case-insensitively, so a changed routing plan cannot redirect it.
                    // Endpoints the plan no longer treats as current are skipped.
                    if (!plan.IsCurrent(endpoint) || (!state.Confirmed && !state.Origins.Contains(endpoint.AbsoluteUri, StringComparer.OrdinalIgnoreCase))) continue;
                    if (endpointDirectory != null && !endpointDirectory.CanRoute) break;
                    var result = await api.SendAsync(endpoint, state, false, token).ConfigureAwait(false);
                    // A pending activation refused with a definitive authentication_failed gets
                    // one more attempt with the third argument set to true.
                    if (!state.Confirmed && result.Access == null && result.Definitive && result.ErrorCode == "authentication_failed") result = await api.SendAsync(endpoint, state, true, token).ConfigureAwait(false);
                    if (result.Access != null) {
                        await gate.WaitAsync(token).ConfigureAwait(false);
                        try {
                            if (stopping) throw new OperationCanceledException(token);
                            // The envelope is reread under the gate. If its credential id changed
                            // during the network call, the pass fails instead of overwriting newer
                            // state.
                            var confirmed = credentialStore.Read(); if (confirmed == null || confirmed.CredentialId != state.CredentialId) throw new InvalidOperationException("Activation changed while awaiting confirmation.");
                            state.SiteId = result.Access.SiteId; state.ActivatedAt = result.Access.ActivatedAt; state.AccessEnabled = result.Access.AccessEnabled; state.AccessRevision = result.Access.AccessRevision; state.ActivationKey = null;
                            // The activation key is cleared from the in-memory state. The envelope
                            // is written only when its confirmation, access revision or enabled
                            // flag differs from what is stored.
                            if (!confirmed.Confirmed || confirmed.AccessRevision != state.AccessRevision || confirmed.AccessEnabled != state.AccessEnabled) credentialStore.Save(state);
                            activationFailure = state.AccessEnabled ? null : "installation_access_disabled";
                            // When access is enabled, the coordinator is told the credential
                            // changed, credential-blocked jobs resume, and endpoint observations
                            // reset. If nothing is running, a start is scheduled on the thread
                            // pool rather than awaited here, since StartIfNeededAsync takes
                            // transitions before the gate.
                            if (state.AccessEnabled) { coordinator?.NotifyCredentialChanged(); await jobStore.ResumeCredentialBlockedJobsAsync(clock.UtcNow, token).ConfigureAwait(false); endpointSelector.ResetObservations(); if (coordinator == null && pendingStart.IsCompleted) pendingStart = Task.Run(() => StartIfNeededAsync(CancellationToken.None)); }
                            runtimeErrorCode = null; runtimeErrorMessage = null;
                            // The seed file is removed after confirmation. A failed delete is
                            // ignored.
                            var seed = Path.Combine(machineDataDirectory, "site-credential.bin"); try { if (File.Exists(seed)) File.Delete(seed); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                            return;
                        } finally { gate.Release(); }
                    }
                    // A definitive failure is recorded for status. A pending envelope is rejected
                    // unless the code is installation_credential_revoked or
                    // installation_access_disabled. Only an explicit activation throws.
                    if (result.Definitive) { activationFailure = result.ErrorCode; if (!state.Confirmed && result.ErrorCode != "installation_credential_revoked" && result.ErrorCode != "installation_access_disabled") credentialStore.RejectPending(state.CredentialId); if (activationKey != null) throw new ActivationException(result.ErrorCode); return; }
                }
                // No endpoint gave a definitive answer, so an explicit activation is reported as
                // still pending.
                if (activationKey != null) throw new ActivationException("activation_pending");
            } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !activationStop.IsCancellationRequested) { if (activationKey != null) throw new ActivationException("activation_pending"); }
            finally { activating = false; activationTransitions.Release(); }
            }
        }
        /// <summary>
        /// Priority order: activating, then pending, not_activated, access_rejected for a revoked
        /// credential or failed authentication, and finally activated or access_disabled from the
        /// stored flag.
        /// </summary>
        private string ActivationState() { if (activating) return "activating"; var state = credentialStore.Read(); if (state != null && !state.Confirmed) return "pending"; if (state == null) return "not_activated"; if (activationFailure == "installation_credential_revoked" || activationFailure == "authentication_failed") return "access_rejected"; return state.AccessEnabled ? "activated" : "access_disabled"; }
    }
}
