/*
 * Runs the service host loop in-process against a PlatformStandIn.Server on a free loopback port
 * and drives it only through ServiceControlClient requests. ServiceHost owns the temporary
 * folders, the runtime and the host task. Its helpers keep polling the control pipe until a
 * response, a status or a recent job meets a condition, because each test observes progress only
 * through those responses. Most tests first call ReadyAsync, which sends finish_setup and waits
 * for ProcessingReady, then optionally activates with an issued key, configures the input and
 * output folders and enables processing. Dispose tears everything down in a fixed order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Configuration;
using Caldaro.Core.Control;
using Caldaro.Core.Discovery;
using Caldaro.Core.Network;
using Caldaro.Core.Runtime;
using Caldaro.Service;
using Caldaro.Setup;
using Xunit;

namespace Caldaro.Tests
{
    /// <summary>
    /// The service host as RunHostAsync runs it (control server, session endpoint and runtime),
    /// driven through the control client, against the platform stand-in on 127.0.0.1.
    /// </summary>
    internal sealed class ServiceHost : IDisposable
    {
        /// <summary>
        /// Assembly version of the service. It is passed to the runtime as its executable version
        /// and also used as the expected version in the version checks.
        /// </summary>
        internal static readonly Version Build = typeof(ServiceVersionCheck).Assembly.GetName().Version;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly CaldaroServiceRuntime runtime;
        private readonly Task host;
        /// <summary>
        /// Shared by every SendAsync call; a TimeoutException from it is treated as the control
        /// pipe not listening yet.
        /// </summary>
        private readonly ServiceControlClient client = new ServiceControlClient(5000);

        internal ServiceHost()
        {
            Folder = new TempFolder();
            Input = Folder.Sub("in");
            Output = Folder.Sub("out");
            StandIn = new PlatformStandIn.Server(Folder.Sub("platform"));
            int port = TestListener.FreePort();
            // The returned task is discarded; the server runs under the same stop token that
            // Dispose cancels.
            _ = StandIn.RunAsync(port, stop.Token);
            // Records a setup attempt for this build in the setup folder. The InstallationGate
            // below is given that same folder, and the installer test reads attempt.txt from it.
            SetupAttempt.Begin(Folder.Sub("setup"), SetupAttempt.Create(Build, Guid.NewGuid().ToString()));
            // Policy intervals and timeouts of milliseconds to a few seconds keep the polling in
            // these tests short.
            var policy = new ProcessingPolicy(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(50), 2, TimeSpan.FromSeconds(10),
                TimeSpan.FromMilliseconds(200), 2, TimeSpan.FromSeconds(2));
            runtime = new CaldaroServiceRuntime(Folder.Sub("data"), policy, new SystemClock(), new SystemDelay(), ClientEndpointProfile.CreateHttpClient(),
                new UserSecretProtector(), testEndpointSelector: new EndpointSelector(new[] { new Uri("http://127.0.0.1:" + port + "/") }, TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(2)),
                serviceExecutableVersion: Build, installationGate: new InstallationGate(Path.Combine(Folder.Path, "data"), Build, Path.Combine(Folder.Path, "setup")));
            // Dispose awaits this task and tolerates an OperationCanceledException from it.
            host = CaldaroWindowsService.RunHostAsync(runtime, stop.Token);
        }

        internal TempFolder Folder { get; private set; }
        internal PlatformStandIn.Server StandIn { get; private set; }
        internal string Input { get; private set; }
        internal string Output { get; private set; }

        /// <summary>
        /// Retries the request until the control client stops timing out; any other exception
        /// propagates. Wait.UntilAsync decides how long to keep trying.
        /// </summary>
        internal async Task<ServiceControlResponse> SendAsync(ServiceControlRequest request)
        {
            ServiceControlResponse response = null;
            // The pipe is ready shortly after the host starts.
            await Wait.UntilAsync(async () =>
            {
                try { response = await client.SendAsync(request, CancellationToken.None); return true; }
                catch (TimeoutException) { return false; }
            });
            return response;
        }

        internal Task<ServiceControlResponse> SendAsync(string command) { return SendAsync(new ServiceControlRequest { Command = command }); }

        /// <summary>
        /// Polls status until the condition holds. status is assigned inside the lambda, so the
        /// snapshot returned is the one that satisfied the condition.
        /// </summary>
        internal async Task<ServiceStatusProjection> StatusWhenAsync(Func<ServiceStatusProjection, bool> condition)
        {
            ServiceStatusProjection status = null;
            await Wait.UntilAsync(async () => condition(status = (await SendAsync("status")).Status));
            return status;
        }

        /// <summary>
        /// activate: false or enable: false stop the sequence early, leaving the host ready but not
        /// activated, or not configured and enabled.
        /// </summary>
        internal async Task ReadyAsync(bool activate = true, bool enable = true)
        {
            await SendAsync("finish_setup");
            await StatusWhenAsync(status => status.ProcessingReady);
            if (activate) Assert.True((await SendAsync(new ServiceControlRequest { Command = "activate", ReplacementSiteKey = StandIn.IssueKey() })).Success);
            if (!enable) return;
            var folders = new AppConfiguration { InputFolder = Input, OutputFolder = Output };
            Assert.True((await SendAsync(new ServiceControlRequest { Command = "configure", Configuration = folders })).Success);
            Assert.True((await SendAsync("enable")).Success);
        }

        /// <summary>
        /// Polls RecentJobs for a job with this name that also satisfies the condition. Several
        /// jobs can share a name, such as a retry and its original, so the condition chooses
        /// between them.
        /// </summary>
        internal async Task<ServiceJobProjection> JobWhenAsync(string name, Func<ServiceJobProjection, bool> condition)
        {
            ServiceJobProjection job = null;
            await Wait.UntilAsync(async () =>
            {
                job = (await SendAsync("status")).Status.RecentJobs.FirstOrDefault(item => item.JobName == name && condition(item));
                return job != null;
            });
            return job;
        }

        /// <summary>
        /// Cancelling first stops the host and the platform server, and StopAsync then winds the
        /// runtime down before the host task is awaited. The folders are deleted only after the
        /// runtime is disposed, so nothing in the host is still using them.
        /// </summary>
        public void Dispose()
        {
            stop.Cancel();
            runtime.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            try { host.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
            runtime.Dispose();
            Folder.Dispose();
        }
    }

    public class ServiceHostTests
    {
        [Fact]
        public async Task StatusWaitsForFinishSetupThenReportsReadyWithMatchingVersions()
        {
            using (var host = new ServiceHost())
            {
                var before = await host.StatusWhenAsync(status => status.ServiceState == "SetupPending");
                Assert.False(before.ProcessingReady);
                Assert.True(before.CanFinishSetup);

                await host.SendAsync("finish_setup");
                var after = await host.StatusWhenAsync(status => status.ProcessingReady);
                Assert.Equal("ConfigurationRequired", after.ServiceState);
                // FailureCode gives null when the reported status matches both expected versions.
                Assert.Null(ServiceVersionCheck.FailureCode(after, ServiceHost.Build, ServiceHost.Build));
            }
        }

        [Fact]
        public async Task ActivationWithAnIssuedKeySucceedsAndAMalformedKeyIsRefused()
        {
            using (var host = new ServiceHost())
            {
                await host.ReadyAsync(activate: false, enable: false);
                var malformed = await host.SendAsync(new ServiceControlRequest { Command = "activate", ReplacementSiteKey = "not-a-key" });
                var activated = await host.SendAsync(new ServiceControlRequest { Command = "activate", ReplacementSiteKey = host.StandIn.IssueKey() });

                Assert.Equal("command_failed", malformed.ErrorCode);
                Assert.Equal("The activation key format is invalid.", malformed.ErrorMessage);
                Assert.True(activated.Success);
                Assert.Equal("activated", activated.Status.ActivationState);
                Assert.True(activated.Status.CredentialPresent);
            }
        }

        /// <summary>
        /// Two orders are dropped at once. The valid one is expected to be published as A1001.lds
        /// and archived. The one with a non-numeric sphere value is expected to end as C3003.err.
        /// </summary>
        [Fact]
        public async Task LdsDroppedIntoTheInputFolderEndsAsAPublishedResultAndAnArchivedInput()
        {
            using (var host = new ServiceHost())
            {
                await host.ReadyAsync();
                File.WriteAllText(Path.Combine(host.Input, "order.lds"), "JOB=A1001\r\nLNAM=Progressive Comfort\r\nSPH=-2.00;-1.75\r\nCYL=-0.50;-0.25\r\nAX=90;85\r\nADD=2.00;2.00\r\n");
                File.WriteAllText(Path.Combine(host.Input, "unusable.lds"), "JOB=C3003\r\nLNAM=Progressive Comfort\r\nSPH=-2.00;abc\r\n");

                var job = await host.JobWhenAsync("A1001", item => item.Successful && item.ArchiveState == "archived");
                Assert.Contains("JOB=A1001", File.ReadAllText(Path.Combine(host.Output, "A1001.lds")));
                Assert.True(File.Exists(Path.Combine(host.Input, "archive", "order.lds")));
                var details = (await host.SendAsync(new ServiceControlRequest { Command = "job_details", JobId = job.JobId })).JobDetails;
                Assert.Equal("Progressive Comfort", details.DesignName);
                // The eyes are listed right then left, matching the order of the
                // semicolon-separated LDS values.
                Assert.Equal(new[] { "R", "L" }, job.Rx.Select(eye => eye.Eye));
                var listed = (await host.SendAsync(new ServiceControlRequest { Command = "history", HistoryQuery = new ServiceHistoryQuery { Search = "A1001" } })).History.Jobs.Single();
                // The expected message count for this job is 2, with no warnings.
                Assert.Equal(2, listed.MessageCount);
                Assert.False(listed.HasWarnings);

                // The platform ends the unusable one as terminal_failed: published as JOB.err and acknowledged, it completes and is archived as failed.
                var failed = await host.JobWhenAsync("C3003", item => item.Status == "Failed" && item.ArchiveState == "archived");
                Assert.Contains("ERROR=invalid_prescription", File.ReadAllText(Path.Combine(host.Output, "C3003.err")));
                Assert.True(File.Exists(Path.Combine(host.Input, "archive", "failed", "unusable.lds")));
                Assert.True(failed.HasWarnings);

                // A folder change whose settings cannot be saved leaves processing running on the saved folders.
                string config = Path.Combine(host.Folder.Path, "data", "config.json");
                // Replacing config.json with a directory of the same name makes saving the
                // configuration fail while the host keeps running.
                File.Delete(config);
                Directory.CreateDirectory(config);
                Assert.False((await host.SendAsync(new ServiceControlRequest { Command = "configure", Configuration = new AppConfiguration { InputFolder = host.Input, OutputFolder = host.Output } })).Success);
                Assert.Equal("Watching", (await host.SendAsync("status")).Status.ServiceState);
            }
        }

        [Fact]
        public async Task HistoryPagesJobsAndTheActivityThatTheServiceLogged()
        {
            using (var host = new ServiceHost())
            {
                await host.ReadyAsync(activate: false, enable: false);
                await host.SendAsync(new ServiceControlRequest { Command = "configure", Configuration = new AppConfiguration { InputFolder = host.Input, OutputFolder = host.Output } });
                var history = (await host.SendAsync(new ServiceControlRequest { Command = "history",
                    HistoryQuery = new ServiceHistoryQuery { IncludeActivity = true } })).History;

                Assert.Equal(0, history.JobCount);
                Assert.Contains(history.Activity, entry => entry.Status == "CommandOutcome" && entry.Message.Contains("operation=Configure"));
                Assert.Contains(history.Activity, entry => entry.Status == "FolderDiagnostic");
            }
        }

        /// <summary>
        /// An order with an unrecognised design name is expected to be rejected with
        /// unsupported_product_name and marked retryable. A retry then creates a new job that is
        /// linked back to it through RetryOfJobId.
        /// </summary>
        [Fact]
        public async Task RejectedSubmissionCanBeRetriedAsANewLinkedJob()
        {
            using (var host = new ServiceHost())
            {
                await host.ReadyAsync();
                File.WriteAllText(Path.Combine(host.Input, "order.lds"), "JOB=B2002\r\nLNAM=Unknown Design\r\nSPH=-1.00\r\n");
                var rejected = await host.JobWhenAsync("B2002", item => item.Status == "Needs review");
                Assert.Equal("unsupported_product_name", rejected.ErrorCode);
                Assert.True(rejected.CanRetry);

                Assert.True((await host.SendAsync(new ServiceControlRequest { Command = "retry_job", JobId = rejected.JobId })).Success);
                var retry = await host.JobWhenAsync("B2002", item => item.RetryOfJobId == rejected.JobId);
                Assert.NotEqual(rejected.JobId, retry.JobId);
                // The original job stops offering retry once a retry has been linked to it.
                Assert.False((await host.JobWhenAsync("B2002", item => item.JobId == rejected.JobId)).CanRetry);
            }
        }

        [Fact]
        public async Task InstallerVerbsReportTheirExitCodes()
        {
            using (var host = new ServiceHost())
            using (var folder = new TempFolder())
            {
                Version other = new Version(9, 9, 9, 9);
                // Runs each verb under a 30-second bound and yields its SetupResult.
                Func<Action, SetupResult> run = command => InstallationCommand.RunBounded(command, TimeSpan.FromSeconds(30));
                string attempt = Path.Combine(host.Folder.Path, "setup", "attempt.txt"), data = Path.Combine(folder.Path, "data");

                // Any mismatch between the package version and the build versions is expected to
                // give PackageMismatch.
                Assert.Equal(SetupResult.PackageMismatch, run(() => InstallationCommand.VerifyVersions(other, ServiceHost.Build, ServiceHost.Build)));
                // A setup attempt file that does not exist gives ControlInvalid before any version
                // comparison.
                Assert.Equal(SetupResult.ControlInvalid, run(() => InstallationCommand.Prepare(ServiceHost.Build, () => SetupAttempt.Read(Path.Combine(folder.Path, "missing.txt")), () => { })));
                Assert.Equal(SetupResult.PackageMismatch, run(() => InstallationCommand.Prepare(other, () => SetupAttempt.Read(attempt), () => { })));
                // With a matching version and a readable attempt, Prepare runs the supplied
                // action, which here creates the protected data directory.
                Assert.Equal(SetupResult.Success, run(() => InstallationCommand.Prepare(ServiceHost.Build, () => SetupAttempt.Read(attempt),
                    () => Caldaro.Core.Security.MachineDataSecurity.EnsureProtectedDirectory(data))));
                Assert.True(Directory.Exists(data));

                // Verify waits for the running service's status and compares its versions.
                var client = new ServiceControlClient(1000);
                // Verify asks the live host for status through its own control client, with a
                // 25-second cancellation budget that fits inside the 30-second bound of
                // RunBounded.
                Func<Version, SetupResult> verify = expected => run(() => InstallationCommand.VerifyAsync(expected,
                    token => client.SendAsync(new ServiceControlRequest { Command = "status" }, token), Task.Delay, new CancellationTokenSource(TimeSpan.FromSeconds(25)).Token).GetAwaiter().GetResult());
                Assert.Equal(SetupResult.Success, verify(ServiceHost.Build));
                // The same running host verified against a different expected version gives
                // PackageMismatch.
                Assert.Equal(SetupResult.PackageMismatch, verify(other));
            }
        }
    }
}
