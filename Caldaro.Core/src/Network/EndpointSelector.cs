/*
 * Tracks the health of an ordered, validated set of HTTP or HTTPS endpoints and decides which of
 * them may be tried now. Each endpoint has an EndpointState holding its cooldown, consecutive
 * failure count and latest observation, and all of this is guarded by the gate lock. Callers take
 * a snapshot with Capture or CaptureProbe, try the endpoints in the snapshot's order, and report
 * results through that AttemptPlan. The plan drops reports whose state was replaced or whose
 * observation generation was reset in the meantime. A transient failure pushes the endpoint's
 * cooldown out exponentially with deterministic jitter, while a success clears it and makes that
 * endpoint the preferred one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Caldaro.Core.Control;

namespace Caldaro.Core.Network {
    public sealed class EndpointSelector {
        /// <summary>
        /// Snapshot of the endpoint states picked at capture time, together with the observation
        /// generation current then, so late results from an older attempt are matched against the
        /// exact state objects it used.
        /// </summary>
        internal sealed class AttemptPlan {
            private readonly EndpointSelector owner;
            private readonly EndpointState[] states;
            private readonly long generation;

            internal AttemptPlan(EndpointSelector owner, EndpointState[] states) {
                this.owner = owner;
                generation = owner.observationGeneration;
                this.states = states;
                Endpoints = new ReadOnlyCollection<Uri>(
                    states.Select(item => item.Uri).ToArray());
            }

            internal IReadOnlyList<Uri> Endpoints { get; private set; }

            internal bool IsCurrent(Uri endpoint) {
                lock (owner.gate) {
                    // Checks only that the state is still in the live list, not the generation;
                    // First throws InvalidOperationException if the URI was not part of this plan.
                    return owner.endpoints.Contains(states.First(item => SameUri(item.Uri, endpoint)));
                }
            }

            internal void MarkSuccess(Uri endpoint, DateTime utcNow) {
                lock (owner.gate) {
                    EndpointState state = states.First(item => SameUri(item.Uri, endpoint));
                    // List.Contains compares these objects by reference, so a report applies only
                    // if ReplaceEndpoints kept this same state object and ResetObservations has
                    // not run since capture; otherwise it is silently dropped.
                    if (generation == owner.observationGeneration && owner.endpoints.Contains(state)) {
                        owner.MarkSuccess(state, utcNow);
                    }
                }
            }

            internal void RecordObservation(Uri endpoint, string observation, DateTime observedAtUtc) {
                lock (owner.gate) {
                    EndpointState state = states.First(item => SameUri(item.Uri, endpoint));
                    if (generation == owner.observationGeneration && owner.endpoints.Contains(state)) {
                        EndpointSelector.RecordObservation(state, observation, observedAtUtc);
                    }
                }
            }

            internal void MarkTransientFailure(Uri endpoint, DateTime utcNow) {
                lock (owner.gate) {
                    EndpointState state = states.First(item => SameUri(item.Uri, endpoint));
                    if (generation == owner.observationGeneration && owner.endpoints.Contains(state)) {
                        owner.MarkTransientFailure(state, utcNow);
                    }
                }
            }
        }

        /// <summary>
        /// JitterIndex is the position in the list the state was first validated from and stays
        /// with the object when ReplaceEndpoints reuses it; a CooldownUntilUtc of MinValue means
        /// eligible at once.
        /// </summary>
        internal sealed class EndpointState {
            internal EndpointState(int jitterIndex, Uri uri) {
                JitterIndex = jitterIndex;
                Uri = uri;
            }

            internal int JitterIndex { get; private set; }
            internal Uri Uri { get; private set; }
            internal DateTime CooldownUntilUtc { get; set; } = DateTime.MinValue;
            internal int ConsecutiveFailures { get; set; }
            internal string Observation { get; set; }
            internal DateTime? ObservedAtUtc { get; set; }
        }

        /// <summary>
        /// Never empty, because ValidateList rejects empty input; GetNextAvailabilityDelay relies
        /// on that for Min and Observe for index 0.
        /// </summary>
        private List<EndpointState> endpoints;
        private readonly TimeSpan initialCooldown;
        private readonly TimeSpan maximumCooldown;
        private readonly object gate = new object();
        /// <summary>
        /// The state that last succeeded; null until a success, or after ReplaceEndpoints drops its
        /// endpoint.
        /// </summary>
        private EndpointState lastHealthy;
        /// <summary>
        /// Raised by ResetObservations so that plans captured earlier stop applying their reports.
        /// </summary>
        private long observationGeneration;

        public EndpointSelector(IEnumerable<Uri> orderedEndpoints, TimeSpan initialCooldown, TimeSpan maximumCooldown) {
            // The cooldown must be positive and the cap not below it, so the doubling in
            // MarkTransientFailure starts from a real delay.
            if (initialCooldown <= TimeSpan.Zero || maximumCooldown < initialCooldown) {
                throw new ArgumentOutOfRangeException("initialCooldown");
            }
            endpoints = ValidateList(orderedEndpoints);
            this.initialCooldown = initialCooldown;
            this.maximumCooldown = maximumCooldown;
        }

        internal event Action AllEndpointsUnavailable;
        internal void ReportAllUnavailable() {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            Action unavailable = AllEndpointsUnavailable;
            if (unavailable != null) {
                unavailable();
            }
        }

        public IReadOnlyList<Uri> GetAttemptOrder(DateTime utcNow) {
            return Capture(utcNow).Endpoints;
        }

        internal AttemptPlan Capture(DateTime utcNow) {
            lock (gate) {
                // Keeps the configured order and only endpoints whose cooldown has passed; the
                // result is empty when every endpoint is cooling down.
                return new AttemptPlan(this, endpoints.Where(item => item.CooldownUntilUtc <= utcNow.ToUniversalTime()).ToArray());
            }
        }

        internal void ReplaceEndpoints(IEnumerable<Uri> orderedEndpoints) {
            // Validation runs outside the lock, so bad input throws before any state changes.
            List<EndpointState> replacement = ValidateList(orderedEndpoints);
            lock (gate) {
                // Reuse matching state so an update and later probe cannot erase
                // the still-valid cooldown or last-healthy indicator.
                endpoints = replacement.Select(item => endpoints.FirstOrDefault(
                    existing => SameUri(existing.Uri, item.Uri)) ?? item).ToList();
                // lastHealthy survives only when its state object was carried over by URI;
                // otherwise Observe falls back to the first endpoint as preferred.
                if (!endpoints.Contains(lastHealthy)) {
                    lastHealthy = null;
                }
            }
        }

        internal IReadOnlyList<Uri> ConfiguredEndpoints {
            get {
                lock (gate) {
                    return new ReadOnlyCollection<Uri>(
                        endpoints.Select(item => item.Uri).ToArray());
                }
            }
        }

        public TimeSpan GetNextAvailabilityDelay(DateTime utcNow) {
            lock (gate) {
                // An endpoint that has succeeded or never failed has MinValue here, which makes
                // the result zero.
                DateTime soonest = endpoints.Min(item => item.CooldownUntilUtc);
                DateTime current = utcNow.ToUniversalTime();
                return soonest <= current ? TimeSpan.Zero : soonest - current;
            }
        }

        public void MarkSuccess(Uri endpoint) {
            MarkSuccess(endpoint, DateTime.UtcNow);
        }

        internal void MarkSuccess(Uri endpoint, DateTime utcNow) {
            lock (gate) {
                MarkSuccess(Find(endpoint), utcNow);
            }
        }

        internal AttemptPlan CaptureProbe() {
            lock (gate) {
                // Unlike Capture, this includes endpoints still in cooldown.
                return new AttemptPlan(this, endpoints.ToArray());
            }
        }

        internal void ResetObservations() {
            lock (gate) {
                // Raising the generation before clearing makes every plan captured so far discard
                // its later success, failure or observation reports.
                ++observationGeneration;
                foreach (EndpointState endpoint in endpoints) {
                    endpoint.ObservedAtUtc = null;
                    endpoint.Observation = null;
                }
            }
        }

        internal ServiceEndpointProjection[] Observe(DateTime now) {
            lock (gate) {
                // State is "unchecked" with no observation, "stale" once that observation is over
                // 90 seconds old at now, otherwise the recorded text; Preferred marks lastHealthy,
                // or the first configured endpoint when none has succeeded.
                return endpoints.Select(endpoint => new ServiceEndpointProjection {
                    Address = endpoint.Uri.AbsoluteUri,
                    CheckedAtUtc = endpoint.ObservedAtUtc,
                    State = !endpoint.ObservedAtUtc.HasValue ? "unchecked" :
                        now.ToUniversalTime() - endpoint.ObservedAtUtc.Value > TimeSpan.FromSeconds(90) ?
                            "stale" : endpoint.Observation,
                    Preferred = object.ReferenceEquals(
                        endpoint, lastHealthy ?? endpoints[0])
                }).ToArray();
            }
        }

        private static void RecordObservation(EndpointState state, string observation, DateTime observedAtUtc) {
            DateTime at = observedAtUtc.ToUniversalTime();
            // A timestamp older than the recorded one is ignored, so out-of-order reports cannot
            // roll back a newer result; an equal timestamp overwrites.
            if (state.ObservedAtUtc.HasValue && state.ObservedAtUtc.Value > at) {
                return;
            }
            state.ObservedAtUtc = at;
            state.Observation = observation;
        }

        public void MarkTransientFailure(Uri endpoint, DateTime utcNow) {
            lock (gate) {
                MarkTransientFailure(Find(endpoint), utcNow);
            }
        }

        public Uri LastHealthyEndpoint {
            get {
                lock (gate) {
                    return lastHealthy == null ? null : lastHealthy.Uri;
                }
            }
        }

        private void MarkSuccess(EndpointState state, DateTime utcNow) {
            state.ConsecutiveFailures = 0;
            // MinValue makes the endpoint eligible again immediately in Capture.
            state.CooldownUntilUtc = DateTime.MinValue;
            lastHealthy = state;
            RecordObservation(state, "available", utcNow);
        }

        private void MarkTransientFailure(EndpointState state, DateTime utcNow) {
            RecordObservation(state, "unreachable", utcNow);
            // Capped at 30 so the counter and the doubling loop stay bounded.
            state.ConsecutiveFailures = Math.Min(state.ConsecutiveFailures + 1, 30);
            double delay = initialCooldown.TotalMilliseconds;
            // Doubles from the initial cooldown once per failure after the first, clamped at the
            // maximum: with 1 s and 60 s, the third failure gives 4 s.
            for (int step = 1; step < state.ConsecutiveFailures; ++step) {
                delay = Math.Min(delay * 2.0, maximumCooldown.TotalMilliseconds);
            }
            // Deterministic 80–120% jitter avoids synchronized retry waves
            // while keeping tests reproducible.
            int basisPoints = ((state.JitterIndex + 1) * 37 + state.ConsecutiveFailures * 17) % 41;
            delay = Math.Min(delay * (0.80 + (basisPoints / 100.0)), maximumCooldown.TotalMilliseconds);
            state.CooldownUntilUtc = utcNow.ToUniversalTime() + TimeSpan.FromMilliseconds(delay);
        }

        private EndpointState Find(Uri endpoint) {
            // Throws ArgumentException for an address not in the current list.
            return endpoints.FirstOrDefault(item => SameUri(item.Uri, endpoint)) ??
                throw new ArgumentException("Endpoint is not configured.", "endpoint");
        }

        private static bool SameUri(Uri first, Uri second) {
            // Compares whole absolute URIs ignoring case, which matches the case-insensitive
            // duplicate check in ValidateList.
            return Uri.Compare(first, second, UriComponents.AbsoluteUri,
                UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static List<EndpointState> ValidateList(IEnumerable<Uri> values) {
            if (values == null) {
                throw new ArgumentNullException("values");
            }
            // JitterIndex is the item's position in the input sequence, which ToList enumerates
            // once.
            List<EndpointState> copies = values.Select((uri, index) => {
                if (uri == null || !uri.IsAbsoluteUri || !EndpointAddressPolicy.Allows(uri) ||
                    !string.IsNullOrEmpty(uri.UserInfo) ||
                    !string.IsNullOrEmpty(uri.Query) ||
                    !string.IsNullOrEmpty(uri.Fragment)) {
                    throw new ArgumentException("Every endpoint must be an absolute credential-free HTTP or HTTPS URL.");
                }
                // Trailing slashes are normalised to exactly one, so paths ending in api or api//
                // both end in api/.
                return new EndpointState(index, new Uri(uri.AbsoluteUri.TrimEnd('/') + "/",
                    UriKind.Absolute));
            }).ToList();
            // Duplicates are checked after that normalisation and ignoring case, so entries that
            // differ only by a trailing slash or letter case are rejected.
            if (copies.Count == 0 || copies.Select(item => item.Uri.AbsoluteUri)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != copies.Count) {
                throw new ArgumentException("At least one endpoint is required, and entries must be unique.");
            }
            return copies;
        }
    }
}
