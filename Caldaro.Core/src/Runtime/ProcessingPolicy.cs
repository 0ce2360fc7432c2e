/*
 * Holds immutable timing and size limits for scanning, file stability, HTTP and retries. Every
 * value is checked in the constructor, so later arithmetic can rely on positive intervals and a
 * multiplier of at least 1. GetRetryDelay computes capped exponential back-off. Its job-aware
 * overload spreads that delay between 80 and 120 percent, derived deterministically from the job
 * ID and retry count, and still capped at the maximum.
 */
using System;
using Caldaro.Core.Files;

namespace Caldaro.Core.Runtime
{
    public sealed class ProcessingPolicy
    {
        public ProcessingPolicy(TimeSpan directoryRescanInterval, TimeSpan fileStabilityObservationGap, int requiredUnchangedObservations, TimeSpan httpClientTimeout, TimeSpan initialRetryDelay, double retryMultiplier, TimeSpan maximumRetryDelay, long maximumInputFileBytes = InputParser.MaximumInputBytes)
        {
            if (directoryRescanInterval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("directoryRescanInterval");
            if (fileStabilityObservationGap <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("fileStabilityObservationGap");
            // At least two matching observations are required, so a file has to be seen unchanged
            // more than once.
            if (requiredUnchangedObservations < 2) throw new ArgumentOutOfRangeException("requiredUnchangedObservations");
            if (httpClientTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("httpClientTimeout");
            if (initialRetryDelay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("initialRetryDelay");
            if (retryMultiplier < 1.0 || double.IsNaN(retryMultiplier) || double.IsInfinity(retryMultiplier)) throw new ArgumentOutOfRangeException("retryMultiplier");
            // Because the initial delay can never exceed the maximum, the cap never shortens the
            // first retry.
            if (maximumRetryDelay < initialRetryDelay) throw new ArgumentOutOfRangeException("maximumRetryDelay");
            if (maximumInputFileBytes < 1) throw new ArgumentOutOfRangeException("maximumInputFileBytes");
            DirectoryRescanInterval = directoryRescanInterval; FileStabilityObservationGap = fileStabilityObservationGap; RequiredUnchangedObservations = requiredUnchangedObservations;
            HttpClientTimeout = httpClientTimeout; InitialRetryDelay = initialRetryDelay; RetryMultiplier = retryMultiplier; MaximumRetryDelay = maximumRetryDelay; MaximumInputFileBytes = maximumInputFileBytes;
        }
        public TimeSpan DirectoryRescanInterval { get; private set; }
        public TimeSpan FileStabilityObservationGap { get; private set; }
        public int RequiredUnchangedObservations { get; private set; }
        public TimeSpan HttpClientTimeout { get; private set; }
        public TimeSpan InitialRetryDelay { get; private set; }
        public double RetryMultiplier { get; private set; }
        public TimeSpan MaximumRetryDelay { get; private set; }
        public long MaximumInputFileBytes { get; private set; }
        /// <summary>
        /// Builds a new instance on each access: 2 s rescans, a 500 ms stability gap, 2
        /// observations and a 16-minute HTTP timeout. Retries start at 1 s, double each time and
        /// are capped at 60 s.
        /// </summary>
        public static ProcessingPolicy Default { get { return new ProcessingPolicy(TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(500), 2, TimeSpan.FromMinutes(16), TimeSpan.FromSeconds(1), 2, TimeSpan.FromSeconds(60), InputParser.MaximumInputBytes); } }
        public TimeSpan GetRetryDelay(int retryCount)
        {
            if (retryCount < 1) throw new ArgumentOutOfRangeException("retryCount");
            double delay = InitialRetryDelay.TotalMilliseconds;
            // Capping inside the loop keeps the delay finite for very large retry counts. With the
            // defaults, retries 1 to 6 give 1, 2, 4, 8, 16 and 32 s, and retry 7 onward gives 60
            // s.
            for (int i = 1; i < retryCount; i++) delay = Math.Min(delay * RetryMultiplier, MaximumRetryDelay.TotalMilliseconds);
            return TimeSpan.FromMilliseconds(Math.Min(delay, MaximumRetryDelay.TotalMilliseconds));
        }
        public TimeSpan GetRetryDelay(Guid jobId, int retryCount)
        {
            if (jobId == Guid.Empty) throw new ArgumentException("A non-empty job ID is required.", "jobId");
            var baseDelay = GetRetryDelay(retryCount);
            byte[] bytes = jobId.ToByteArray();
            // Four ID bytes plus retryCount×17, taken modulo 41, give a value from 0 to 40, so the
            // same job and retry count always get the same delay.
            int offsetPercent = (bytes[0] + bytes[5] + bytes[10] + bytes[15] + retryCount * 17) % 41;
            // The factor ranges from 0.8 to 1.2; offset 30 on a 4 s base gives 4.4 s. The result
            // can fall below InitialRetryDelay but never exceeds MaximumRetryDelay.
            double factor = 0.8 + (offsetPercent / 100.0);
            return TimeSpan.FromMilliseconds(Math.Min(baseDelay.TotalMilliseconds * factor, MaximumRetryDelay.TotalMilliseconds));
        }
    }
    
}
