/*
 * Keeps the client's endpoint list current, starting from the built-in signed baseline or the
 * on-disk cache and then periodically downloading a newer signed directory. Initialize chooses
 * between cache and baseline, loads the chosen endpoints into the EndpointSelector and sets the
 * status. Start, RequestEarlyRefresh and RefreshOnceAsync do nothing until that status holds an
 * accepted directory. A background loop refreshes about every 15 minutes, backs off after
 * failures, and can be woken early when the selector reports that every endpoint is unavailable. A
 * download must validate and succeed the current document, and it is cached before the selector
 * and status change.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Network;
using Caldaro.Core.Runtime;

namespace Caldaro.Core.Discovery
{
    /// <summary>
    /// An immutable pair of the last accepted directory and the latest error code, always replaced
    /// whole so that readers see a consistent pair.
    /// </summary>
    internal sealed class EndpointDirectoryStatus
    {
        internal EndpointDirectoryStatus(CachedEndpointDirectory accepted, string errorCode) { Accepted = accepted; ErrorCode = errorCode; }
        internal CachedEndpointDirectory Accepted { get; private set; }
        internal string ErrorCode { get; private set; }
    }

    internal sealed class EndpointDirectoryService : IDisposable
    {
        private readonly EndpointDocumentValidator validator;
        private readonly EndpointDocument baseline;
        private readonly IEndpointCache cache;
        private readonly HttpClient httpClient;
        private readonly Uri discoveryUri;
        private readonly IClock clock;
        private readonly TimeSpan requestBudget;
        /// <summary>
        /// Admits one refresh at a time; a second caller gets false at once instead of waiting.
        /// </summary>
        private readonly SemaphoreSlim refreshGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// With a capacity of one, repeated early-refresh requests collapse into a single pending
        /// wake-up of the worker.
        /// </summary>
        private readonly SemaphoreSlim wake = new SemaphoreSlim(0, 1);
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        /// <summary>
        /// Serializes the attempt timestamp and wake draining in RefreshOnceAsync against the
        /// throttle check in RequestEarlyRefresh.
        /// </summary>
        private readonly object triggerGate = new object();
        private readonly Random jitter = new Random();
        private Task worker;
        private int stopped;
        /// <summary>
        /// Starts with nothing accepted and no error, so CanRoute stays false until Initialize
        /// succeeds.
        /// </summary>
        private volatile EndpointDirectoryStatus status = new EndpointDirectoryStatus(null, null);
        /// <summary>
        /// MinValue lets the first early-refresh request pass the one-minute throttle.
        /// </summary>
        private DateTime lastAttemptUtc = DateTime.MinValue;
        internal EndpointDirectoryService(EndpointDocumentValidator validator, EndpointDocument baseline,
            IEndpointCache cache, HttpClient httpClient, Uri discoveryUri, IClock clock,
            TimeSpan initialCooldown, TimeSpan maximumCooldown, TimeSpan? requestBudget = null)
        {
            this.validator = validator; this.baseline = baseline; this.cache = cache;
            this.httpClient = httpClient; this.discoveryUri = discoveryUri;
            this.clock = clock; this.requestBudget = requestBudget ?? TimeSpan.FromSeconds(2);
            // The selector holds the baseline endpoints until Initialize swaps in the chosen
            // document's endpoints.
            Selector = new EndpointSelector(baseline.Endpoints, initialCooldown, maximumCooldown);
            Selector.AllEndpointsUnavailable += RequestEarlyRefresh;
        }
        internal EndpointSelector Selector { get; private set; }
        internal EndpointDirectoryStatus Status { get { return status; } }
        internal bool CanRoute { get { return status.Accepted != null; } }
        internal void Initialize()
        {
            // Any EndpointDiscoveryException from reading, writing or the successor check leaves
            // Accepted null with that code, so routing and refreshes stay disabled.
            try
            {
                var cached = cache.Read();
                // No cache, or a baseline with a higher revision, is written back as built_in with
                // no ETag. A higher cached revision is kept, so baseline 3 with cache 5 keeps
                // revision 5.
                if (cached == null || baseline.Revision > cached.Document.Revision)
                {
                    cached = new CachedEndpointDirectory(baseline, clock.UtcNow, null, null, "built_in");
                    cache.Write(cached);
                }
                else if (baseline.Revision == cached.Document.Revision)
                {
                    // At equal revisions the baseline must pass RequireSuccessorOf against the
                    // cached document, or it throws into the catch below.
                    baseline.RequireSuccessorOf(cached.Document);
                }
                Selector.ReplaceEndpoints(cached.Document.Endpoints);
                status = new EndpointDirectoryStatus(cached, null);
            }
            catch (EndpointDiscoveryException exception) { status = new EndpointDirectoryStatus(null, exception.Code); }
        }
        internal void Start()
        {
            // Repeated calls are harmless; nothing starts without an accepted directory or after
            // Stop.
            if (worker != null || !CanRoute || Volatile.Read(ref stopped) != 0) return;
            worker = Task.Run(() => RunAsync(stopping.Token));
        }
        internal void RequestEarlyRefresh()
        {
            if (!CanRoute || Volatile.Read(ref stopped) != 0) return;
            lock (triggerGate)
            {
                // Early refreshes are limited to one per minute since the last attempt, and a
                // request inside that window is dropped, not queued.
                if (clock.UtcNow - lastAttemptUtc < TimeSpan.FromMinutes(1)) return;
                // SemaphoreFullException means a wake-up is already pending, so the extra request
                // is ignored.
                try { wake.Release(); } catch (SemaphoreFullException) { }
            }
        }
        internal async Task<bool> RefreshOnceAsync(CancellationToken cancellationToken)
        {
            // WaitAsync(0) only tries the gate, so an overlapping call returns false without
            // waiting.
            if (!CanRoute || Volatile.Read(ref stopped) != 0 ||
                !await refreshGate.WaitAsync(0, cancellationToken).ConfigureAwait(false)) return false;
            try
            {
                lock (triggerGate)
                {
                    lastAttemptUtc = clock.UtcNow;
                    // Drains wake-ups queued before this attempt, so the worker does not run a
                    // second refresh for a request this one already serves.
                    while (wake.Wait(0)) { }
                }
                // Not null here, because CanRoute was checked and no later status change clears
                // Accepted.
                var prior = status.Accepted;
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopping.Token))
                using (var request = new HttpRequestMessage(HttpMethod.Get, discoveryUri))
                {
                    // One budget covers both headers and body; expiry, caller cancellation and
                    // Stop all surface as discovery_timeout.
                    linked.CancelAfter(requestBudget);
                    request.Headers.Accept.ParseAdd("application/json");
                    if (prior.ETag != null) request.Headers.IfNoneMatch.ParseAdd(prior.ETag);
                    using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                    using (linked.Token.Register(response.Dispose))
                    {
                        // Disposing the response on cancellation unblocks a stalled body read;
                        // this check catches a token that fired while SendAsync was finishing.
                        linked.Token.ThrowIfCancellationRequested();
                        if (response.StatusCode == HttpStatusCode.NotModified)
                        {
                            // A 304 is valid only if an ETag was sent, since without one nothing
                            // was conditional.
                            if (prior.ETag == null) throw new EndpointDiscoveryException("unexpected_not_modified");
                            // An unchanged directory keeps its document, acceptance time, ETag and
                            // source; only the last-checked time moves.
                            Commit(new CachedEndpointDirectory(prior.Document, prior.AcceptedAtUtc, clock.UtcNow, prior.ETag, prior.Source), linked.Token);
                            return true;
                        }
                        if (response.StatusCode != HttpStatusCode.OK) throw new EndpointDiscoveryException("discovery_http_error");
                        // The declared length is checked up front, and the read loop below still
                        // bounds bodies that declare no length; any content encoding is refused.
                        if (response.Content == null || response.Content.Headers.ContentType == null ||
                            !string.Equals(response.Content.Headers.ContentType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase) ||
                            response.Content.Headers.ContentEncoding.Count != 0 ||
                            response.Content.Headers.ContentLength > EndpointDocumentValidator.MaximumEnvelopeBytes) throw new EndpointDiscoveryException("invalid_response");
                        string charset = response.Content.Headers.ContentType.CharSet;
                        // A charset is optional, but when present it must be utf-8, with or
                        // without quotes.
                        if (charset != null && !string.Equals(charset.Trim('"'), "utf-8", StringComparison.OrdinalIgnoreCase))
                            throw new EndpointDiscoveryException("invalid_response");
                        byte[] raw;
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var buffer = new MemoryStream())
                        {
                            var chunk = new byte[4096];
                            while (true)
                            {
                                int read = await stream.ReadAsync(chunk, 0, chunk.Length, linked.Token).ConfigureAwait(false);
                                linked.Token.ThrowIfCancellationRequested();
                                if (read == 0) break;
                                // The limit is checked per chunk, so reading stops at the first
                                // chunk that would push the body past it.
                                if (buffer.Length + read > EndpointDocumentValidator.MaximumEnvelopeBytes) throw new EndpointDiscoveryException("response_too_large");
                                buffer.Write(chunk, 0, read);
                            }
                            raw = buffer.ToArray();
                        }
                        var document = validator.Validate(raw);
                        document.RequireSuccessorOf(prior.Document);
                        // ToString keeps the quotes and any W/ prefix, so the tag can be sent back
                        // verbatim in If-None-Match.
                        string eTag = response.Headers.ETag == null ? null : response.Headers.ETag.ToString();
                        if (eTag != null && !EndpointCache.IsSafeETag(eTag)) throw new EndpointDiscoveryException("invalid_etag");
                        Commit(new CachedEndpointDirectory(document,
                            document.Revision == prior.Document.Revision ? prior.AcceptedAtUtc : clock.UtcNow,
                            clock.UtcNow, eTag, "downloaded"), linked.Token);
                        return true;
                    }
                }
            }
            catch (OperationCanceledException) { SetError("discovery_timeout"); return false; }
            catch (EndpointDiscoveryException exception) { SetError(exception.Code); return false; }
            catch (Exception exception) when (exception is HttpRequestException || exception is IOException || exception is InvalidOperationException || exception is ObjectDisposedException)
            { SetError("discovery_unavailable"); return false; }
            finally { refreshGate.Release(); }
        }
        private void Commit(CachedEndpointDirectory next, CancellationToken cancellationToken)
        {
            // Rechecked just before writing, so a cancelled or stopped refresh changes neither the
            // cache nor the selector.
            cancellationToken.ThrowIfCancellationRequested();
            if (Volatile.Read(ref stopped) != 0) throw new OperationCanceledException();
            // The cache is written first, so a failed write (cache_write_failed) leaves the
            // selector and status untouched.
            cache.Write(next);
            Selector.ReplaceEndpoints(next.Document.Endpoints);
            status = new EndpointDirectoryStatus(next, null);
        }
        private void SetError(string code)
        {
            // After Stop, late errors no longer overwrite the status.
            if (Volatile.Read(ref stopped) == 0) status = new EndpointDirectoryStatus(status.Accepted, code);
        }
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            int failures = 0;
            // Cancellation from Stop ends the loop quietly, while any other exception ends the
            // worker for good and records discovery_worker_failed.
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    bool success = await RefreshOnceAsync(cancellationToken).ConfigureAwait(false);
                    failures = success ? 0 : Math.Min(failures + 1, 5);
                    // Success waits 15 minutes, and failure n waits 2^(n-1) minutes capped at 15
                    // (1, 2, 4, 8, then 15). Each wait is scaled by a random 0.8–1.2, so a third
                    // failure waits 3.2–4.8 minutes.
                    var delay = TimeSpan.FromMinutes((success ? 15.0 : Math.Min(Math.Pow(2, failures - 1), 15.0)) * (0.8 + jitter.NextDouble() * 0.4));
                    // An early wake-up cuts the delay short, and the loop refreshes at once.
                    await wake.WaitAsync(delay, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
            catch (Exception) { SetError("discovery_worker_failed"); }
        }
        internal void Stop()
        {
            // Exchange lets only the first call run the shutdown steps.
            if (Interlocked.Exchange(ref stopped, 1) != 0) return;
            stopping.Cancel();
            Selector.AllEndpointsUnavailable -= RequestEarlyRefresh;
            httpClient.CancelPendingRequests();
        }
        public void Dispose()
        {
            Stop();
            var observed = worker;
            // If the worker is still running, disposing the client waits until it completes, so an
            // in-flight request is not torn down mid-use.
            if (observed == null || observed.IsCompleted) httpClient.Dispose();
            else observed.ContinueWith(_ => httpClient.Dispose(), TaskScheduler.Default);
        }
    }
}
