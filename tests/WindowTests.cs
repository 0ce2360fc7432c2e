/*
 * Tests the window-side command handling: a response budget that expires, the failure text and
 * support text built from a command diagnostic, and the state of the link to a Windows sign-in
 * session. Time in the link tests comes from a captured local variable, so a test can move the
 * clock forward without waiting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Control;
using Caldaro.Core.Security;
using Xunit;

namespace Caldaro.Tests
{
    public class WindowTests
    {
        [Fact]
        public async Task ExpiredBudgetBecomesTheTimeoutMessageAndAnUncertainDiagnostic()
        {
            // This task never finishes on its own. The callback registered on the budget's token
            // cancels it, so the 50 ms expiry is what ends the call, and it surfaces as
            // TimeoutException.
            var never = new TaskCompletionSource<ServiceControlResponse>();
            var timeout = await Assert.ThrowsAsync<TimeoutException>(() => CompositionRoot.WithMutationResponseBudgetAsync(
                token => { token.Register(() => never.TrySetCanceled(token)); return never.Task; }, CancellationToken.None, TimeSpan.FromMilliseconds(50)));
            Assert.StartsWith("The service has not confirmed this command.", timeout.Message);

            // With no service to answer, the command's diagnostic says its result is unknown.
            using (var root = new CompositionRoot())
            {
                // The finish_setup attempt times out, and its diagnostic is kept on the root for
                // the asserts that follow.
                await Assert.ThrowsAsync<TimeoutException>(() => root.FinishSetupAsync(CancellationToken.None));
                Assert.Equal("local_response_timeout", root.LastCommandDiagnostic.ErrorCode);
                Assert.Equal("uncertain", root.LastCommandDiagnostic.Outcome);
                Assert.Equal("unconfirmed", root.LastCommandDiagnostic.SettingsState);
            }
        }

        [Fact]
        public void FailedAndUncertainCommandsAreExplainedAndSupportTextLeavesFoldersOut()
        {
            // Holds a failed output-folder write probe with native error 5. Its explanation is
            // built from the folder role and an unchanged settings state.
            var failed = new ServiceCommandDiagnostic { Command = "configure", ErrorCode = "output_access_denied", FolderRole = "output",
                Stage = "write_probe", Outcome = "failure", SettingsState = "unchanged", NativeErrorCode = 5 };
            var uncertain = new ServiceCommandDiagnostic { Command = "enable", ErrorCode = "local_response_timeout", Outcome = "uncertain", SettingsState = "unconfirmed" };

            Assert.Equal("The service was denied access to the output folder. The saved settings are unchanged.", CommandDiagnosticPresentation.FailureExplanation(failed));
            Assert.StartsWith("The service may have applied this change, but it was not confirmed. The service did not confirm the result in time.",
                CommandDiagnosticPresentation.FailureExplanation(uncertain));
            Assert.Contains("Refresh status", CommandDiagnosticPresentation.FailureExplanation(uncertain));

            // The last two arguments are the input and output folders. CopyText(false) leaves them
            // out, while CopyText(true) adds lines such as "Output folder: /lab/out".
            var presentation = CommandDiagnosticPresentation.Create("Folder changes not confirmed", "Folder changes were not confirmed.", true, failed,
                "1.0.0.0", "1.0.0.0", "/lab/in", "/lab/out");
            Assert.Contains("Error code: output_access_denied", presentation.CopyText(false));
            Assert.Contains("Windows error: 5", presentation.CopyText(false));
            Assert.DoesNotContain("/lab/out", presentation.CopyText(false));
            Assert.Contains("Output folder: /lab/out", presentation.CopyText(true));
        }

        [Fact]
        public void WindowsSignInLinkConnectsIsReadyForItsOwnSessionAndGivesUpAfterItsDeadline()
        {
            DateTime now = DateTime.UtcNow;
            var launch = new TaskCompletionSource<string>();
            // The link watches session 3. The launch task supplies the signed-in user's SID, and
            // the lambda reads now on each call.
            var connection = new WindowsSessionConnection(3, () => launch.Task, () => now);
            var mine = new[] { new NetworkSessionProjection { SessionId = 3, UserSid = "S-1-5-21-1-2-3-1001", UserName = "LAB\\ana" } };

            Assert.Equal(WindowsSessionConnectionState.Connecting, connection.Observe(mine));
            launch.SetResult("S-1-5-21-1-2-3-1001");
            // Ready needs the finished launch's SID to match a projection in session 3.
            Assert.Equal(WindowsSessionConnectionState.Ready, connection.Observe(mine));
            // The same user in another session is not this window's link.
            mine[0].SessionId = 4;
            Assert.NotEqual(WindowsSessionConnectionState.Ready, connection.Observe(mine));

            var failing = new WindowsSessionConnection(3, () => Task.FromException<string>(new InvalidOperationException()), () => now);
            // A launch that fails is Unavailable at once, with no sessions observed.
            Assert.Equal(WindowsSessionConnectionState.Unavailable, failing.Observe(null));
            var slow = new WindowsSessionConnection(3, () => new TaskCompletionSource<string>().Task, () => now);
            Assert.Equal(WindowsSessionConnectionState.Connecting, slow.Observe(null));
            // A launch that never finishes stays Connecting until the clock passes the deadline.
            // Sixteen seconds later it is Unavailable.
            now = now.AddSeconds(16);
            Assert.Equal(WindowsSessionConnectionState.Unavailable, slow.Observe(null));
        }
    }
}
