/*
 * Routes one local control request to the operations object by its command string and always
 * answers with a ServiceControlResponse unless cancellation or an unmapped exception escapes.
 * DispatchAsync checks whether the command is one of five diagnosed commands. If not, it calls
 * DispatchCoreAsync directly; if so, it passes callbacks that capture the exception behind a
 * failure and mark that the command body finished, then builds and records a diagnostic.
 * DispatchCoreAsync validates the request, gates work on processing readiness, runs the command,
 * and turns known exception types into coded failures through Failure and SafeMessage.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Configuration;
using Caldaro.Core.Network;
using Caldaro.Core.Security;
using Caldaro.Core.Runtime;

namespace Caldaro.Core.Control
{
    public sealed class ServiceControlDispatcher
    {
        /// <summary>
        /// Optional capabilities are found by type tests on this one object: installation, retry,
        /// network, diagnostics and folder diagnostics interfaces.
        /// </summary>
        private readonly IServiceControlOperations operations;

        public ServiceControlDispatcher(IServiceControlOperations operations)
        {
            this.operations = operations ?? throw new ArgumentNullException(nameof(operations));
        }

        public async Task<ServiceControlResponse> DispatchAsync(ServiceControlRequest request, CancellationToken cancellationToken)
        {
            var diagnostics = operations as IServiceCommandDiagnostics;
            if (request == null || request.RequestId == Guid.Empty
                || !TryGetDiagnosticOperation(request.Command, out var operation))
            {
                // Invalid or undiagnosed requests skip all diagnostic recording, so
                // DispatchCoreAsync still validates them and the captured cause is discarded.
                return await DispatchCoreAsync(request, cancellationToken, _ => { }).ConfigureAwait(false);
            }

            Exception cause = null;
            var outcome = ServiceDiagnosticOutcome.Failure;
            var commandCompleted = false;
            try
            {
                // The first callback stores the exception that a catch block in DispatchCoreAsync
                // turned into a response. The second is set only once execution reaches the status
                // step. Together they let the diagnostic tell a failed command apart from a failed
                // status read.
                var response = await DispatchCoreAsync(request, cancellationToken, exception => cause = exception, () => commandCompleted = true)
                    .ConfigureAwait(false);
                response.Diagnostic = ServiceFailureDiagnostics.CreateCommandDiagnostic(request, response, cause, commandCompleted);
                // A failure while recording the folder diagnostic is swallowed so it cannot
                // replace the response.
                try { if (operations is IServiceFolderDiagnostics folders) folders.RecordFolderDiagnostic(response.Diagnostic); } catch { }
                if (response.Status != null) response.Status.LastCommandDiagnostic = response.Diagnostic;
                // A cancellation that was turned into a response, such as command_superseded, is
                // still counted as Cancelled rather than Failure.
                outcome = cause is OperationCanceledException ? ServiceDiagnosticOutcome.Cancelled
                    : response.Success ? ServiceDiagnosticOutcome.Success : ServiceDiagnosticOutcome.Failure;
                return response;
            }
            catch (Exception exception)
            {
                // Exceptions reach here only when DispatchCoreAsync rethrows: a cancellation of
                // the caller's token, or a type no catch maps. They are recorded and then
                // propagated unchanged.
                cause = exception;
                outcome = exception is OperationCanceledException ? ServiceDiagnosticOutcome.Cancelled : ServiceDiagnosticOutcome.Failure;
                throw;
            }
            finally
            {
                // Runs once for every diagnosed request, including when it throws. The outcome
                // stays Failure unless one of the branches above set it, and errors from the
                // recorder are swallowed.
                try { diagnostics?.RecordCommandOutcome(request.RequestId, operation, outcome, cause); } catch { }
            }
        }

        /// <summary>
        /// Returns true only for the five state-changing commands that get diagnostics. On false,
        /// the Configure value in the out parameter carries no meaning.
        /// </summary>
        private static bool TryGetDiagnosticOperation(string command, out ServiceDiagnosticOperation operation)
        {
            switch (command)
            {
                case "configure": operation = ServiceDiagnosticOperation.Configure; return true;
                case "save_network_access": operation = ServiceDiagnosticOperation.SaveNetworkAccess; return true;
                case "test_network_access": operation = ServiceDiagnosticOperation.TestNetworkAccess; return true;
                case "enable": operation = ServiceDiagnosticOperation.Enable; return true;
                case "disable": operation = ServiceDiagnosticOperation.Disable; return true;
                default: operation = ServiceDiagnosticOperation.Configure; return false;
            }
        }

        private async Task<ServiceControlResponse> DispatchCoreAsync(ServiceControlRequest request, CancellationToken cancellationToken, Action<Exception> recordCause, Action commandCompleted = null)
        {
            // Only protocol version 1 is accepted. A null request produces a failure whose
            // RequestId is Guid.Empty.
            if (request == null || request.ProtocolVersion != 1 || request.RequestId == Guid.Empty)
            {
                return Failure(request == null ? Guid.Empty : request.RequestId, "invalid_request", "The local control request is invalid.");
            }

            try
            {
                // Network credentials are refused on every other command so they cannot ride along
                // with an unrelated change.
                if (request.NetworkAccess != null && request.Command != "save_network_access")
                {
                    return Failure(request.RequestId, "invalid_request", "Network access credentials require the dedicated save command.");
                }
                var installation = operations as IInstallationControlOperations;
                // When installation support is present, every command except status and
                // finish_setup first reads the status. It is refused while processing is not
                // ready, and the status's own error code and message are reused when they are set.
                if (installation != null
                    && request.Command != "status" && request.Command != "finish_setup")
                {
                    var currentStatus = await operations.GetStatusAsync(cancellationToken).ConfigureAwait(false);
                    if (!currentStatus.ProcessingReady)
                    {
                        return Failure(request.RequestId, currentStatus.ErrorCode ?? "service_not_ready",
                            currentStatus.ErrorMessage ?? "Finish Setup and wait for Caldaro to check its saved work.");
                    }
                }

                switch (request.Command)
                {
                    case "retry_job":
                        // A retry needs the retry capability and a non-empty job id, and must
                        // carry no configuration, site key or history query.
                        if (!(operations is IJobRetryControlOperations retry) || !request.JobId.HasValue || request.JobId.Value == Guid.Empty
                            || request.Configuration != null || request.ReplacementSiteKey != null || request.HistoryQuery != null)
                        {
                            return Failure(request.RequestId, "invalid_request", "Select a failed job to retry.");
                        }
                        await retry.RetryJobAsync(request.JobId.Value, request.RequestId, cancellationToken).ConfigureAwait(false);
                        // Each state-changing command ends by falling into the status case.
                        // Success then returns the fresh status and marks the command as
                        // completed.
                        goto case "status";
                    case "finish_setup":
                        if (installation == null || request.Configuration != null || request.ReplacementSiteKey != null
                            || request.JobId.HasValue || request.HistoryQuery != null)
                        {
                            return Failure(request.RequestId, "invalid_request", "Finish setup cannot change application settings.");
                        }
                        await installation.FinishSetupAsync(cancellationToken).ConfigureAwait(false);
                        goto case "status";
                    case "save_network_access":
                    case "test_network_access":
                        if (!(operations is INetworkServiceControlOperations networkOnly))
                        {
                            return Failure(request.RequestId, "command_unavailable", "Network access management is unavailable.");
                        }
                        // The test command may carry Configuration, which is what it tests, but
                        // save may not. Neither may replace the site key.
                        if (request.ReplacementSiteKey != null || (request.Command == "save_network_access"
                            && request.Configuration != null))
                        {
                            return Failure(request.RequestId, "invalid_request", "Network access commands cannot change other settings.");
                        }
                        if (request.Command == "save_network_access")
                        {
                            await networkOnly.SaveNetworkAccessAsync(request.NetworkAccess, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            await networkOnly.TestNetworkAccessAsync(request.Configuration, cancellationToken).ConfigureAwait(false);
                        }
                        goto case "status";
                    case "history":
                        if (request.HistoryQuery == null || !request.HistoryQuery.IsValid())
                        {
                            return Failure(request.RequestId, "invalid_history_query", "The history request is invalid.");
                        }
                        var historyResponse = new ServiceControlResponse
                        {
                            ProtocolVersion = 1,
                            RequestId = request.RequestId,
                            Success = true,
                            History = await operations.GetHistoryAsync(request.HistoryQuery, cancellationToken).ConfigureAwait(false)
                        };
                        // The size check serializes the whole response, envelope included, and
                        // falls back to history_too_large when it exceeds the 64 KiB frame cap. A
                        // null or invalid history page also takes this failure.
                        return historyResponse.History != null && historyResponse.History.IsValid()
                            && Serialization.ToJsonBytes(historyResponse).Length <= ServiceControlFraming.MaximumMessageBytes
                                ? historyResponse : Failure(request.RequestId, "history_too_large", "The history page exceeds the local display limit.");
                    case "job_details":
                        if (!request.JobId.HasValue || request.JobId.Value == Guid.Empty)
                        {
                            return Failure(request.RequestId, "invalid_request", "Select a job to view its details.");
                        }
                        var jobDetails = await operations.GetJobDetailsAsync(request.JobId.Value, cancellationToken).ConfigureAwait(false);
                        // A missing job and details that fail validation against the requested id
                        // give different error codes.
                        if (jobDetails == null) return Failure(request.RequestId, "job_not_found", "This job is not available in the local queue.");
                        if (!jobDetails.IsValid(request.JobId))
                        {
                            return Failure(request.RequestId, "invalid_job_details", "The job details could not be validated.");
                        }
                        var detailsResponse = new ServiceControlResponse
                        {
                            ProtocolVersion = 1,
                            RequestId = request.RequestId,
                            Success = true,
                            JobDetails = jobDetails
                        };
                        return Serialization.ToJsonBytes(detailsResponse).Length <= ServiceControlFraming.MaximumMessageBytes
                            ? detailsResponse : Failure(request.RequestId, "job_details_too_large", "The job details exceed the local display limit.");
                    case "designs":
                        var catalogueResponse = new ServiceControlResponse
                        {
                            ProtocolVersion = 1,
                            RequestId = request.RequestId,
                            Success = true,
                            Designs = await operations.GetDesignsAsync(cancellationToken).ConfigureAwait(false),
                        };
                        // The design catalogue is measured against the larger catalogue cap, the
                        // same one ServiceControlFraming.ResponseLimit gives the reader for
                        // "designs".
                        return Serialization.ToJsonBytes(catalogueResponse).Length <= ServiceControlFraming.MaximumCatalogueResponseBytes
                            ? catalogueResponse : Failure(request.RequestId, "design_catalog_too_large", "The available-design list exceeds the local display limit. Contact the operator; no jobs were changed.");
                    case "configure":
                        if (request.ReplacementSiteKey != null)
                        {
                            // configure may pass its Configuration to ConfigureAsync, but it may
                            // not carry a replacement site key.
                            return Failure(request.RequestId, "invalid_request", "Apply folders cannot replace the site key.");
                        }
                        await operations.ConfigureAsync(request.Configuration, cancellationToken).ConfigureAwait(false);
                        goto case "status";
                    case "activate":
                        if (request.Configuration != null)
                        {
                            return Failure(request.RequestId, "invalid_request", "Activation cannot change folder configuration.");
                        }
                        await operations.ActivateAsync(request.ReplacementSiteKey, cancellationToken).ConfigureAwait(false);
                        goto case "status";
                    case "enable":
                        await operations.SetEnabledAsync(true, cancellationToken).ConfigureAwait(false);
                        goto case "status";
                    case "disable":
                        await operations.SetEnabledAsync(false, cancellationToken).ConfigureAwait(false);
                        goto case "status";
                    case "status":
                        // Completion is marked before the status read, so a throw from
                        // GetStatusAsync is recorded as a failure after the command itself
                        // succeeded.
                        commandCompleted?.Invoke();
                        return new ServiceControlResponse
                        {
                            ProtocolVersion = 1,
                            RequestId = request.RequestId,
                            Success = true,
                            Status = await operations.GetStatusAsync(cancellationToken).ConfigureAwait(false)
                        };
                    default:
                        return Failure(request.RequestId, "unknown_command", "The local control command is not supported.");
                }
            }
            catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
            {
                // A shutdown or timed-out client must consume cancellation, not convert it into a modeless failure response.
                recordCause(exception);
                // Cancellation of the caller's own token is rethrown, so DispatchAsync records it
                // as Cancelled and no response is sent.
                throw;
            }
            catch (OperationCanceledException exception)
            {
                // Within one service process, the newest operator decision owns
                // those resources. A cancelled older command is obsolete; the UI
                // treats this distinct code as an absent response, not a
                // modeless command failure.
                recordCause(exception);
                return Failure(request.RequestId, "command_superseded", "A newer service decision cancelled this command. Check the current settings before trying again.");
            }
            catch (NetworkAccessException exception)
            {
                recordCause(exception);
                // Domain exceptions supply their own code. Their message still passes through
                // SafeMessage in Failure, but without site-key redaction.
                return Failure(request.RequestId, exception.Code, exception.Message);
            }
            catch (ActivationException exception)
            {
                recordCause(exception);
                return Failure(request.RequestId, exception.Code, exception.Message);
            }
            catch (DesignCatalogException exception)
            {
                recordCause(exception);
                return Failure(request.RequestId, exception.Code, exception.Message);
            }
            catch (WorkFolderAccessException exception)
            {
                recordCause(exception);
                return Failure(request.RequestId, exception.Code, exception.Message);
            }
            catch (Exception exception)
                when (exception is ConfigurationException || exception is InvalidOperationException
                    || exception is System.IO.IOException || exception is UnauthorizedAccessException
                    || exception is System.ComponentModel.Win32Exception || exception is ArgumentException)
            {
                // Validation, lifecycle, and operating-system failures are modeless command failures.
                recordCause(exception);
                // Diagnosed commands get a fixed message and leave the detail to the diagnostic.
                // Other commands return the exception text with the request's replacement site key
                // replaced by "[redacted]".
                return Failure(request.RequestId, "command_failed",
                    TryGetDiagnosticOperation(request.Command, out _)
                        ? "The service could not complete this command. Review the diagnostic details and check the current settings."
                        : SafeMessage(exception.Message, request.ReplacementSiteKey));
            }
        }

        /// <summary>
        /// Every failure response uses protocol version 1 and a sanitized message, so no raw line
        /// breaks or overlong text reach the caller.
        /// </summary>
        private static ServiceControlResponse Failure(Guid requestId, string code, string message)
        {
            return new ServiceControlResponse
            {
                ProtocolVersion = 1,
                RequestId = requestId,
                Success = false,
                ErrorCode = code,
                ErrorMessage = SafeMessage(message)
            };
        }

        /// <summary>Keeps escaped local secrets out of bounded protocol errors.</summary>
        private static string SafeMessage(string message, string sensitiveValue = null)
        {
            // Null, empty or whitespace-only messages become a fixed generic text.
            if (string.IsNullOrWhiteSpace(message))
            {
                return "The local service command failed.";
            }

            // Control whitespace becomes spaces before trimming. For example, "Disk\r\nfull\t"
            // becomes "Disk  full " and then "Disk  full".
            var result = message.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            if (!string.IsNullOrEmpty(sensitiveValue))
            {
                // Redaction runs after whitespace normalization, so only an exact match of
                // sensitiveValue in the normalized text is replaced.
                result = result.Replace(sensitiveValue, "[redacted]");
            }
            // The text is cut at 512 characters. A 600-character message keeps its first 512.
            return result.Length <= 512 ? result : result.Substring(0, 512);
        }
    }
}
