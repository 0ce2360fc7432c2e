using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Configuration;
using Caldaro.Core.Network;
using Caldaro.Core.Security;

namespace Caldaro.Core.Control
{
    /// <summary>
    /// One request on the local control pipe, the counterpart of ServiceControlResponse. Callers
    /// set only the command and its fields: a new request already carries protocol version 1 and a
    /// fresh request id, which the server and dispatcher require. A request read from the wire keeps
    /// the values it was sent with.
    /// </summary>
    [DataContract]
    public sealed class ServiceControlRequest
    {
        [DataMember(Name = "protocol_version", Order = 1)] public int ProtocolVersion { get; set; } = 1;
        [DataMember(Name = "request_id", Order = 2)] public Guid RequestId { get; set; } = Guid.NewGuid();
        [DataMember(Name = "command", Order = 3)] public string Command { get; set; }
        [DataMember(Name = "configuration", Order = 4, EmitDefaultValue = false)] public AppConfiguration Configuration { get; set; }
        [DataMember(Name = "replacement_site_key", Order = 5, EmitDefaultValue = false)] public string ReplacementSiteKey { get; set; }
        [DataMember(Name = "job_id", Order = 6, EmitDefaultValue = false)] public Guid? JobId { get; set; }
        [DataMember(Name = "history_query", Order = 7, EmitDefaultValue = false)] public ServiceHistoryQuery HistoryQuery { get; set; }
        [DataMember(Name = "network_access", Order = 8, EmitDefaultValue = false)] public NetworkAccessProfileRequest NetworkAccess { get; set; }
    }

    /// <summary>The commands every service offers to the dispatcher.</summary>
    public interface IServiceControlOperations
    {
        Task<ServiceStatusProjection> GetStatusAsync(CancellationToken cancellationToken);
        Task<ServiceHistoryProjection> GetHistoryAsync(ServiceHistoryQuery query, CancellationToken cancellationToken);
        Task<ServiceJobDetails> GetJobDetailsAsync(Guid jobId, CancellationToken cancellationToken);
        Task<PlatformDesignList> GetDesignsAsync(CancellationToken cancellationToken);
        Task ConfigureAsync(AppConfiguration configuration, CancellationToken cancellationToken);
        Task ActivateAsync(string activationKey, CancellationToken cancellationToken);
        Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken);
    }

    /// <summary>Saved network logins and folder checks without a settings change.</summary>
    public interface INetworkServiceControlOperations
    {
        Task SaveNetworkAccessAsync(NetworkAccessProfileRequest request, CancellationToken cancellationToken);
        Task TestNetworkAccessAsync(AppConfiguration configuration, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Marks operations that have a setup gate: until processing is ready only status and
    /// finish_setup are dispatched.
    /// </summary>
    public interface IInstallationControlOperations
    {
        Task FinishSetupAsync(CancellationToken cancellationToken);
    }

    public interface IJobRetryControlOperations
    {
        Task RetryJobAsync(Guid jobId, Guid requestId, CancellationToken cancellationToken);
    }

    /// <summary>Records how each diagnosed command ended.</summary>
    public interface IServiceCommandDiagnostics
    {
        void RecordCommandOutcome(Guid requestId, ServiceDiagnosticOperation operation, ServiceDiagnosticOutcome outcome, Exception cause);
    }

    /// <summary>Receives the diagnostic built for a settings, network or enabled-state command.</summary>
    public interface IServiceFolderDiagnostics
    {
        void RecordFolderDiagnostic(ServiceCommandDiagnostic diagnostic);
    }

    /// <summary>The commands that get a diagnostic; the names reach the activity log.</summary>
    public enum ServiceDiagnosticOperation
    {
        Configure,
        SaveNetworkAccess,
        TestNetworkAccess,
        Enable,
        Disable
    }

    public enum ServiceDiagnosticOutcome
    {
        Success,
        Failure,
        Cancelled
    }
}
