/*
 * Polls the input folder in an endless loop through InputScanner.ScanAsync. Changes in the
 * blocked-file count and scan failures become Activity events. Events are raised on transitions
 * rather than on every pass, using state carried between iterations. The wait between passes
 * depends on the outcome: a fixed back-off after a failure, the stability gap while the scanner
 * reports candidates, and otherwise the rescan interval. The loop ends only on cancellation or on
 * an exception outside the caught types.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Files;
namespace Caldaro.Core.Runtime
{
    internal sealed class InputMonitor
    {
        private readonly InputScanner scanner;
        private readonly ProcessingPolicy policy;
        private readonly IClock clock;
        public InputMonitor(string inputDirectory, InputScanner scanner, ProcessingPolicy policy, IClock clock)
        {
            if (inputDirectory == null) throw new ArgumentNullException("inputDirectory");
            this.scanner = scanner ?? throw new ArgumentNullException("scanner");
            this.policy = policy ?? throw new ArgumentNullException("policy");
            this.clock = clock ?? throw new ArgumentNullException("clock");
        }
        public event EventHandler<ActivityEventArgs> Activity;
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            // previousBlocked and wasFailing persist across passes. scanFailed is reset each pass
            // and only selects the delay.
            int previousBlocked = 0; bool wasFailing = false; bool scanFailed = false;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                scanFailed = false;
                try
                {
                    await scanner.ScanAsync(cancellationToken).ConfigureAwait(false);
                    int blocked = scanner.BlockedInputCount;
                    // Warns when the count changes or right after a failure. For counts 0, 3, 3, 5
                    // it warns on the first 3 and on 5 only, and a later 0 raises ScanRecovered
                    // once.
                    if (blocked > 0 && (wasFailing || blocked != previousBlocked))
                        RaiseActivity("InputBlocked",
                            blocked.ToString(CultureInfo.InvariantCulture) + " input file(s) cannot be read safely. Check permissions, file locks and supported filenames; collection will retry automatically.",
                            ActivitySeverity.Warning);
                    else if (blocked == 0 && (wasFailing || previousBlocked > 0))
                        RaiseActivity("ScanRecovered", "Input collection is available again.", ActivitySeverity.Information);
                    // This is reached only after a successful scan, so any success clears the
                    // failure state.
                    previousBlocked = blocked; wasFailing = false;
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception)
                {
                    // This selects the fixed 30-second back-off below for any caught IO, access or
                    // Win32 failure.
                    scanFailed = true;
                    wasFailing = true;
                    var networkFailure = ex as Security.NetworkAccessException;
                    // Only a NetworkAccessException with code waiting_for_windows_sign_in gets its
                    // own status. Its message, or a WorkFolderAccessException's message, is shown,
                    // and otherwise a generic text.
                    RaiseActivity(networkFailure != null && networkFailure.Code == "waiting_for_windows_sign_in" ? "WaitingForWindowsSignIn" : "ScanError",
                        networkFailure?.Message ?? (ex as Security.WorkFolderAccessException)?.Message ?? "The input directory is unavailable; scanning will retry automatically.",
                        ActivitySeverity.Warning);
                }
                // With the default policy this waits 500 ms while files await stabilization and 2
                // s otherwise. Cancellation during the wait throws out of RunAsync.
                await Task.Delay(scanFailed ? TimeSpan.FromSeconds(30) : scanner.HasCandidates ? policy.FileStabilityObservationGap : policy.DirectoryRescanInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        private void RaiseActivity(string status, string message, ActivitySeverity severity)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a null invocation.
            var handler = Activity;
            if (handler != null) handler(this, new ActivityEventArgs(clock.UtcNow, null, status, message, severity));
        }
    }
}
