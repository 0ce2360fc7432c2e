/*
 * Hosts the local control endpoint with a fixed pool of handler loops, each owning one named-pipe
 * instance at a time. A loop waits for a client, requires operator access from the caller, reads
 * one framed JSON request under a time budget, dispatches it and writes back one framed reply,
 * then disconnects and waits again. DispatchAdmittedAsync sits between the loop and the
 * dispatcher. It lets at most one network-changing command and one disable command run at once and
 * answers extra ones with command_busy. On Windows the pipe gets an explicit access list, and
 * failures of the listed kinds are logged to the Application event log before the loop moves on.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Caldaro.Core.Security;

namespace Caldaro.Core.Control
{
    public sealed class ServiceControlServer
    {
        /// <summary>
        /// ServiceControlClient connects by this same name.
        /// </summary>
        public const string PipeName = "Caldaro.PlatformV1.Control";

        private readonly ServiceControlDispatcher dispatcher;
        private readonly Func<NamedPipeServerStream> createPipe;
        /// <summary>
        /// Each framed read or write gets this budget. The constructor keeps it above zero and
        /// within int.MaxValue milliseconds, the most CancelAfter accepts.
        /// </summary>
        private readonly TimeSpan frameTimeout;
        /// <summary>
        /// This flag is 0 or 1 and is changed only through Interlocked. It holds 1 while a
        /// configure, enable or test_network_access request is being dispatched.
        /// </summary>
        private int networkCommandActive;
        /// <summary>
        /// This flag is 0 or 1 and is changed only through Interlocked. It holds 1 while a disable
        /// request is being dispatched, independently of the network flag.
        /// </summary>
        private int disableCommandActive;
        /// <summary>
        /// This value is both the number of handler loops and the instance limit passed to
        /// NamedPipeServerStream, so every handler can hold its own pipe instance at once.
        /// </summary>
        internal const int MaximumHandlers = 8;

        public ServiceControlServer(ServiceControlDispatcher dispatcher)
            : this(dispatcher, CreatePipe)
        {
        }

        /// <summary>
        /// These internal overloads accept another pipe factory and timeout. The default budget is
        /// 5 seconds per frame.
        /// </summary>
        internal ServiceControlServer(ServiceControlDispatcher dispatcher, Func<NamedPipeServerStream> createPipe)
            : this(dispatcher, createPipe, TimeSpan.FromSeconds(5))
        {
        }

        internal ServiceControlServer(
            ServiceControlDispatcher dispatcher,
            Func<NamedPipeServerStream> createPipe,
            TimeSpan frameTimeout)
        {
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.createPipe = createPipe ?? throw new ArgumentNullException(nameof(createPipe));
            if (frameTimeout <= TimeSpan.Zero || frameTimeout.TotalMilliseconds > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(frameTimeout));
            }
            this.frameTimeout = frameTimeout;
        }

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var handlers = new Task[MaximumHandlers];
            for (int i = 0; i < handlers.Length; i++)
            {
                handlers[i] = RunHandlerAsync(lifetime.Token);
            }
            // Handlers loop until cancelled, so the first one to finish signals either
            // cancellation or an exception no catch took. Cancelling lifetime then stops the rest,
            // and WhenAll passes any exception or cancellation from them on to the caller.
            await Task.WhenAny(handlers).ConfigureAwait(false);
            lifetime.Cancel();
            await Task.WhenAll(handlers).ConfigureAwait(false);
        }

        private async Task RunHandlerAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A fresh pipe instance is created on every pass. Because of `using var`, it is
                // disposed at the end of each pass, including after continue.
                using var pipe = createPipe();
                // Cancellation during the wait leaves here as OperationCanceledException and ends
                // this handler's task without entering the catch below.
                await WaitForConnectionAsync(pipe, cancellationToken).ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                ServiceControlResponse response;
                try
                {
                    // The caller is checked before anything is read, so no bytes from a caller
                    // without operator access are parsed.
                    ServiceCallerIdentity.Require(pipe, MachineDataSecurity.Access.Operator);

                    ServiceControlRequest request;
                    using (var readBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        // This budget covers only the read. Dispatch afterwards runs under the
                        // service's token alone, with no frame timeout.
                        readBudget.CancelAfter(frameTimeout);
                        request = Serialization.FromJsonBytes<ServiceControlRequest>(
                            await ServiceControlFraming.ReadAsync(pipe, readBudget.Token, ServiceControlFraming.MaximumMessageBytes)
                                .ConfigureAwait(false));
                    }
                    response = await DispatchAdmittedAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (
                    exception is ArgumentException ||
                    exception is FormatException ||
                    exception is InvalidOperationException ||
                    exception is InvalidDataException ||
                    exception is IOException ||
                    exception is NotSupportedException ||
                    exception is ObjectDisposedException ||
                    exception is ServiceCallerIdentityException ||
                    exception is OperationCanceledException ||
                    exception is SecurityException)
                {
                    // On shutdown the handler exits quietly rather than logging a rejection.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    EventLog.WriteEntry("Application", "Caldaro service rejected a local control request.", EventLogEntryType.Error, 3202);
                    try
                    {
                        // Any listed failure, from the identity check through dispatch, drops the
                        // client without a reply.
                        pipe.Disconnect();
                    }
                    catch (Exception disconnectException) when (
                        disconnectException is IOException ||
                        disconnectException is ObjectDisposedException)
                    {
                        EventLog.WriteEntry("Application", "Caldaro service could not reset an unauthorized local control connection.", EventLogEntryType.Error, 3201);
                    }
                    continue;
                }
                try
                {
                    // One budget spans both possible writes and the flush, so the whole reply,
                    // fallback included, must finish within frameTimeout. Each WriteResponseAsync
                    // call also adds its own budget of the same length.
                    using var responseBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    responseBudget.CancelAfter(frameTimeout);
                    try
                    {
                        await WriteResponseAsync(pipe, response, responseBudget.Token).ConfigureAwait(false);
                    }
                    catch (InvalidDataException)
                    {
                        // If writing the reply raises InvalidDataException, a short failure reply
                        // with the same RequestId is sent instead. The client matches replies by
                        // that id, so it still receives an answer.
                        response = new ServiceControlResponse
                        {
                            ProtocolVersion = 1,
                            RequestId = response.RequestId,
                            Success = false,
                            ErrorCode = "invalid_response",
                            ErrorMessage = "The service generated an invalid local response."
                        };
                        await WriteResponseAsync(pipe, response, responseBudget.Token).ConfigureAwait(false);
                    }
                    await pipe.FlushAsync(responseBudget.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (
                    exception is IOException
                    || exception is ObjectDisposedException
                    || exception is OperationCanceledException)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    EventLog.WriteEntry("Application", "Caldaro service response delivery failed.", EventLogEntryType.Error, 3202);
                }
                finally
                {
                    // The client is disconnected after every reply, delivered or not. A failure
                    // here is only logged and the loop carries on.
                    try { pipe.Disconnect(); }
                    catch (Exception disconnectException) when (
                        disconnectException is IOException
                        || disconnectException is ObjectDisposedException)
                    {
                        EventLog.WriteEntry("Application", "Caldaro service could not reset a local control connection.", EventLogEntryType.Error, 3201);
                    }
                }
            }
        }

        internal async Task<ServiceControlResponse> DispatchAdmittedAsync(
            ServiceControlRequest request,
            CancellationToken cancellationToken)
        {
            // The null-conditional keeps a null request from throwing here; the check below sends
            // it straight to the dispatcher.
            bool isDisable = request?.Command == "disable";
            // Requests that are malformed, or that use any command other than the four gated ones,
            // reach the dispatcher with no gating.
            if (request == null || request.ProtocolVersion != 1 || request.RequestId == Guid.Empty ||
                (request.Command != "configure" && request.Command != "enable" &&
                 request.Command != "test_network_access" && !isDisable))
            {
                return await dispatcher.DispatchAsync(request, cancellationToken).ConfigureAwait(false);
            }
            // Cancellation is checked before the flag is taken, so a cancelled request neither
            // holds the gate nor reaches the dispatcher.
            cancellationToken.ThrowIfCancellationRequested();
            // CompareExchange sets the flag from 0 to 1 and returns the old value, so a nonzero
            // result means the same kind is already running. If two configure requests arrive
            // together, the first sets 0 to 1 and the second sees 1 and gets command_busy. A
            // disable arriving at the same time uses its own flag and proceeds.
            if ((isDisable
                    ? Interlocked.CompareExchange(ref disableCommandActive, 1, 0)
                    : Interlocked.CompareExchange(ref networkCommandActive, 1, 0)) != 0)
            {
                return new ServiceControlResponse
                {
                    ProtocolVersion = 1,
                    RequestId = request.RequestId,
                    Success = false,
                    ErrorCode = "command_busy",
                    ErrorMessage = isDisable
                        ? "A stop request is still waiting for work to finish. Check service status before trying again."
                        : "A folder check or change is still running. Check service status and wait for it to finish before trying again."
                };
            }
            try
            {
                return await dispatcher.DispatchAsync(request, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The flag is released in finally so that a dispatch which throws does not leave
                // its command kind reported as busy for good.
                if (isDisable)
                {
                    Interlocked.Exchange(ref disableCommandActive, 0);
                }
                else
                {
                    Interlocked.Exchange(ref networkCommandActive, 0);
                }
            }
        }
        /// <summary>
        /// Serializes the reply and writes it as one frame under a fresh frameTimeout budget linked
        /// to the caller's token. The limit defaults to the general message maximum.
        /// </summary>
        private async Task WriteResponseAsync(
            Stream pipe,
            ServiceControlResponse response,
            CancellationToken cancellationToken,
            int limit = ServiceControlFraming.MaximumMessageBytes)
        {
            using var writeBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            writeBudget.CancelAfter(frameTimeout);
            await ServiceControlFraming.WriteAsync(
                    pipe,
                    Serialization.ToJsonBytes(response),
                    writeBudget.Token,
                    limit)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Mono does not end a pending wait when its token is cancelled, so the pipe is disposed on
        /// cancellation and the resulting failure is reported as the cancellation it is.
        /// </summary>
        internal static async Task WaitForConnectionAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
        {
            // The registration is removed once the wait ends, so a later cancellation does not
            // dispose the pipe through this callback while a request is in progress.
            using (cancellationToken.Register(pipe.Dispose))
            {
                try { await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) when (cancellationToken.IsCancellationRequested && (exception is ObjectDisposedException || exception is IOException))
                {
                    // Only failures seen after cancellation become OperationCanceledException; any
                    // other failure passes out unchanged.
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Off Windows there is no service account to name and Mono refuses pipe security; there
        /// the pipe is a Unix socket in the temp folder that only its owner and root can open.
        /// </summary>
        private static NamedPipeServerStream CreatePipe()
        {
            // On platforms other than Windows the security argument is null.
            PipeSecurity security = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? CreatePipeSecurity(MachineDataSecurity.GetServiceSecurityIdentifier()) : null;
            // The instance limit equals MaximumHandlers, so one instance per handler loop can
            // exist at a time. The pipe uses byte mode with 4096-byte in and out buffers.
            return new NamedPipeServerStream(
                PipeName,
                PipeDirection.InOut,
                MaximumHandlers,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                4096,
                4096,
                security);
        }

        internal static PipeSecurity CreatePipeSecurity(SecurityIdentifier serviceSid)
        {
            if (serviceSid == null)
            {
                throw new ArgumentNullException(nameof(serviceSid));
            }
            var security = new PipeSecurity();
            // Protecting the list blocks inheritance and drops any inherited entries, so only the
            // four rules below apply.
            security.SetAccessRuleProtection(true, false);
            // Full control is denied to callers that logged on over the network, which shuts out
            // remote clients even where they belong to an allowed group.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            // Administrators may read and write data and attributes, create instances and read
            // permissions. They get no right to change permissions or take ownership.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            // Full control goes to LocalSystem and to the service's own identifier.
            security.AddAccessRule(new PipeAccessRule(serviceSid, PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }
    }
}
