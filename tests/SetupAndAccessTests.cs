/*
 * Checks setup approval and saved network logins against real runtime objects in throwaway
 * folders. The Runtime helper records a setup attempt under "setup" and then builds a service
 * runtime whose installation gate compares that attempt's version with Build. Tests drive the
 * runtime through ServiceControlDispatcher with string commands and poll status until it leaves
 * its transient states. Persistence is proven by opening a second runtime or manager on the same
 * folder. The network tests also damage the saved file and run the session endpoint until it is
 * cancelled.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Configuration;
using Caldaro.Core.Control;
using Caldaro.Core.Runtime;
using Caldaro.Core.Security;
using Xunit;

namespace Caldaro.Tests
{
    public class SetupAndAccessTests
    {
        private static readonly Version Build = new Version(1, 0, 0, 0);

        /// <summary>
        /// The attempt is begun before the runtime exists so the gate can find it in "setup". The
        /// runtime and the gate share one "data" folder, and Sub returns the same path on both
        /// calls. The new GUID string makes each call's attempt distinct.
        /// </summary>
        private static CaldaroServiceRuntime Runtime(TempFolder folder, Version attemptVersion)
        {
            SetupAttempt.Begin(folder.Sub("setup"), SetupAttempt.Create(attemptVersion, Guid.NewGuid().ToString()));
            return new CaldaroServiceRuntime(folder.Sub("data"), ProcessingPolicy.Default, new SystemClock(), new SystemDelay(), new HttpClient(), new UserSecretProtector(),
                serviceExecutableVersion: Build, installationGate: new InstallationGate(folder.Sub("data"), Build, folder.Sub("setup")));
        }

        /// <summary>
        /// Sends "status" every 200 ms until the state is neither Validating nor Starting, and
        /// returns the last projection read. Wait's 30 second default limits this, and a state that
        /// never settles ends in TimeoutException.
        /// </summary>
        private static async Task<ServiceStatusProjection> SettledStatusAsync(ServiceControlDispatcher dispatcher)
        {
            ServiceStatusProjection status = null;
            await Wait.UntilAsync(async () =>
            {
                status = (await dispatcher.DispatchAsync(new ServiceControlRequest { Command = "status" }, CancellationToken.None)).Status;
                return status.ServiceState != "Validating" && status.ServiceState != "Starting";
            });
            return status;
        }

        [Fact]
        public async Task UnapprovedSetupWaitsForFinishSetupWhichApprovesItForLaterStarts()
        {
            using (var folder = new TempFolder())
            {
                using (var runtime = Runtime(folder, Build))
                {
                    var dispatcher = new ServiceControlDispatcher(runtime);
                    // Status settles only after initialization, so it must run before the first
                    // poll.
                    await runtime.InitializeAsync(CancellationToken.None);
                    var pending = await SettledStatusAsync(dispatcher);
                    // A refused command comes back as a response with an error code, not as an
                    // exception.
                    var refused = await dispatcher.DispatchAsync(new ServiceControlRequest { Command = "enable" }, CancellationToken.None);

                    Assert.Equal("SetupPending", pending.ServiceState);
                    Assert.True(pending.CanFinishSetup);
                    Assert.Equal("setup_pending", refused.ErrorCode);

                    // The second settle is needed because approval moves the service through the
                    // transient states again before processing is ready.
                    Assert.True((await dispatcher.DispatchAsync(new ServiceControlRequest { Command = "finish_setup" }, CancellationToken.None)).Success);
                    Assert.True((await SettledStatusAsync(dispatcher)).ProcessingReady);
                }
                // The approval belongs to this attempt, so the next start is ready at once.
                using (var restarted = new CaldaroServiceRuntime(Path.Combine(folder.Path, "data"), ProcessingPolicy.Default, new SystemClock(), new SystemDelay(), new HttpClient(),
                    new UserSecretProtector(), serviceExecutableVersion: Build, installationGate: new InstallationGate(Path.Combine(folder.Path, "data"), Build, Path.Combine(folder.Path, "setup"))))
                {
                    // No new attempt is begun here, so readiness on this start comes from what the
                    // first runtime stored in the same "data" and "setup" folders.
                    await restarted.InitializeAsync(CancellationToken.None);
                    Assert.True((await restarted.GetStatusAsync(CancellationToken.None)).ProcessingReady);
                }
            }
        }

        [Fact]
        public async Task SetupForAnotherVersionIsRefusedAndCannotBeFinished()
        {
            using (var folder = new TempFolder())
            using (var runtime = Runtime(folder, new Version(2, 0, 0, 0)))
            {
                var dispatcher = new ServiceControlDispatcher(runtime);
                await runtime.InitializeAsync(CancellationToken.None);
                // The response is ignored on purpose; the asserts below show that finish_setup had
                // no effect on a mismatched attempt.
                await dispatcher.DispatchAsync(new ServiceControlRequest { Command = "finish_setup" }, CancellationToken.None);
                var status = await SettledStatusAsync(dispatcher);

                Assert.Equal("setup_package_mismatch", status.ErrorCode);
                Assert.False(status.CanFinishSetup);
                Assert.False(status.ProcessingReady);
                // The approval file is looked up under "data" by the name SetupAttempt exposes,
                // proving nothing was written.
                Assert.False(File.Exists(Path.Combine(folder.Path, "data", SetupAttempt.ApprovalFileName)));
            }
        }

        [Fact]
        public void SavedNetworkLoginSurvivesRestartAndDamagedOrConflictingLoginsAreRefused()
        {
            using (var folder = new TempFolder())
            {
                using (var manager = new NetworkAccessManager(folder.Path, new UserSecretProtector()))
                {
                    // The root ends with a separator; the reload below shows it stored without
                    // one, as \\lab-server\jobs\in.
                    manager.SaveProfile(new NetworkAccessProfileRequest { Mode = "unattended", Roots = new[] { @"\\lab-server\jobs\in\" }, UserName = @"LAB\caldaro", Password = "pa55" });
                    // \\lab-server\jobs contains the saved \\lab-server\jobs\in, so the
                    // overlapping root is refused as network_profile_invalid.
                    var nested = Assert.Throws<NetworkAccessException>(() => manager.SaveProfile(new NetworkAccessProfileRequest { Mode = "unattended",
                        Roots = new[] { @"\\lab-server\jobs" }, UserName = "other", Password = "x" }));
                    // A windows_session profile names a user SID, and with no signed-in session
                    // known to the manager it is refused.
                    var signedOut = Assert.Throws<NetworkAccessException>(() => manager.SaveProfile(new NetworkAccessProfileRequest { Mode = "windows_session",
                        Roots = new[] { @"\\lab-server\out" }, UserSid = "S-1-5-21-1-2-3-1001" }));
                    Assert.Equal("network_profile_invalid", nested.Code);
                    Assert.Equal("waiting_for_windows_sign_in", signedOut.Code);
                }
                using (var restarted = new NetworkAccessManager(folder.Path, new UserSecretProtector()))
                {
                    // Single also proves that neither refused save was kept.
                    var profile = Assert.Single(restarted.GetProfiles());
                    Assert.Equal(new[] { @"\\lab-server\jobs\in" }, profile.Roots);
                    Assert.Equal(@"LAB\caldaro", profile.UserName);
                    Assert.Equal("configured", profile.State);
                }
                string file = Path.Combine(folder.Path, "network-access.bin");
                byte[] bytes = File.ReadAllBytes(file);
                // Flipping one bit in the middle byte damages the saved state, and the next
                // manager refuses to load it instead of ignoring it.
                bytes[bytes.Length / 2] ^= 0x40;
                File.WriteAllBytes(file, bytes);
                Assert.Equal("network_profile_state_invalid", Assert.Throws<NetworkAccessException>(() => new NetworkAccessManager(folder.Path, new UserSecretProtector())).Code);
            }
        }

        [Fact]
        public async Task SessionEndpointRefusesHelpersWithoutWindowsSessionsAndRunsUntilCancelled()
        {
            using (var folder = new TempFolder())
            using (var manager = new NetworkAccessManager(folder.Path, new UserSecretProtector()))
            using (var stop = new CancellationTokenSource())
            {
                // The server task is not awaited, so it keeps running while the client registers.
                var server = new SessionAccessServer(manager).RunAsync(stop.Token);
                // The test process is not a signed-in Windows session helper, so registration is
                // refused with waiting_for_windows_sign_in.
                Assert.Equal("waiting_for_windows_sign_in", await SessionAccessClient.RegisterOnceAsync(CancellationToken.None));
                Assert.False(server.IsCompleted);

                stop.Cancel();
                // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => server);
                // The refused registration left no session behind.
                Assert.Empty(manager.GetAvailableSessions());
            }
        }
    }
}
