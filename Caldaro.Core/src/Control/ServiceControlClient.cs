/*
 * Sends one control request to the local service over the named pipe that ServiceControlServer
 * listens on, and returns the reply only after checking it. Each call opens its own connection and
 * confirms the server's identity before writing anything. It then writes one framed JSON request
 * and reads one framed reply, with a size limit chosen by command. Replies whose protocol version,
 * request id, command payload or status projection fail the checks are thrown away as
 * InvalidDataException.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Linq;
using Caldaro.Core.Security;

namespace Caldaro.Core.Control
{
    public sealed class ServiceControlClient
    {
        /// <summary>
        /// The constructor keeps this between 1 and 60000 ms, and it is the only timeout applied to
        /// the connect step.
        /// </summary>
        private readonly int connectTimeoutMilliseconds;

        public ServiceControlClient(int connectTimeoutMilliseconds = 5000)
        {
            if (connectTimeoutMilliseconds < 1 || connectTimeoutMilliseconds > 60000)
            {
                throw new ArgumentOutOfRangeException(nameof(connectTimeoutMilliseconds));
            }
            this.connectTimeoutMilliseconds = connectTimeoutMilliseconds;
        }

        public async Task<ServiceControlResponse> SendAsync(
            ServiceControlRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            // The Identification level lets the server learn who the caller is without being able
            // to act as the caller.
            using (var pipe = new NamedPipeClientStream(
                ".",
                ServiceControlServer.PipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification))
            {
                await pipe.ConnectAsync(connectTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
                // This check runs before any request bytes are written, so a request is never sent
                // to a pipe whose server fails the identity check.
                ServicePipeIdentity.VerifyServer(pipe);
                await ServiceControlFraming.WriteAsync(
                        pipe,
                        Serialization.ToJsonBytes(request),
                        cancellationToken,
                        ServiceControlFraming.MaximumMessageBytes)
                    .ConfigureAwait(false);
                // The read limit comes from ResponseLimit for this request's command rather than
                // from the fixed maximum used for the request.
                var response = Serialization.FromJsonBytes<ServiceControlResponse>(
                    await ServiceControlFraming.ReadAsync(
                            pipe,
                            cancellationToken,
                            ServiceControlFraming.ResponseLimit(request.Command))
                        .ConfigureAwait(false));
                // A reply is tied to its request by RequestId, so a reply carrying another id or
                // another version is refused rather than returned.
                if (response == null || response.ProtocolVersion != 1 ||
                    response.RequestId != request.RequestId)
                {
                    throw new InvalidDataException("The local service response identity is invalid.");
                }
                // The payload checks apply only to successful replies, so a failed job_details or
                // history reply may carry no payload at all.
                if (response.Success && request.Command == "job_details")
                {
                    if (response.JobDetails == null || !response.JobDetails.IsValid(request.JobId))
                    {
                        throw new InvalidDataException("The local service job details are invalid.");
                    }
                }
                if (response.Success && request.Command == "history")
                {
                    if (response.History == null || !response.History.IsValid())
                    {
                        throw new InvalidDataException("The local service history page is invalid.");
                    }
                }
                ValidateStatus(response.Status);
                return response;
            }
        }

        /// <summary>
        /// A missing status passes. The state "unavailable" is accepted only when local control is
        /// ready and processing is not, so "unavailable" with ProcessingReady true throws. Any
        /// other state must be one of the six listed values.
        /// </summary>
        internal static void ValidateStatus(ServiceStatusProjection status)
        {
            if (status == null)
            {
                return;
            }
            if (status.ActivationState == "unavailable" && status.LocalControlReady && !status.ProcessingReady)
            {
                return;
            }
            if (!new[] { "not_activated", "activating", "pending", "activated", "access_disabled", "access_rejected" }
                .Contains(status.ActivationState))
            {
                throw new InvalidDataException("The local activation status is invalid.");
            }
        }
    }
}
