/*
 * Frames control messages on a stream as a four-byte little-endian length followed by that many
 * payload bytes. ReadAsync and WriteAsync wrap the framing in WithCancellationAsync, which
 * disposes the stream when the token fires and reports the resulting I/O errors as
 * OperationCanceledException. ResponseLimit picks the read cap by command, so only "designs"
 * responses may exceed 64 KiB.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Caldaro.Core.Control
{
    /// <summary>
    /// Length-delimited framing plus cancellation for local control messages.
    /// </summary>
    internal static class ServiceControlFraming
    {
        public const int MaximumMessageBytes = 65536;
        /// <summary>
        /// This cap applies only to design catalogue responses. The dispatcher checks its catalogue
        /// responses against the same constant.
        /// </summary>
        public const int MaximumCatalogueResponseBytes = 12648448;

        /// <summary>Read catalogue responses up to their wire cap; every other command keeps the 64 KiB limit.</summary>
        internal static int ResponseLimit(string command)
            => command == "designs"
                ? MaximumCatalogueResponseBytes
                : MaximumMessageBytes;

        public static async Task<byte[]> ReadAsync(Stream stream, CancellationToken cancellationToken, int maximumMessageBytes = MaximumMessageBytes)
        {
            return await WithCancellationAsync(stream, () => ReadMessageAsync(stream, cancellationToken, maximumMessageBytes), cancellationToken)
                .ConfigureAwait(false);
        }

        private static async Task<byte[]> ReadMessageAsync(Stream stream, CancellationToken cancellationToken, int maximumMessageBytes)
        {
            var header = new byte[4];
            await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);
            // The header is decoded little-endian: bytes 0x10 0x00 0x00 0x00 give 16. A set top
            // bit gives a negative int, which the check below rejects.
            var length = header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24);
            if (length < 1 || length > maximumMessageBytes)
            {
                throw new InvalidDataException("The local control message length is invalid.");
            }

            // The payload buffer is allocated only after the length has passed the cap, so a bad
            // header cannot force a large allocation.
            var payload = new byte[length];
            await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false);
            return payload;
        }

        public static async Task WriteAsync(Stream stream, byte[] payload, CancellationToken cancellationToken, int maximumMessageBytes = MaximumMessageBytes)
        {
            await WithCancellationAsync(stream, async () =>
            {
                await WriteMessageAsync(stream, payload, cancellationToken, maximumMessageBytes).ConfigureAwait(false);
                return true;
            }, cancellationToken).ConfigureAwait(false);
        }

        private static async Task WriteMessageAsync(Stream stream, byte[] payload, CancellationToken cancellationToken, int maximumMessageBytes)
        {
            // The writer enforces the same 1..cap range as the reader, so it never emits a frame
            // the matching reader would reject.
            if (payload == null || payload.Length < 1 || payload.Length > maximumMessageBytes)
            {
                throw new InvalidDataException("The local control message length is invalid.");
            }

            var length = payload.Length;
            var header = new[]
            {
                (byte)length,
                (byte)(length >> 8),
                (byte)(length >> 16),
                (byte)(length >> 24)
            };
            await stream.WriteAsync(header, 0, header.Length, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payload, 0, payload.Length, cancellationToken).ConfigureAwait(false);
            // Flushing sends the header and payload before the method returns.
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Turns an already-open stream cancellation into a safe command
        /// timeout.
        /// </summary>
        private static async Task<T> WithCancellationAsync<T>(Stream stream, Func<Task<T>> operation, CancellationToken cancellationToken)
        {
            // Disposing the stream interrupts a pending read or write. After cancellation the
            // stream is unusable, even if the operation had finished.
            using (cancellationToken.Register(() => stream.Dispose()))
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return await operation().ConfigureAwait(false);
                }
                catch (Exception exception) when (cancellationToken.IsCancellationRequested
                    && (exception is IOException || exception is ObjectDisposedException || exception is OperationCanceledException))
                {
                    // Only errors seen while the token is cancelled are converted. The same I/O
                    // errors without cancellation propagate as they are.
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                // ReadAsync may return fewer bytes than asked for, so the loop continues until the
                // buffer is full. A zero-byte read means the peer closed the connection mid-frame.
                int read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    throw new EndOfStreamException("The local control connection closed early.");
                }
                offset += read;
            }
        }
    }
}
