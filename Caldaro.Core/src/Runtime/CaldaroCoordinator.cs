/*
 * Runs the input-watching and job-processing loops as one supervised unit and reports what they
 * do. The constructor validates the configuration and wires a scanner, an input monitor and a job
 * processor over the same store, folders and policy. All three Activity events route through
 * OnActivity, which logs each entry, re-raises it, and maps folder, sign-in and runtime-error
 * statuses onto the coordinator state. StartAsync loads the store and starts both loops on the
 * thread pool under one cancellation source; StopAsync cancels and awaits them, and lifecycleGate
 * keeps those two from overlapping. Every state change goes through SetStatus, which guards it
 * with statusGate, logs it and raises StatusChanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Configuration;
using Caldaro.Core.Files;
using Caldaro.Core.Jobs;
using Caldaro.Core.Network;

namespace Caldaro.Core.Runtime
{
    public sealed class CaldaroCoordinator : IDisposable
    {
        private readonly JobStore jobStore;
        private readonly InputScanner scanner;
        private readonly InputMonitor inputMonitor;
        private readonly IJobProcessor processor;
        private readonly ActivityLog activityLog;
        /// <summary>
        /// Allows one StartAsync or StopAsync at a time; RequestStop and Dispose do not take it.
        /// </summary>
        private readonly SemaphoreSlim lifecycleGate = new SemaphoreSlim(1, 1);
        private readonly object statusGate = new object();
        /// <summary>
        /// Source shared by both loops of the current run, and null before the first start and
        /// after StopAsync. A run that ends by itself keeps its source until the next start or
        /// stop.
        /// </summary>
        private CancellationTokenSource runCancellation;
        /// <summary>
        /// Supervisor task of the current run, not the loops themselves. It stays set after the run
        /// ends until StopAsync clears it.
        /// </summary>
        private Task runTask;
        private CoordinatorState currentState;
        private string currentStatusMessage = "Stopped.";
        private bool disposed;
        /// <summary>
        /// 0 until the first log-write failure is reported, then 1 for the rest of the instance's
        /// life, so at most one LogError event is raised.
        /// </summary>
        private int logFailureReported;

        public CaldaroCoordinator(
            AppConfiguration configuration,
            JobStore jobStore,
            PlatformApiClient platformApiClient,
            Guid installationId,
            ProcessingPolicy policy,
            IClock clock,
            IDelay delay,
            ActivityLog activityLog = null)
        {
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (installationId == Guid.Empty) throw new ArgumentException("A non-empty installation ID is required.", "installationId");
            // Only the normalized copy's folders are used below.
            AppConfiguration normalized = configuration.ValidateAndNormalize(false, false);
            this.jobStore = jobStore ?? throw new ArgumentNullException("jobStore");
            policy = policy ?? throw new ArgumentNullException("policy");
            clock = clock ?? throw new ArgumentNullException("clock");
            delay = delay ?? throw new ArgumentNullException("delay");
            // Null disables file logging; events and status changes are still raised.
            this.activityLog = activityLog;
            FileReadinessChecker readinessChecker = new FileReadinessChecker(policy);
            InputParser parser = new InputParser();
            scanner = new InputScanner(normalized.InputFolder, readinessChecker, parser, jobStore, clock, installationId, normalized.OutputFolder);
            PlatformOutputWriter outputWriter = new PlatformOutputWriter();
            processor = new PlatformJobProcessor(jobStore, platformApiClient, outputWriter, normalized.OutputFolder, policy, clock, delay);
            inputMonitor = new InputMonitor(normalized.InputFolder, scanner, policy, clock);
            // Every component's activity passes through OnActivity, so logging and state mapping
            // apply to all three; Dispose removes these handlers.
            scanner.Activity += OnActivity;
            inputMonitor.Activity += OnActivity;
            processor.Activity += OnActivity;
        }

        public event EventHandler<ActivityEventArgs> Activity;
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        public CoordinatorState CurrentState { get { lock (statusGate) return currentState; } }

        /// <summary>
        /// Returns the status message only in the Error, WaitingForFolder and
        /// WaitingForWindowsSignIn states, and null otherwise.
        /// </summary>
        internal string CurrentErrorMessage
        {
            get
            {
                lock (statusGate)
                {
                    return currentState == CoordinatorState.Error || currentState == CoordinatorState.WaitingForFolder ||
                        currentState == CoordinatorState.WaitingForWindowsSignIn ? currentStatusMessage : null;
                }
            }
        }

        public bool IsRunning
        {
            get
            {
                // The field is read once, without a lock, so the null check and the IsCompleted
                // test see the same task.
                Task task = runTask;
                return task != null && !task.IsCompleted;
            }
        }

        /// <summary>
        /// Completes at once when no run has started, or after StopAsync has cleared the run.
        /// </summary>
        public Task Completion { get { return runTask ?? Task.CompletedTask; } }

        /// <summary>
        /// Returns without change if a run is still active. Store initialization runs on the thread
        /// pool and honours cancellationToken. If it or anything before the loops start throws,
        /// including a cancellation, the state becomes Error and the exception propagates. The
        /// loops use a new source rather than cancellationToken, so cancelling the start request
        /// later does not stop processing.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            await lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (runTask != null && !runTask.IsCompleted) return;
                SetStatus(CoordinatorState.Starting, "Loading the durable queue.");
                try
                {
                    await Task.Run(() => jobStore.InitializeAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
                    // A run that ended by itself leaves its source behind; it is disposed here.
                    runCancellation?.Dispose();
                    runCancellation = new CancellationTokenSource();
                    CancellationToken token = runCancellation.Token;
                    // Watching is set before the loops start, so events they raise early can
                    // already move the state to a waiting or error state.
                    SetStatus(CoordinatorState.Watching, "Watching for .LDS input files.");
                    Task monitor = Task.Run(() => inputMonitor.RunAsync(token), token);
                    Task process = Task.Run(() => processor.RunAsync(token), token);
                    // Both loops share one token, so cancelling it through RequestStop, StopAsync
                    // or Dispose stops them together.
                    runTask = SuperviseProcessingAsync(monitor, process, runCancellation);
                }
                catch
                {
                    SetStatus(CoordinatorState.Error, "Caldaro could not start. See the activity details.");
                    throw;
                }
            }
            finally
            {
                lifecycleGate.Release();
            }
        }

        /// <summary>
        /// Forwards a credential change straight to the processor without taking lifecycleGate.
        /// </summary>
        public void NotifyCredentialChanged()
        {
            ((PlatformJobProcessor)processor).NotifyCredentialChanged();
        }

        /// <summary>
        /// Cancels the run without waiting, so it can be called while StartAsync or StopAsync holds
        /// lifecycleGate. runTask stays set, and StopAsync is still needed to await the loops and
        /// reach Stopped. The Stopping status is set even when nothing is running.
        /// </summary>
        public void RequestStop()
        {
            CancellationTokenSource source = runCancellation;
            // StopAsync may dispose the source after it was read here; that run has already ended.
            if (source != null) try { source.Cancel(); } catch (ObjectDisposedException) { }
            SetStatus(CoordinatorState.Stopping, "Cancelling active work; waiting for filesystem operations to finish.");
        }

        /// <summary>
        /// Cancels the run, waits for the supervisor, then clears the run so a later StartAsync
        /// builds a fresh one. Any failure other than a cancellation is reported as a RuntimeError
        /// activity raised directly, not through OnActivity, so it does not set Error before
        /// Stopped. Only the wait for lifecycleGate honours cancellationToken, and disposal is not
        /// checked, so this can still await a run that Dispose cancelled.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // With no run, this only records Stopped.
                if (runTask == null)
                {
                    SetStatus(CoordinatorState.Stopped, "Stopped.");
                    return;
                }
                SetStatus(CoordinatorState.Stopping, "Stopping safely.");
                // Cancelling a run that already ended by itself has no effect, and its source is
                // still undisposed at this point.
                runCancellation.Cancel();
                try
                {
                    await runTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                    RaiseActivity(new ActivityEventArgs(DateTime.UtcNow, null, "RuntimeError",
                        "The processing runtime stopped unexpectedly; durable state remains on disk.", ActivitySeverity.Error));
                }
                finally
                {
                    // The finally clears the run even when the wait failed, so an awaited run
                    // always leaves the coordinator restartable.
                    runCancellation.Dispose();
                    runCancellation = null;
                    runTask = null;
                }
                SetStatus(CoordinatorState.Stopped, "Stopped. Durable jobs remain on disk.");
            }
            finally
            {
                lifecycleGate.Release();
            }
        }

        /// <summary>
        /// Cancels any run without awaiting it and unsubscribes from the components, so their later
        /// events no longer reach Activity. The state and runTask are left as they are.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            CancellationTokenSource source = runCancellation;
            if (source != null) source.Cancel();
            scanner.Activity -= OnActivity;
            inputMonitor.Activity -= OnActivity;
            processor.Activity -= OnActivity;
        }

        /// <summary>
        /// Turns an unexpected end of the loops into a RuntimeError activity and the Error state
        /// before rethrowing, so the fault is reported even if nobody awaits Completion. A
        /// requested stop completes normally.
        /// </summary>
        private async Task SuperviseProcessingAsync(Task monitorTask, Task processorTask, CancellationTokenSource runSource)
        {
            try
            {
                await AwaitProcessingLoopsAsync(monitorTask, processorTask, runSource).ConfigureAwait(false);
            }
            catch (Exception)
            {
                RaiseActivity(new ActivityEventArgs(DateTime.UtcNow, null, "RuntimeError",
                    "The processing runtime stopped unexpectedly; durable state remains on disk.", ActivitySeverity.Error));
                SetStatus(CoordinatorState.Error, "Processing stopped because of an unexpected error.");
                throw;
            }
        }

        /// <summary>
        /// Waits for the first loop to end, then checks the shared source to decide whether that
        /// end was requested. If it was, any outcome of the two loops counts as a clean stop. If
        /// not, the other loop is cancelled and, once both finish, InvalidOperationException is
        /// thrown whatever they returned.
        /// </summary>
        internal static async Task AwaitProcessingLoopsAsync(Task monitorTask, Task processorTask, CancellationTokenSource runSource)
        {
            if (monitorTask == null) throw new ArgumentNullException("monitorTask");
            if (processorTask == null) throw new ArgumentNullException("processorTask");
            if (runSource == null) throw new ArgumentNullException("runSource");
            await Task.WhenAny(monitorTask, processorTask).ConfigureAwait(false);
            // Sampled right after the first loop ends. A loop that returns, even normally, or
            // faults while nothing has cancelled the source counts as unexpected.
            bool expectedStop = runSource.IsCancellationRequested;
            // Cancelling stops the remaining loop so that WhenAll can finish.
            if (!expectedStop) runSource.Cancel();
            try
            {
                await Task.WhenAll(monitorTask, processorTask).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (expectedStop)
            {
                return;
            }
            catch (Exception)
            {
                if (expectedStop) return;
                throw new InvalidOperationException("An Caldaro processing loop stopped unexpectedly.");
            }
            if (!expectedStop) throw new InvalidOperationException("An Caldaro processing loop stopped unexpectedly.");
        }

        /// <summary>
        /// Forwards the event first, then updates state only for events without a job, treating
        /// Guid.Empty as no job. Example: a ScanError with no job ID moves the state to
        /// WaitingForFolder with the event's message, and a later ScanRecovered returns it to
        /// Watching. ScanRecovered in any other state, such as Error or Stopping, changes nothing.
        /// </summary>
        internal void OnActivity(object sender, ActivityEventArgs eventArgs)
        {
            RaiseActivity(eventArgs);
            if (eventArgs.JobId.HasValue && eventArgs.JobId.Value != Guid.Empty) return;
            if (eventArgs.Status == "WaitingForWindowsSignIn")
            {
                SetStatus(CoordinatorState.WaitingForWindowsSignIn, "Waiting for Windows sign-in.");
            }
            else if (eventArgs.Status == "ScanError" || eventArgs.Status == "InputBlocked")
            {
                SetStatus(CoordinatorState.WaitingForFolder, eventArgs.Message);
            }
            else if (eventArgs.Status == "ScanRecovered" && (CurrentState == CoordinatorState.WaitingForFolder ||
                CurrentState == CoordinatorState.WaitingForWindowsSignIn))
            {
                SetStatus(CoordinatorState.Watching, "Watching for .LDS input files.");
            }
            else if (eventArgs.Status == "RuntimeError")
            {
                SetStatus(CoordinatorState.Error, eventArgs.Message);
            }
        }

        /// <summary>
        /// Writes to the log before calling handlers, so when logging works a handler sees an event
        /// that is already on disk.
        /// </summary>
        private void RaiseActivity(ActivityEventArgs eventArgs)
        {
            ReportLogFailure(TryLog(eventArgs));
            EventHandler<ActivityEventArgs> handler = Activity;
            if (handler != null) handler(this, eventArgs);
        }

        /// <summary>
        /// The lock covers only the two fields. Logging and handlers run outside it on the calling
        /// thread, which may be a loop's thread-pool thread, so a handler may find CurrentState
        /// already changed by a later call.
        /// </summary>
        private void SetStatus(CoordinatorState state, string message)
        {
            lock (statusGate)
            {
                currentState = state;
                currentStatusMessage = message;
            }
            StatusChangedEventArgs statusArgs = new StatusChangedEventArgs(state, message);
            string failure = null;
            // Status entries use the current time, since StatusChangedEventArgs carries no
            // timestamp.
            if (activityLog != null) activityLog.TryWrite(statusArgs, DateTime.UtcNow, out failure);
            ReportLogFailure(failure);
            EventHandler<StatusChangedEventArgs> handler = StatusChanged;
            if (handler != null) handler(this, statusArgs);
        }

        private string TryLog(ActivityEventArgs eventArgs)
        {
            if (activityLog == null) return null;
            string failure;
            activityLog.TryWrite(eventArgs, out failure);
            return failure;
        }

        /// <summary>
        /// Raises LogError straight to the handlers instead of through RaiseActivity, so the notice
        /// is not itself written to the failing log. Only the first failure is reported, because
        /// the exchange sets the flag for good.
        /// </summary>
        private void ReportLogFailure(string failure)
        {
            if (failure == null || Interlocked.Exchange(ref logFailureReported, 1) != 0) return;
            EventHandler<ActivityEventArgs> handler = Activity;
            if (handler != null)
            {
                handler(this, new ActivityEventArgs(DateTime.UtcNow, null, "LogError", failure, ActivitySeverity.Error));
            }
        }

        /// <summary>
        /// Maps null or whitespace-only text to a fixed message, replaces line breaks with spaces,
        /// trims, and caps the result at 512 characters, the same as the log's message limit.
        /// </summary>
        private static string SafeMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "An unspecified runtime error occurred.";
            string cleaned = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return cleaned.Length <= 512 ? cleaned : cleaned.Substring(0, 512);
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException("CaldaroCoordinator");
        }
    }

    /// <summary>
    /// The timestamp is converted to UTC on construction: ToUniversalTime treats Unspecified as
    /// local time and leaves a Utc value unchanged. A null or Guid.Empty JobId marks an event that
    /// OnActivity treats as not tied to a job.
    /// </summary>
    public sealed class ActivityEventArgs : EventArgs
    {
        public ActivityEventArgs(DateTime timestampUtc, Guid? jobId, string status, string message, ActivitySeverity severity)
        {
            TimestampUtc = timestampUtc.ToUniversalTime();
            JobId = jobId;
            Status = status;
            Message = message;
            Severity = severity;
        }

        public DateTime TimestampUtc { get; private set; }
        public Guid? JobId { get; private set; }
        public string Status { get; private set; }
        public string Message { get; private set; }
        public ActivitySeverity Severity { get; private set; }
    }

    /// <summary>
    /// Carries a state and its message with no timestamp; SetStatus stamps the time when logging
    /// it.
    /// </summary>
    public sealed class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(CoordinatorState state, string message)
        {
            State = state;
            Message = message;
        }

        public CoordinatorState State { get; private set; }
        public string Message { get; private set; }
    }
}
