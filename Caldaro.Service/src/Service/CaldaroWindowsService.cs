/*
 * Hosts the Caldaro service runtime under the service control manager or as a console process, and
 * also acts as an installation helper. Main chooses the mode from its arguments. The prepare and
 * verify commands run on a bounded worker thread and report a SetupResult as the exit code. The
 * --console mode runs until Ctrl+C, and any other arguments hand the service to ServiceBase.Run.
 * Both hosting paths run RunHostAsync, which watches the control server, the session access server
 * and the runtime's processing-failure task. Stopping cancels the token, stops the runtime, waits
 * for the host and disposes; this drain runs on a background thread bounded by a 20 s grace
 * period, and the process is terminated if the drain overruns or throws.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Configuration;
using Caldaro.Core.Control;
using Caldaro.Core.Runtime;
using Caldaro.Core.Security;
using Caldaro.Setup;

namespace Caldaro.Service;

/// <summary>
/// The gate lock guards cancellation, runtime and hostTask, which OnStart sets together and
/// DrainHost takes and clears together, so neither ever sees a partly set trio.
/// </summary>
public sealed class CaldaroWindowsService : ServiceBase
{
    private readonly object gate = new();
    private CancellationTokenSource? cancellation;
    private CaldaroServiceRuntime? runtime;
    private Task? hostTask;
    /// <summary>
    /// Holds 0 while running and 1 once StopHost has begun; the fault continuation in OnStart reads
    /// it to tell a crash from a fault caused by stopping.
    /// </summary>
    private int stopping;

    public CaldaroWindowsService()
    {
        ServiceName = "CaldaroService";
        CanStop = true;
        CanShutdown = true;
        // Needed so OnSessionChange is called and can revoke network access on logoff.
        CanHandleSessionChangeEvent = true;
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        lock (gate)
        {
            // A second start while a host task is held does nothing; DrainHost clears hostTask, so
            // a start after a stop begins a fresh host.
            if (hostTask != null) return;
            cancellation = new CancellationTokenSource();
            // Resets the flag left at 1 by a previous stop, so a fault in the new host again
            // counts as a crash.
            Volatile.Write(ref stopping, 0);
            runtime = new CaldaroServiceRuntime(
                ConfigurationStore.GetDefaultLocalDataDirectory(),
                typeof(CaldaroWindowsService).Assembly.GetName().Version);
            // Locals are captured so the host keeps this start's runtime and token even after
            // DrainHost nulls the fields.
            var startedRuntime = runtime;
            var startedToken = cancellation.Token;
            hostTask = Task.Run(() => RunHostAsync(startedRuntime, startedToken));
            // Runs only on faults. A fault while stopping is still 0 ends the process through
            // Environment.FailFast. A fault during a stop is left to Drain, which rethrows it so
            // that TryDrain reports failure.
            hostTask.ContinueWith(task =>
            {
                if (Volatile.Read(ref stopping) == 0)
                    Environment.FailFast(ServiceFailureDiagnostics.CreateMessage(task.Exception!));
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        // Taken under gate so the revoke cannot race DrainHost clearing runtime; after a stop,
        // runtime is null and nothing is revoked.
        if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            lock (gate) runtime?.NetworkAccessManager.RevokeSession(changeDescription.SessionId);
        base.OnSessionChange(changeDescription);
    }
    /// <summary>
    /// Asks the service control manager for 25 s, which covers the 20 s GracePeriod with 5 s to
    /// spare. Off Windows (mono-service) there is no service control manager to ask, and Mono does
    /// not implement the request, so the stop drains without it.
    /// </summary>
    protected override void OnStop() { if (Environment.OSVersion.Platform == PlatformID.Win32NT) RequestAdditionalTime(25000); StopHost(); }
    /// <summary>
    /// Unlike OnStop, this path requests no extra time before draining.
    /// </summary>
    protected override void OnShutdown() { StopHost(); base.OnShutdown(); }

    /// <summary>
    /// Uses its own runtime and token source, not the fields, so console mode never touches gate.
    /// The caller's token only completes requestedStop; the host's token is cancelled by Drain
    /// alone.
    /// </summary>
    public async Task RunConsoleAsync(CancellationToken cancellationToken)
    {
        var consoleRuntime = new CaldaroServiceRuntime(
            ConfigurationStore.GetDefaultLocalDataDirectory(),
            typeof(CaldaroWindowsService).Assembly.GetName().Version);
        var consoleCancellation = new CancellationTokenSource();
        // Asynchronous continuations keep the code after WhenAny off the thread that cancels the
        // caller's token, such as the Ctrl+C handler.
        var requestedStop = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = cancellationToken.Register(() => requestedStop.TrySetResult(true));
        var running = Task.Run(() => RunHostAsync(consoleRuntime, consoleCancellation.Token));
        try
        {
            await Task.WhenAny(running, requestedStop.Task).ConfigureAwait(false);
            // If the host ended first, awaiting it rethrows its fault. If the stop request won,
            // the host is still running and Drain waits for it.
            if (running.IsCompleted) await running.ConfigureAwait(false);
        }
        finally
        {
            // A host that faulted on its own has nothing left to wait for; its fault is already
            // on its way to the caller, so the drain must not fail on it again.
            if (!ServiceShutdown.TryDrain(
                () => Drain(consoleRuntime, consoleCancellation, running.IsFaulted ? null : running),
                ServiceShutdown.GracePeriod))
                ServiceShutdown.StopProcess(IntPtr.Zero);
        }
    }

    /// <summary>
    /// Starts the control server before runtime initialization is begun. The outcome depends
    /// entirely on AwaitHostTasksAsync.
    /// </summary>
    internal static async Task RunHostAsync(
        CaldaroServiceRuntime serviceRuntime, CancellationToken cancellationToken)
    {
        var controlTask = new ServiceControlServer(
            new ServiceControlDispatcher(serviceRuntime)).RunAsync(cancellationToken);
        serviceRuntime.InitializeAsync(cancellationToken);
        await AwaitHostTasksAsync(controlTask,
            new SessionAccessServer(serviceRuntime.NetworkAccessManager).RunAsync(cancellationToken),
            serviceRuntime.ProcessingFailure, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Whichever of the three tasks ends first decides the outcome. Without cancellation any ending
    /// is unexpected: a fault rethrows its own exception, a cancellation becomes one
    /// InvalidOperationException, and a normal finish becomes another. For example,
    /// processingFailure completing normally while the token is live throws "stopped unexpectedly".
    /// </summary>
    internal static async Task AwaitHostTasksAsync(
        Task controlTask, Task sessionTask, Task processingFailure,
        CancellationToken cancellationToken)
    {
        var completed = await Task.WhenAny(controlTask, sessionTask, processingFailure).ConfigureAwait(false);
        if (!cancellationToken.IsCancellationRequested)
        {
            try { await completed.ConfigureAwait(false); }
            catch (OperationCanceledException) { throw new InvalidOperationException("An Caldaro service endpoint cancelled unexpectedly."); }
            throw new InvalidOperationException("An Caldaro service endpoint stopped unexpectedly.");
        }
        // On a requested stop only the two servers are awaited, not processingFailure; a server
        // fault still surfaces through WhenAll.
        await Task.WhenAll(controlTask, sessionTask).ConfigureAwait(false);
    }

    /// <summary>
    /// The flag is set before draining, so a host fault caused by the cancellation does not trigger
    /// FailFast. If the drain throws or outlasts GracePeriod, StopProcess reports to the service
    /// control manager through ServiceHandle and ends the process.
    /// </summary>
    private void StopHost()
    {
        Interlocked.Exchange(ref stopping, 1);
        if (!ServiceShutdown.TryDrain(DrainHost, ServiceShutdown.GracePeriod))
            ServiceShutdown.StopProcess(ServiceHandle);
    }
    /// <summary>
    /// The fields are swapped out under the lock, but the drain runs outside it so OnSessionChange
    /// is not blocked. A second stop, for example OnShutdown after OnStop, finds cts null and
    /// returns, which makes StopHost repeatable.
    /// </summary>
    private void DrainHost()
    {
        CancellationTokenSource? cts;
        CaldaroServiceRuntime? activeRuntime;
        Task? task;
        lock (gate)
        {
            cts = cancellation;
            activeRuntime = runtime;
            task = hostTask;
            cancellation = null;
            runtime = null;
            hostTask = null;
        }
        if (cts == null) return;
        Drain(activeRuntime!, cts, task);
    }

    /// <summary>
    /// Order matters. Cancelling first lets the servers unwind, the runtime is then stopped, and
    /// only then is the host awaited. Its cancellation is swallowed only when this source was
    /// cancelled. Any other exception propagates past the disposals and makes TryDrain return
    /// false.
    /// </summary>
    private static void Drain(CaldaroServiceRuntime runtimeToStop, CancellationTokenSource cancellationToStop, Task? taskToWait)
    {
        cancellationToStop.Cancel();
        runtimeToStop.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        try { taskToWait?.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) when (cancellationToStop.IsCancellationRequested) { }
        runtimeToStop.Dispose();
        cancellationToStop.Dispose();
    }
}

internal static class ServiceShutdown
{
    /// <summary>
    /// OnStop asks for 25 s, so this drain has 5 s of headroom.
    /// </summary>
    internal static readonly TimeSpan GracePeriod = TimeSpan.FromSeconds(20);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus status);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);

    /// <summary>
    /// The drain runs on a background thread, so a hung drain neither keeps the process alive nor
    /// holds the caller past gracePeriod. Returns true only when the drain finished in time without
    /// throwing; its exceptions become false. The period must be positive and fit in int
    /// milliseconds, as Task.Wait requires.
    /// </summary>
    internal static bool TryDrain(Action drain, TimeSpan gracePeriod)
    {
        if (drain == null) throw new ArgumentNullException(nameof(drain));
        if (gracePeriod <= TimeSpan.Zero || gracePeriod.TotalMilliseconds > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(gracePeriod));
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            try { drain(); completed.TrySetResult(true); }
            catch (Exception) { completed.TrySetResult(false); }
        }) { IsBackground = true, Name = "Caldaro service shutdown" };
        worker.Start();
        // Result is read only after Wait has confirmed completion, so it never blocks.
        return completed.Task.Wait(gracePeriod) && completed.Task.Result;
    }

    /// <summary>
    /// With a real service handle, a status is sent before the process terminates with exit code 0.
    /// The console path passes IntPtr.Zero and skips the status. FailFast runs only if
    /// TerminateProcess returns.
    /// </summary>
    internal static void StopProcess(IntPtr serviceHandle)
    {
        var status = new ServiceStatus { ServiceType = 16, CurrentState = 1 };
        if (serviceHandle != IntPtr.Zero) SetServiceStatus(serviceHandle, ref status);
        TerminateProcess(GetCurrentProcess(), 0);
        Environment.FailFast("Caldaro could not terminate its own service process after shutdown failed.");
    }

    /// <summary>
    /// Seven 32-bit fields in native SERVICE_STATUS order, passed by reference to SetServiceStatus.
    /// </summary>
    private struct ServiceStatus
    {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode,
            ServiceSpecificExitCode, CheckPoint, WaitHint;
    }
}

internal static class Program
{
    private static void Main(string[] args)
    {
        // Set before any mode runs, so every connection made through ServicePointManager uses TLS
        // 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The installation commands are accepted only in their exact form: the command word
        // followed by a parsable version.
        if (args.Length == 2 && Version.TryParse(args[1], out var expected) &&
            (args[0] == "--prepare-installation" || args[0] == "--verify-installation"))
        {
            // Bounded by HelperDeadline (30 s). Verification inside uses ControlDeadline (25 s),
            // so its own cancellation fires before the helper gives up.
            ReportInstallationResult(InstallationCommand.RunBounded(() =>
            {
                InstallationCommand.VerifyVersions(expected, typeof(Program).Assembly.GetName().Version!,
                    typeof(ServiceVersionCheck).Assembly.GetName().Version!);
                if (args[0] == "--prepare-installation")
                    InstallationCommand.Prepare(expected, () => SetupAttempt.Read(SetupAttempt.DefaultPath),
                        () => MachineDataSecurity.EnsureProtectedDirectory(
                            ConfigurationStore.GetDefaultLocalDataDirectory()));
                else VerifyInstallationAsync(expected).GetAwaiter().GetResult();
            }, InstallationCommand.HelperDeadline));
            return;
        }
        // Any malformed use, such as "--prepare-installation" alone or a
        // "--verify-installation=..." form, reports ControlInvalid without running anything.
        if (args.Any(value =>
            value.StartsWith("--prepare-installation", StringComparison.Ordinal) ||
            value.StartsWith("--verify-installation", StringComparison.Ordinal)))
        {
            ReportInstallationResult(SetupResult.ControlInvalid);
            return;
        }
        if (args.Any(value => string.Equals(value, "--console", StringComparison.Ordinal)))
        {
            RunConsoleAsync().GetAwaiter().GetResult();
            return;
        }
        ServiceBase.Run(new CaldaroWindowsService());
    }

    private static async Task VerifyInstallationAsync(Version expected)
    {
        using var cancellation = new CancellationTokenSource(InstallationCommand.ControlDeadline);
        var client = new ServiceControlClient(1000);
        await InstallationCommand.VerifyAsync(expected,
            token => client.SendAsync(new ServiceControlRequest { Command = "status" }, token),
            Task.Delay, cancellation.Token).ConfigureAwait(false);
    }

    private static void ReportInstallationResult(SetupResult result)
    {
        // The exit code is the enum's number; for example, PackageMismatch exits with 16. Success
        // prints nothing.
        Environment.ExitCode = (int)result;
        if (result != SetupResult.Success)
            Console.Error.WriteLine(InstallationCommand.FailureMessage(result));
    }

    private static async Task RunConsoleAsync()
    {
        using var cancellation = new CancellationTokenSource();
        using var service = new CaldaroWindowsService();
        // Setting Cancel keeps Ctrl+C from ending the process at once, so RunConsoleAsync can
        // drain.
        Console.CancelKeyPress += (_, eventArgs) => { eventArgs.Cancel = true; cancellation.Cancel(); };
        await service.RunConsoleAsync(cancellation.Token).ConfigureAwait(false);
    }
}

internal static class InstallationCommand
{
    internal static readonly TimeSpan HelperDeadline = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan ControlDeadline = TimeSpan.FromSeconds(25);

    /// <summary>
    /// If the worker misses the deadline, ServiceControlUnavailable is returned. The thread is left
    /// running, and as a background thread it does not keep the process alive.
    /// </summary>
    internal static SetupResult RunBounded(Action command, TimeSpan deadline)
    {
        if (command == null) throw new ArgumentNullException(nameof(command));
        if (deadline <= TimeSpan.Zero || deadline.TotalMilliseconds > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(deadline));
        var result = SetupResult.ServiceControlUnavailable;
        var worker = new Thread(() =>
        {
            try { command(); result = SetupResult.Success; }
            catch (Exception exception) { result = Classify(exception); }
        }) { IsBackground = true, Name = "Caldaro installation command" };
        worker.Start();
        return worker.Join(deadline) ? result : SetupResult.ServiceControlUnavailable;
    }

    internal static void VerifyVersions(Version expected, Version executable, Version core)
    {
        // Version equality compares values. A null expected version counts as a mismatch.
        if (expected == null || expected != executable || expected != core)
            throw new SetupFailure(SetupResult.PackageMismatch);
    }

    internal static void Prepare(
        Version expected,
        Func<SetupAttempt?> readAttempt,
        Action ensureProtectedDirectory)
    {
        // A missing record file or folder, or a null record, means ControlInvalid. A different
        // version means PackageMismatch. The protected directory is ensured only after both checks
        // pass.
        SetupAttempt? attempt;
        try { attempt = readAttempt(); }
        catch (FileNotFoundException) { throw new SetupFailure(SetupResult.ControlInvalid); }
        catch (DirectoryNotFoundException) { throw new SetupFailure(SetupResult.ControlInvalid); }
        if (attempt is null)
            throw new SetupFailure(SetupResult.ControlInvalid);
        if (attempt.Version != expected)
            throw new SetupFailure(SetupResult.PackageMismatch);
        ensureProtectedDirectory();
    }

    internal static async Task VerifyAsync(
        Version expected,
        Func<CancellationToken, Task<ServiceControlResponse>> requestStatus,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken token)
    {
        // Polls every 500 ms until a successful status passes the version check. Unsuccessful
        // responses, other failure codes, IOException and TimeoutException all retry. Cancellation
        // from the token or the delay escapes as OperationCanceledException, which Classify maps
        // to ServiceControlUnavailable.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var response = await requestStatus(token).ConfigureAwait(false);
                if (response != null && response.Success)
                {
                    var failure = ServiceVersionCheck.FailureCode(response.Status, expected, expected);
                    if (failure == null) break;
                    if (failure == "service_version_mismatch")
                        throw new SetupFailure(SetupResult.PackageMismatch);
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Win32Exception exception) when (exception.NativeErrorCode != 5)
            {
                throw new SetupFailure(SetupResult.ServiceControlUnavailable);
            }
            catch (Exception exception) when (
                exception is IOException || exception is System.TimeoutException) { }
            await delay(TimeSpan.FromMilliseconds(500), token).ConfigureAwait(false);
        }
    }

    internal static SetupResult Classify(Exception exception)
    {
        // A verification deadline expiry is reported the same way as a helper timeout.
        if (exception is OperationCanceledException or System.TimeoutException)
            return SetupResult.ServiceControlUnavailable;
        return SetupFailure.Classify(exception);
    }

    internal static string FailureMessage(SetupResult result)
    {
        // Each message starts with a stable token before the colon. Unlisted results, such as
        // DesktopLocked, get the generic message.
        return result switch
        {
            SetupResult.PackageMismatch =>
                "setup_package_mismatch: Caldaro's installed components do not match this package. Run the intended Setup again. Keep saved work.",
            SetupResult.ControlInvalid =>
                "setup_control_invalid: Caldaro's installation control record is missing or invalid. Run the intended Setup again. Keep saved work.",
            SetupResult.PermissionDenied =>
                "setup_permission_denied: Windows denied access needed to prepare or verify Caldaro. Check permissions and rerun Setup as an administrator. Keep saved work.",
            SetupResult.StorageFailed =>
                "setup_storage_failed: Caldaro's installation files could not be read or prepared. Check available storage and folder access, then rerun Setup. Keep saved work.",
            SetupResult.ServiceControlUnavailable =>
                "service_control_unavailable: Caldaro's local control service did not become available in time. Wait for other installation activity to finish, then rerun Setup. Keep saved work.",
            _ =>
                "setup_control_failed: Caldaro could not prepare or verify local control. Run the intended Setup again. Keep saved work."
        };
    }
}
