using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Control;
using Xunit;

namespace Caldaro.Tests
{
    public class ServiceControlFramingTests
    {
        [Fact]
        public async Task FrameRoundTripsAndLengthLimitsAreEnforcedOnBothSides()
        {
            var stream = new MemoryStream();
            await ServiceControlFraming.WriteAsync(stream, new byte[] { 1, 2, 3 }, CancellationToken.None);
            Assert.Equal(new byte[] { 3, 0, 0, 0, 1, 2, 3 }, stream.ToArray());
            stream.Position = 0;
            Assert.Equal(new byte[] { 1, 2, 3 }, await ServiceControlFraming.ReadAsync(stream, CancellationToken.None));

            // A header above the reader's limit, and an empty frame, are refused before any body is read.
            await Assert.ThrowsAsync<InvalidDataException>(() => ServiceControlFraming.ReadAsync(new MemoryStream(new byte[] { 1, 0, 1, 0 }), CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => ServiceControlFraming.ReadAsync(new MemoryStream(new byte[] { 0, 0, 0, 0 }), CancellationToken.None));
            // The writer applies the same limit, and a frame cut short is an error, not a short message.
            await Assert.ThrowsAsync<InvalidDataException>(() => ServiceControlFraming.WriteAsync(new MemoryStream(), new byte[ServiceControlFraming.MaximumMessageBytes + 1], CancellationToken.None));
            await Assert.ThrowsAsync<EndOfStreamException>(() => ServiceControlFraming.ReadAsync(new MemoryStream(new byte[] { 5, 0, 0, 0, 1 }), CancellationToken.None));
            // Only designs replies may use the catalogue limit.
            Assert.Equal(ServiceControlFraming.MaximumCatalogueResponseBytes, ServiceControlFraming.ResponseLimit("designs"));
            Assert.Equal(ServiceControlFraming.MaximumMessageBytes, ServiceControlFraming.ResponseLimit("history"));
        }
    }
}
