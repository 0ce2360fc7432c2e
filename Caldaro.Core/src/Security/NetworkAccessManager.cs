/*
 * Runs file operations on UNC paths under a Windows token chosen from stored network profiles, and
 * runs local paths directly. RunAsync sends any path starting with two backslashes to the
 * executor. ExecuteRemote then finds the one profile whose root contains the path and picks a
 * token: a cached unattended logon, a live registered session, or a fresh LogonUser. It runs the
 * action impersonated. Thread-static markers let nested Run calls on that thread stay inside the
 * profile's roots without going back to the executor. The profiles, sessions, token cache, failure
 * cooldowns and revocations are all guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Caldaro.Core.Security
{
    /// <summary>
    /// Owns every token and session handle it stores and releases them on Dispose; profiles are
    /// persisted through NetworkProfileStore.
    /// </summary>
    public sealed class NetworkAccessManager : IDisposable
    {
        /// <summary>
        /// Guards profiles, sessions and all the dictionaries below; the thread-static fields are
        /// per thread and need no lock.
        /// </summary>
        private readonly object gate = new object();
        private readonly NetworkProfileStore store;
        private readonly NetworkOperationExecutor executor = new NetworkOperationExecutor();
        private readonly Dictionary<string, SessionContext> sessions = new Dictionary<string, SessionContext>(StringComparer.Ordinal);
        /// <summary>
        /// One cached logon handle per ProfileId. Callers only ever receive duplicates, so this
        /// handle outlives each call's using block until the profile is saved again or the manager
        /// is disposed.
        /// </summary>
        private readonly Dictionary<string, SafeAccessTokenHandle> unattendedTokens = new Dictionary<string, SafeAccessTokenHandle>();
        /// <summary>
        /// Native error code of the last authentication failure, kept alongside failedUntil; a null
        /// value means the failure carried no native code.
        /// </summary>
        private readonly Dictionary<string, int?> failedNativeCodes = new Dictionary<string, int?>();
        /// <summary>
        /// UTC instant until which ExecuteRemote refuses the profile without attempting a logon.
        /// </summary>
        private readonly Dictionary<string, DateTime> failedUntil = new Dictionary<string, DateTime>();
        /// <summary>
        /// Authentication IDs removed by RevokeSession, held for 30 seconds so RegisterSession
        /// rejects the same logon if it arrives again within that window.
        /// </summary>
        private readonly Dictionary<long, DateTime> revokedLogons = new Dictionary<long, DateTime>();
        /// <summary>
        /// Set only while ExecuteRemote's impersonated action runs on this thread, so work started
        /// on another thread does not see it.
        /// </summary>
        [ThreadStatic] private static string activeProfile;
        [ThreadStatic] private static string[] activeRoots;
        private NetworkAccessProfileRequest[] profiles;
        private bool disposed;

        /// <summary>
        /// True only on the thread currently running an impersonated action.
        /// </summary>
        internal static bool IsImpersonating { get { return activeProfile != null; } }
        public bool IsDraining { get { return executor.IsDraining; } }

        /// <summary>
        /// With loadState false, profiles start empty until LoadState is called; without a
        /// protector, secrets are protected with the DPAPI machine protector.
        /// </summary>
        public NetworkAccessManager(string machineDataDirectory, ISecretProtector protector = null, bool loadState = true)
        {
            store = new NetworkProfileStore(machineDataDirectory, protector ?? new DpapiMachineSecretProtector());
            profiles = loadState ? store.Read() : new NetworkAccessProfileRequest[0];
        }

        internal void LoadState()
        {
            lock (gate) { profiles = store.Read(); }
        }

        /// <summary>
        /// Reads the store only so that its failures surface; the result is discarded and the
        /// in-memory profiles are left unchanged.
        /// </summary>
        public void ValidateState()
        {
            lock (gate) { store.Read(); }
        }

        /// <summary>
        /// Validation runs on a copy outside the lock, so the caller's object is never mutated. The
        /// lock covers the conflict checks, the store write and the in-memory swap.
        /// </summary>
        public NetworkAccessProfileProjection SaveProfile(NetworkAccessProfileRequest request)
        {
            if (request == null) throw new NetworkAccessException("network_profile_invalid");
            NetworkAccessProfileRequest candidate = NetworkProfileStore.Copy(request);
            if (String.IsNullOrEmpty(candidate.ProfileId)) candidate.ProfileId = Guid.NewGuid().ToString("D");
            if (candidate.Roots != null) candidate.Roots = candidate.Roots.Select(NetworkProfileStore.NormalizeNewRoot).ToArray();
            NetworkProfileStore.Validate(candidate);
            lock (gate)
            {
                ThrowIfDisposed();
                var existing = profiles.SingleOrDefault(p => p.ProfileId == candidate.ProfileId);
                // An existing profile's roots may only grow; every old root must still be present,
                // compared case-insensitively. For example, an existing profile with \\srv\a and
                // \\srv\b, saved again with only \\srv\a, is rejected.
                if (existing != null && existing.Roots.Any(r => !candidate.Roots.Contains(r, StringComparer.OrdinalIgnoreCase))) throw new NetworkAccessException("network_profile_invalid");
                // Rejects any root that contains, or is contained by, a root of another profile,
                // in either direction. This is what keeps the SingleOrDefault lookup in
                // ExecuteRemote from finding two matches among profiles saved here.
                if (profiles.Any(p => p.ProfileId != candidate.ProfileId && p.Roots.Any(a => candidate.Roots.Any(b => NetworkProfileStore.Contains(a, b) || NetworkProfileStore.Contains(b, a))))) throw new NetworkAccessException("network_profile_invalid");
                // A windows_session profile needs a live session for its SID unless it was already
                // stored with the same mode and SID.
                if (candidate.Mode == "windows_session" && (existing == null || existing.Mode != candidate.Mode || existing.UserSid != candidate.UserSid) && !LiveSessions().Any(s => s.UserSid == candidate.UserSid)) throw new NetworkAccessException("waiting_for_windows_sign_in");
                var next = profiles.Where(p => p.ProfileId != candidate.ProfileId).Concat(new[] { candidate }).ToArray();
                if (next.Length > NetworkProfileStore.MaximumProfiles) throw new NetworkAccessException("network_profile_invalid");
                // The store is written before the in-memory array is replaced, so a failed write
                // leaves the current profiles in effect.
                try { store.Write(next); }
                catch (Exception exception) { throw new Caldaro.Core.Runtime.ServiceSettingsWriteException(exception, false); }
                profiles = next;
                SafeAccessTokenHandle old;
                // Credentials may have changed, so the cached logon and any cooldown are dropped
                // and the next call logs on afresh.
                if (unattendedTokens.TryGetValue(candidate.ProfileId, out old)) { unattendedTokens.Remove(candidate.ProfileId); old.Dispose(); }
                failedUntil.Remove(candidate.ProfileId);
                failedNativeCodes.Remove(candidate.ProfileId);
                return Project(candidate);
            }
        }

        /// <summary>
        /// Returns "unknown" when no profile root contains the path; otherwise the mode is passed
        /// through SafeMode.
        /// </summary>
        internal string GetAccessMode(string path)
        {
            lock (gate)
            {
                var profile = profiles.FirstOrDefault(p => p.Roots.Any(r => NetworkProfileStore.Contains(r, path)));
                return profile == null ? "unknown" : Caldaro.Core.Runtime.ServiceFailureDiagnostics.SafeMode(profile.Mode);
            }
        }

        public NetworkAccessProfileProjection[] GetProfiles()
        {
            lock (gate) return profiles.Select(Project).ToArray();
        }

        /// <summary>
        /// LiveSessions prunes first, so only contexts that pass the expiry and liveness checks are
        /// listed.
        /// </summary>
        public NetworkSessionProjection[] GetAvailableSessions()
        {
            lock (gate) return LiveSessions().Select(s => new NetworkSessionProjection { UserSid = s.UserSid, UserName = s.UserName, SessionId = s.SessionId }).ToArray();
        }

        /// <summary>
        /// Must be called under the gate because it enumerates sessions. Roots are cloned so
        /// callers cannot alter the stored array, and the password is never copied. For
        /// windows_session, UserName comes from a live session and is null while the user is not
        /// signed in.
        /// </summary>
        private NetworkAccessProfileProjection Project(NetworkAccessProfileRequest p)
        {
            return new NetworkAccessProfileProjection
            {
                ProfileId = p.ProfileId, Mode = p.Mode, Roots = (string[])p.Roots.Clone(), UserSid = p.UserSid,
                UserName = p.Mode == "windows_session" ? LiveSessions().Where(s => s.UserSid == p.UserSid).Select(s => s.UserName).FirstOrDefault() : p.UserName,
                State = p.Mode == "windows_session" && !LiveSessions().Any(s => s.UserSid == p.UserSid) ? "waiting_for_windows_sign_in" : "configured"
            };
        }

        /// <summary>
        /// Synchronous entry. Inside an impersonated action it runs in place, but only for paths
        /// under the active profile's roots; otherwise it blocks on RunAsync.
        /// </summary>
        internal T Run<T>(string path, Func<T> action, CancellationToken cancellationToken)
        {
            if (activeProfile != null)
            {
                NetworkProfileStore.ValidateRoot(path);
                if (!activeRoots.Any(r => NetworkProfileStore.Contains(r, path))) throw new NetworkAccessException("network_profile_invalid");
                NetworkWorkAccess.ThrowIfCancellationRequested(cancellationToken);
                return action();
            }
            return RunAsync(path, action, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<T> RunAsync<T>(string path, Func<T> action, CancellationToken cancellationToken)
        {
            // Null and non-UNC paths run on the caller's thread. For example, C:\data runs
            // directly and \\srv\share\x goes to the executor. During impersonation a local path
            // is refused.
            if (path == null || !path.StartsWith("\\\\", StringComparison.Ordinal))
            {
                if (IsImpersonating) throw new NetworkAccessException("network_profile_invalid");
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(action());
            }
            // A nested UNC call reuses the current impersonation through Run rather than queueing
            // on the executor again.
            if (IsImpersonating) return Task.FromResult(Run(path, action, cancellationToken));
            return executor.ExecuteAsync(() => ExecuteRemote(path, action), cancellationToken);
        }

        /// <summary>
        /// Chooses the token under the lock but calls LogonUser outside it, so the lock is not held
        /// during the logon.
        /// </summary>
        private T ExecuteRemote<T>(string path, Func<T> action)
        {
            NetworkAccessProfileRequest profile;
            SafeAccessTokenHandle token = null;
            lock (gate)
            {
                ThrowIfDisposed();
                NetworkProfileStore.ValidateRoot(path);
                // SingleOrDefault throws InvalidOperationException if two stored profiles both
                // contain the path.
                profile = profiles.SingleOrDefault(p => p.Roots.Any(r => NetworkProfileStore.Contains(r, path)));
                if (profile == null) throw new NetworkAccessException("network_profile_required");
                DateTime cooldown;
                // Within 60 seconds of a recorded failure, calls fail immediately with the stored
                // native code and no logon is attempted.
                if (failedUntil.TryGetValue(profile.ProfileId, out cooldown) && cooldown > DateTime.UtcNow)
                {
                    int? code; failedNativeCodes.TryGetValue(profile.ProfileId, out code);
                    throw new NetworkAccessException("network_authentication_failed", code.HasValue ? new Win32Exception(code.Value, "The previous authentication attempt failed.") : null);
                }
                SafeAccessTokenHandle cachedToken;
                // Only unattended profiles read the cache; any other mode that leaves the token
                // null falls through to LogonUser.
                if (profile.Mode == "unattended" && unattendedTokens.TryGetValue(profile.ProfileId, out cachedToken)) token = NetworkToken.Duplicate(cachedToken);
                if (profile.Mode == "windows_session")
                {
                    // When the user has several live sessions, the one with the lowest session ID
                    // is used.
                    SessionContext context = LiveSessions().Where(s => s.UserSid == profile.UserSid).OrderBy(s => s.SessionId).FirstOrDefault();
                    if (context == null) throw new NetworkAccessException("waiting_for_windows_sign_in");
                    token = NetworkToken.Duplicate(context.Token);
                }
            }
            if (token == null)
            {
                try
                {
                    token = NetworkToken.Logon(profile.UserName, profile.Password);
                }
                catch (NetworkAccessException exception) { MarkAuthenticationFailure(profile, exception); throw; }
                lock (gate)
                {
                    // Caches a duplicate, since this token is disposed by the using block. The
                    // ReferenceEquals check skips caching if SaveProfile replaced the profile
                    // during the logon, so stale credentials are not stored.
                    if (!disposed && profiles.Any(p => ReferenceEquals(p, profile))) unattendedTokens[profile.ProfileId] = NetworkToken.Duplicate(token);
                }
            }
            using (token)
            {
                try
                {
                    NetworkWorkAccess.ThrowIfCancellationRequested(CancellationToken.None);
                    // These markers make nested Run calls inside the action take the in-place
                    // path; the finally block always clears them.
                    activeProfile = profile.ProfileId;
                    activeRoots = profile.Roots;
                    return WindowsIdentity.RunImpersonated(token, action);
                }
                catch (NetworkAccessException) { throw; }
                catch (WorkFolderAccessException exception)
                {
                    // Rethrown as is, but an authentication error code still starts the cooldown.
                    if (IsAuthenticationFailure(exception)) MarkAuthenticationFailure(profile, exception);
                    throw;
                }
                catch (UnauthorizedAccessException exception) { throw new NetworkAccessException("network_access_denied", exception); }
                catch (Win32Exception exception)
                {
                    // Authentication codes start the cooldown and map to
                    // network_authentication_failed. The single access-denied code maps to
                    // network_access_denied, and anything else maps to network_operation_failed.
                    if (IsAuthenticationFailure(exception)) { MarkAuthenticationFailure(profile, exception); throw new NetworkAccessException("network_authentication_failed", exception); }
                    throw new NetworkAccessException(IsAccessDenied(exception) ? "network_access_denied" : "network_operation_failed", exception);
                }
                catch (IOException exception)
                {
                    if (IsAuthenticationFailure(exception)) { MarkAuthenticationFailure(profile, exception); throw new NetworkAccessException("network_authentication_failed", exception); }
                    throw new NetworkAccessException(IsAccessDenied(exception) ? "network_access_denied" : "network_operation_failed", exception);
                }
                finally { activeProfile = null; activeRoots = null; }
            }
        }

        /// <summary>
        /// Matches the exception's native code against a fixed set of five codes; a null code gives
        /// false.
        /// </summary>
        private static bool IsAuthenticationFailure(Exception exception)
        {
            int? code = Caldaro.Core.Runtime.ServiceFailureDiagnostics.GetNativeErrorCode(exception);
            return code == 86 || code == 1326 || code == 1909 || code == 1330 || code == 1219;
        }

        private static bool IsAccessDenied(Exception exception)
        {
            return Caldaro.Core.Runtime.ServiceFailureDiagnostics.GetNativeErrorCode(exception) == 5;
        }

        /// <summary>
        /// Ignored if the profile object has since been replaced or removed. Otherwise a failure at
        /// time t blocks the profile until t+60s.
        /// </summary>
        private void MarkAuthenticationFailure(NetworkAccessProfileRequest profile, Exception cause)
        {
            lock (gate)
            {
                if (profiles.Any(p => ReferenceEquals(p, profile)))
                {
                    failedUntil[profile.ProfileId] = DateTime.UtcNow.AddSeconds(60);
                    // May store null, in which case the fast-fail path throws without an inner
                    // Win32Exception.
                    failedNativeCodes[profile.ProfileId] = Caldaro.Core.Runtime.ServiceFailureDiagnostics.GetNativeErrorCode(cause);
                }
            }
        }

        /// <summary>
        /// Takes ownership of the context and disposes it on every rejection. The key is SID plus
        /// session ID, so a re-registration replaces and disposes the old context. A new key is
        /// refused once 16 are held, but a replacement is still allowed at that limit.
        /// </summary>
        internal void RegisterSession(SessionContext context)
        {
            lock (gate)
            {
                ThrowIfDisposed();
                PruneSessions();
                if (revokedLogons.ContainsKey(context.AuthenticationId) || !IsContextLive(context)) { context.Dispose(); throw new NetworkAccessException("waiting_for_windows_sign_in"); }
                string key = context.UserSid + ":" + context.SessionId;
                SessionContext old;
                if (sessions.TryGetValue(key, out old)) old.Dispose();
                else if (sessions.Count >= 16) { context.Dispose(); throw new NetworkAccessException("network_executor_busy"); }
                sessions[key] = context;
            }
        }

        /// <summary>
        /// Removes every user's context for that session ID and records each authentication ID as
        /// revoked for 30 seconds.
        /// </summary>
        public void RevokeSession(int sessionId)
        {
            lock (gate)
            {
                foreach (string key in sessions.Where(p => p.Value.SessionId == sessionId).Select(p => p.Key).ToArray())
                {
                    revokedLogons[sessions[key].AuthenticationId] = DateTime.UtcNow.AddSeconds(30);
                    sessions[key].Dispose(); sessions.Remove(key);
                }
            }
        }

        /// <summary>
        /// Returns the dictionary's live view, so callers must enumerate it while holding the gate,
        /// as every caller here does.
        /// </summary>
        private IEnumerable<SessionContext> LiveSessions()
        {
            PruneSessions();
            return sessions.Values;
        }

        /// <summary>
        /// Runs native liveness checks for each session on every call, and disposes contexts that
        /// have expired or are no longer live.
        /// </summary>
        private void PruneSessions()
        {
            foreach (long logon in revokedLogons.Where(p => p.Value <= DateTime.UtcNow).Select(p => p.Key).ToArray()) revokedLogons.Remove(logon);
            foreach (string key in sessions.Where(p => p.Value.ExpiresUtc <= DateTime.UtcNow || !IsContextLive(p.Value)).Select(p => p.Key).ToArray()) { sessions[key].Dispose(); sessions.Remove(key); }
        }

        /// <summary>
        /// Runs the checks while impersonating the session's own token. The context is live only if
        /// its client process, its LSA logon and its terminal session all still exist. Security and
        /// access errors count as not live; any other exception propagates.
        /// </summary>
        private static bool IsContextLive(SessionContext context)
        {
            try
            {
                return WindowsIdentity.RunImpersonated(context.Token, () => NetworkToken.IsProcessAlive(context.Process) && NetworkToken.IsLogonAlive(context.AuthenticationId) && NetworkToken.IsSessionPresent(context.SessionId));
            }
            catch (SecurityException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private void ThrowIfDisposed() { if (disposed) throw new ObjectDisposedException("NetworkAccessManager"); }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                foreach (SessionContext context in sessions.Values) context.Dispose();
                sessions.Clear();
                foreach (SafeAccessTokenHandle handle in unattendedTokens.Values) handle.Dispose();
                unattendedTokens.Clear();
            }
            executor.Dispose();
        }
    }

    /// <summary>
    /// Owns its token and process handles; Dispose tolerates either being null.
    /// </summary>
    internal sealed class SessionContext : IDisposable
    {
        internal string UserSid, UserName;
        internal int SessionId;
        internal long AuthenticationId;
        internal DateTime ExpiresUtc;
        internal SafeAccessTokenHandle Token;
        internal SafeWaitHandle Process;
        public void Dispose()
        {
            if (Token != null) Token.Dispose();
            if (Process != null) Process.Dispose();
        }
    }

    /// <summary>
    /// Every native failure here is raised as network_authentication_failed, wrapping a
    /// Win32Exception built from the last error.
    /// </summary>
    internal static class NetworkToken
    {
        [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeWaitHandle OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(SafeWaitHandle handle, uint milliseconds);
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)] private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int kind, out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr buffer);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool LogonUser(string username, string domain, string password, int type, int provider, out SafeAccessTokenHandle token);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, IntPtr attributes, int level, int type, out SafeAccessTokenHandle duplicate);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int kind, byte[] buffer, int length, out int required);
        [DllImport("secur32.dll")] private static extern uint LsaGetLogonSessionData(ref long logonId, out IntPtr data);
        [DllImport("secur32.dll")] private static extern uint LsaFreeReturnBuffer(IntPtr buffer);
        /// <summary>
        /// The last error is read before the invalid handle is disposed, so the disposal cannot
        /// overwrite it.
        /// </summary>
        internal static SafeWaitHandle OpenClientProcess(uint processId) { SafeWaitHandle handle = OpenProcess(0x00100000, false, processId); if (handle == null || handle.IsInvalid) { int error = Marshal.GetLastWin32Error(); if (handle != null) handle.Dispose(); throw new NetworkAccessException("network_authentication_failed", new Win32Exception(error)); } return handle; }
        /// <summary>
        /// Waits with a zero timeout; the process counts as alive only when the result equals the
        /// one status compared.
        /// </summary>
        internal static bool IsProcessAlive(SafeWaitHandle process) { return process != null && !process.IsInvalid && WaitForSingleObject(process, 0) == 0x00000102; }

        /// <summary>
        /// Splits at the first backslash, so CORP\svc becomes domain CORP and user svc; with no
        /// backslash the domain is null. Non-NT platforms fail before any native call.
        /// </summary>
        internal static SafeAccessTokenHandle Logon(string account, string password)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new NetworkAccessException("network_authentication_failed");
            string domain = null, user = account; int slash = account.IndexOf('\\');
            if (slash >= 0) { domain = account.Substring(0, slash); user = account.Substring(slash + 1); }
            SafeAccessTokenHandle token;
            if (!LogonUser(user, domain, password, 9, 3, out token)) { int error = Marshal.GetLastWin32Error(); if (token != null) token.Dispose(); throw new NetworkAccessException("network_authentication_failed", new Win32Exception(error)); }
            return token;
        }

        /// <summary>
        /// Returns a new handle owned by the caller, whose lifetime is independent of the source.
        /// </summary>
        internal static SafeAccessTokenHandle Duplicate(SafeAccessTokenHandle source)
        {
            SafeAccessTokenHandle duplicate;
            if (!DuplicateTokenEx(source, 4 | 8 | 2, IntPtr.Zero, 2, 2, out duplicate)) { int error = Marshal.GetLastWin32Error(); if (duplicate != null) duplicate.Dispose(); throw new NetworkAccessException("network_authentication_failed", new Win32Exception(error)); }
            return duplicate;
        }

        /// <summary>
        /// Reads a 4-byte token value; any nonzero value counts as elevated.
        /// </summary>
        internal static bool IsElevated(SafeAccessTokenHandle token)
        {
            byte[] buffer = new byte[4]; int required;
            if (!GetTokenInformation(token, 20, buffer, buffer.Length, out required)) throw new NetworkAccessException("network_authentication_failed", new Win32Exception(Marshal.GetLastWin32Error()));
            return BitConverter.ToInt32(buffer, 0) != 0;
        }

        /// <summary>
        /// Requires the reported size to be at least 16 bytes, then reads the 64-bit value at byte
        /// offset 8; a reported size of 12, for example, throws.
        /// </summary>
        internal static long AuthenticationId(SafeAccessTokenHandle token)
        {
            byte[] buffer = new byte[56]; int required;
            if (!GetTokenInformation(token, 10, buffer, buffer.Length, out required)) throw new NetworkAccessException("network_authentication_failed", new Win32Exception(Marshal.GetLastWin32Error()));
            if (required < 16) throw new NetworkAccessException("network_authentication_failed");
            return BitConverter.ToInt64(buffer, 8);
        }

        internal static int SessionId(SafeAccessTokenHandle token)
        {
            byte[] buffer = new byte[4]; int required;
            if (!GetTokenInformation(token, 12, buffer, buffer.Length, out required)) throw new NetworkAccessException("network_authentication_failed", new Win32Exception(Marshal.GetLastWin32Error()));
            return BitConverter.ToInt32(buffer, 0);
        }

        /// <summary>
        /// A nonzero status or a null buffer means the logon is gone; a returned buffer is freed
        /// before the result is returned.
        /// </summary>
        internal static bool IsLogonAlive(long authenticationId)
        {
            IntPtr data; uint status = LsaGetLogonSessionData(ref authenticationId, out data);
            if (status != 0) return false;
            if (data != IntPtr.Zero) LsaFreeReturnBuffer(data);
            return data != IntPtr.Zero;
        }

        /// <summary>
        /// Needs at least 4 bytes of data and accepts only state values 0, 1 and 4. The buffer is
        /// freed only after a successful query.
        /// </summary>
        internal static bool IsSessionPresent(int sessionId)
        {
            IntPtr buffer; int bytes;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, 8, out buffer, out bytes)) return false;
            try
            {
                if (bytes < 4) return false;
                int state = Marshal.ReadInt32(buffer);
                return state == 0 || state == 1 || state == 4;
            }
            finally { WTSFreeMemory(buffer); }
        }
    }

    /// <summary>
    /// The stored and submitted profile shape, including the password, with snake_case JSON member
    /// names.
    /// </summary>
    [DataContract]
    public sealed class NetworkAccessProfileRequest
    {
        [DataMember(Name = "profile_id")] public string ProfileId { get; set; }
        [DataMember(Name = "mode")] public string Mode { get; set; }
        [DataMember(Name = "roots")] public string[] Roots { get; set; }
        [DataMember(Name = "user_sid")] public string UserSid { get; set; }
        [DataMember(Name = "user_name")] public string UserName { get; set; }
        [DataMember(Name = "password")] public string Password { get; set; }
    }

    /// <summary>
    /// The shape returned to callers: it has no password and carries a computed State.
    /// </summary>
    [DataContract]
    public sealed class NetworkAccessProfileProjection
    {
        [DataMember(Name = "profile_id")] public string ProfileId { get; set; }
        [DataMember(Name = "mode")] public string Mode { get; set; }
        [DataMember(Name = "roots")] public string[] Roots { get; set; }
        [DataMember(Name = "user_sid")] public string UserSid { get; set; }
        [DataMember(Name = "user_name")] public string UserName { get; set; }
        [DataMember(Name = "state")] public string State { get; set; }
    }
}
