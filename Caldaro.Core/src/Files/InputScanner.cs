using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Jobs;
using Caldaro.Core.Runtime;
using Caldaro.Core.Security;

namespace Caldaro.Core.Files
{
    /// <summary>
    /// One pass over the input folder: every .LDS file directly in it is watched until it is stable,
    /// then captured and handed to the job store as a pending job, or as a failed job when it
    /// cannot be captured or decoded. Folder failures propagate to InputMonitor.
    /// </summary>
    internal sealed class InputScanner
    {
        private readonly string inputDirectory;
        private readonly FileReadinessChecker readinessChecker;
        private readonly InputParser parser;
        private readonly JobStore jobStore;
        private readonly IClock clock;
        private readonly Guid installationId;
        private readonly string outputDirectory;
        /// <summary>
        /// Files already handed to the store, by path, with the length and write time they had.
        /// They stay in the input folder until archived and are not read again while unchanged.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<long, DateTime>> handedOver = new Dictionary<string, KeyValuePair<long, DateTime>>(StringComparer.OrdinalIgnoreCase);

        public InputScanner(string inputDirectory, FileReadinessChecker readinessChecker, InputParser parser, JobStore jobStore, IClock clock, Guid installationId, string outputDirectory)
        {
            this.inputDirectory = inputDirectory ?? throw new ArgumentNullException("inputDirectory");
            this.readinessChecker = readinessChecker ?? throw new ArgumentNullException("readinessChecker");
            this.parser = parser ?? throw new ArgumentNullException("parser");
            this.jobStore = jobStore ?? throw new ArgumentNullException("jobStore");
            this.clock = clock ?? throw new ArgumentNullException("clock");
            this.installationId = installationId;
            this.outputDirectory = outputDirectory ?? throw new ArgumentNullException("outputDirectory");
        }

        public event EventHandler<ActivityEventArgs> Activity;

        /// <summary>Files of the last pass that could not be read safely.</summary>
        public int BlockedInputCount { get; private set; }

        /// <summary>True while files are still settling, so the next pass comes sooner.</summary>
        public bool HasCandidates { get { return readinessChecker.HasCandidates; } }

        public async Task ScanAsync(CancellationToken cancellationToken)
        {
            string[] paths = NetworkWorkAccess.Run(inputDirectory, () => Directory.GetFiles(inputDirectory, "*", SearchOption.TopDirectoryOnly)
                .Where(path => string.Equals(Path.GetExtension(path), ".lds", StringComparison.OrdinalIgnoreCase))
                .OrderBy(path => path, StringComparer.Ordinal).ToArray(), cancellationToken);
            var present = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            readinessChecker.ForgetPathsNotIn(present);
            foreach (string gone in handedOver.Keys.Where(path => !present.Contains(path)).ToArray()) handedOver.Remove(gone);

            int blocked = 0;
            foreach (string path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                bool unchanged = false;
                CapturedInput captured = NetworkWorkAccess.Run(path, () =>
                {
                    KeyValuePair<long, DateTime> known;
                    if (handedOver.TryGetValue(path, out known))
                    {
                        var info = new FileInfo(path);
                        if (info.Exists && info.Length == known.Key && info.LastWriteTimeUtc == known.Value) { unchanged = true; return null; }
                        handedOver.Remove(path);
                    }
                    CapturedInput result;
                    return readinessChecker.TryCapture(path, clock.UtcNow, out result) ? result : null;
                }, cancellationToken);
                if (captured == null)
                {
                    if (!unchanged && readinessChecker.LastFailureCode != null) blocked++;
                    continue;
                }
                await SubmitAsync(captured, cancellationToken).ConfigureAwait(false);
                handedOver[path] = new KeyValuePair<long, DateTime>(captured.Identity.Length, captured.Identity.LastWriteUtc);
            }
            BlockedInputCount = blocked;
        }

        private async Task SubmitAsync(CapturedInput captured, CancellationToken cancellationToken)
        {
            DateTime now = clock.UtcNow;
            InputParseResult parsed = captured.HasCaptureError ? null : parser.Parse(captured.Contents);
            JobAcceptance acceptance = parsed != null && parsed.Success
                ? await jobStore.AcceptPlatformPendingAsync(captured.Identity, captured.Contents, outputDirectory, now, Guid.NewGuid(), installationId, cancellationToken).ConfigureAwait(false)
                : await jobStore.RejectPlatformInputAsync(captured.Identity, captured.Contents, now, Guid.NewGuid(), installationId,
                    parsed == null ? captured.ErrorCode : parsed.ErrorCode, parsed == null ? captured.ErrorMessage : parsed.ErrorMessage, cancellationToken).ConfigureAwait(false);
            // A file that was already taken in returns its existing job and is not reported again.
            if (!acceptance.Accepted) return;
            var job = acceptance.Job;
            bool failed = job.State == JobState.Failed;
            Activity?.Invoke(this, new ActivityEventArgs(now, job.Record.JobId, failed ? "InputRejected" : "Accepted",
                failed ? job.Record.ErrorMessage : "The LDS input is queued as a durable job.",
                failed ? ActivitySeverity.Warning : ActivitySeverity.Information));
        }
    }
}
