/*
 * Tests the service control channel: the length-prefixed framing that carries messages over a
 * stream, and the dispatcher that checks requests before handing them to an operations object. The
 * dispatcher runs against a fake that counts its calls, so each test checks both the reply it gets
 * and whether any operation actually ran.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Configuration;
using Caldaro.Core.Control;
using Caldaro.Core.Network;
using Caldaro.Core.Security;
using Xunit;

namespace Caldaro.Tests
{
    public class ControlProtocolTests
    {
        [Fact]
        public async Task FrameRoundTripsAndLengthLimitsAreEnforcedOnBothSides()
        {
            var stream = new MemoryStream();
            // The writer puts a four-byte little-endian length before the body, so a three-byte
            // payload gets the header 3,0,0,0.
            await ServiceControlFraming.WriteAsync(stream, new byte[] { 1, 2, 3 }, CancellationToken.None);
            Assert.Equal(new byte[] { 3, 0, 0, 0, 1, 2, 3 }, stream.ToArray());
            // Rewind is needed because the write leaves the position at the end, where the reader
            // would find no header.
            stream.Position = 0;
            Assert.Equal(new byte[] { 1, 2, 3 }, await ServiceControlFraming.ReadAsync(stream, CancellationToken.None));

            // A header above the reader's limit, and an empty frame, are refused before any body is read.
            await Assert.ThrowsAsync<InvalidDataException>(() => ServiceControlFraming.ReadAsync(new MemoryStream(new byte[] { 1, 0, 1, 0 }), CancellationToken.None));
            // Read little-endian, the earlier header declares 65537 bytes, and this all-zero one
            // declares a length of zero.
            await Assert.ThrowsAsync<InvalidDataException>(() => ServiceControlFraming.ReadAsync(new MemoryStream(new byte[] { 0, 0, 0, 0 }), CancellationToken.None));
            // The writer applies the same limit, and a frame cut short is an error, not a short message.
            await Assert.ThrowsAsync<InvalidDataException>(() => ServiceControlFraming.WriteAsync(new MemoryStream(), new byte[ServiceControlFraming.MaximumMessageBytes + 1], CancellationToken.None));
            // The header declares five bytes but only one follows, so the read runs out of stream
            // partway through the body.
            await Assert.ThrowsAsync<EndOfStreamException>(() => ServiceControlFraming.ReadAsync(new MemoryStream(new byte[] { 5, 0, 0, 0, 1 }), CancellationToken.None));
        }

        [Fact]
        public async Task DispatcherRefusesMalformedRequestsAndCredentialsOutsideTheSaveCommand()
        {
            var operations = new FakeOperations();
            // The counters on the fake show whether a refused request still reached an operation.
            var dispatcher = new ServiceControlDispatcher(operations);

            // Only the protocol version is changed here. The setup test sends requests with the
            // default version and RequestId and they succeed, so those defaults pass validation.
            var wrongVersion = await dispatcher.DispatchAsync(new ServiceControlRequest { Command = "status", ProtocolVersion = 2 }, CancellationToken.None);
            var noId = await dispatcher.DispatchAsync(new ServiceControlRequest { Command = "status", RequestId = Guid.Empty }, CancellationToken.None);
            // A configure request carrying a network-access password is refused as a whole, and
            // none of it is applied.
            var request = new ServiceControlRequest { Command = "configure", Configuration = new AppConfiguration(),
                NetworkAccess = new NetworkAccessProfileRequest { Mode = "unattended", Password = "secret" } };
            var smuggled = await dispatcher.DispatchAsync(request, CancellationToken.None);

            Assert.Equal("invalid_request", wrongVersion.ErrorCode);
            Assert.Equal("invalid_request", noId.ErrorCode);
            Assert.False(smuggled.Success);
            Assert.Equal("invalid_request", smuggled.ErrorCode);
            // A refused request still echoes its RequestId, so the caller can match the reply to
            // the request.
            Assert.Equal(request.RequestId, smuggled.RequestId);
            // Zero calls shows that the refusal happened before the configure operation ran.
            Assert.Equal(0, operations.Configured);
        }

        [Fact]
        public async Task UntilProcessingIsReadyOnlyStatusAndFinishSetupAreDispatched()
        {
            // Ready is read only by the fake's GetStatusAsync, so the dispatcher learns that setup
            // is pending from the status it reports.
            var operations = new FakeOperations { Ready = false };
            var dispatcher = new ServiceControlDispatcher(operations);

            var enable = await dispatcher.DispatchAsync(new ServiceControlRequest { Command = "enable" }, CancellationToken.None);
            var finish = await dispatcher.DispatchAsync(new ServiceControlRequest { Command = "finish_setup" }, CancellationToken.None);

            Assert.Equal("setup_pending", enable.ErrorCode);
            // The enable operation never ran, so the refusal came before dispatch and not from the
            // operation itself.
            Assert.Equal(0, operations.Enabled);
            Assert.True(finish.Success);
            Assert.Equal(1, operations.Finished);
            // The enable request gets its diagnostic, and the refusal leaves the settings unchanged.
            Assert.Equal("unchanged", enable.Diagnostic.SettingsState);
        }

        /// <summary>
        /// Serves as both operations interfaces for the dispatcher. It counts the calls that change
        /// state and has no other effects.
        /// </summary>
        private sealed class FakeOperations : IServiceControlOperations, IInstallationControlOperations
        {
            internal bool Ready = true;
            internal int Configured, Enabled, Finished;

            public Task<ServiceStatusProjection> GetStatusAsync(CancellationToken cancellationToken)
            {
                // When Ready is false, the status reports ProcessingReady false along with the
                // setup_pending code and a message.
                return Task.FromResult(new ServiceStatusProjection { LocalControlReady = true, ProcessingReady = Ready, ActivationState = "unavailable",
                    ErrorCode = Ready ? null : "setup_pending", ErrorMessage = Ready ? null : "Finish setup first." });
            }
            public Task FinishSetupAsync(CancellationToken cancellationToken) { Finished++; return Task.CompletedTask; }
            public Task ConfigureAsync(AppConfiguration configuration, CancellationToken cancellationToken) { Configured++; return Task.CompletedTask; }
            public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken) { Enabled++; return Task.CompletedTask; }
            public Task ActivateAsync(string activationKey, CancellationToken cancellationToken) { return Task.CompletedTask; }
            /// <summary>
            /// The queries these tests don't use throw, so any request routed to them would fail
            /// the test instead of passing unnoticed.
            /// </summary>
            public Task<ServiceHistoryProjection> GetHistoryAsync(ServiceHistoryQuery query, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<ServiceJobDetails> GetJobDetailsAsync(Guid jobId, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<PlatformDesignList> GetDesignsAsync(CancellationToken cancellationToken) { throw new NotSupportedException(); }
        }
    }
}
