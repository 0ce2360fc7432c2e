using System;
using System.Runtime.Serialization;

namespace Caldaro.Core.Network
{
    /// <summary>How one Platform API call ended; see PlatformApiClient for the status mapping.</summary>
    public enum PlatformApiOutcome
    {
        Success,
        TransientFailure,
        ProtocolFailure,
        PermanentFailure,
        AuthenticationFailure
    }

    /// <summary>Supplies the bearer credential for each Platform request.</summary>
    public interface IInstallationCredentialProvider
    {
        string GetInstallationCredential();
    }

    /// <summary>A server error: a code token and a message for people.</summary>
    [DataContract]
    public sealed class ApiError
    {
        [DataMember(Name = "code", Order = 1)] public string Code { get; set; }
        [DataMember(Name = "message", Order = 2)] public string Message { get; set; }
    }

    /// <summary>The error document {"error": {"code", "message"}}.</summary>
    [DataContract]
    internal sealed class ApiErrorEnvelope
    {
        [DataMember(Name = "error", Order = 1)] public ApiError Error { get; set; }
    }

    /// <summary>The prescription of one eye, "R" or "L", in dioptres and degrees.</summary>
    [DataContract]
    public sealed class EyeRxSummary
    {
        [DataMember(Name = "eye", Order = 1, IsRequired = true)] public string Eye { get; set; }
        [DataMember(Name = "sphere_d", Order = 2, IsRequired = true)] public double Sphere { get; set; }
        [DataMember(Name = "cylinder_d", Order = 3, IsRequired = true)] public double Cylinder { get; set; }
        [DataMember(Name = "axis_deg", Order = 4, IsRequired = true)] public double Axis { get; set; }
        [DataMember(Name = "addition_d", Order = 5, IsRequired = true)] public double Addition { get; set; }
    }

    /// <summary>Body of GET api/v1/designs.</summary>
    [DataContract]
    public sealed class PlatformDesignList
    {
        [DataMember(Name = "designs", Order = 1)] public PlatformDesign[] Designs { get; set; }
    }

    [DataContract]
    public sealed class PlatformDesign
    {
        [DataMember(Name = "name", Order = 1)] public string Name { get; set; }
        [DataMember(Name = "contract", Order = 2)] public string Contract { get; set; }
        [DataMember(Name = "version", Order = 3)] public int Version { get; set; }
        [DataMember(Name = "algorithm_version", Order = 4)] public string AlgorithmVersion { get; set; }
        [DataMember(Name = "input_format", Order = 5)] public string InputFormat { get; set; }
        [DataMember(Name = "output_formats", Order = 6)] public string[] OutputFormats { get; set; }
        [DataMember(Name = "description", Order = 7)] public string Description { get; set; }
        [DataMember(Name = "capabilities", Order = 8)] public string[] Capabilities { get; set; }
    }

    /// <summary>Body of POST api/v1/jobs.</summary>
    [DataContract]
    internal sealed class PlatformJobSubmission
    {
        [DataMember(Name = "job_id", Order = 1)] public Guid JobId { get; set; }
        [DataMember(Name = "installation_id", Order = 2)] public Guid InstallationId { get; set; }
        [DataMember(Name = "client_version", Order = 3)] public string ClientVersion { get; set; }
        [DataMember(Name = "calculation", Order = 4)] public PlatformCalculationSubmission Calculation { get; set; }
    }

    [DataContract]
    internal sealed class PlatformCalculationSubmission
    {
        [DataMember(Name = "contract", Order = 1)] public string Contract { get; set; }
        [DataMember(Name = "version", Order = 2)] public int Version { get; set; }
        [DataMember(Name = "input", Order = 3)] public PlatformLdsInput Input { get; set; }
    }

    /// <summary>
    /// The frozen request of a job: the LDS text and the output stem (output folder and JOB name).
    /// Its serialized form is the record's canonical request, so the members and their order must
    /// stay as they are.
    /// </summary>
    [DataContract]
    internal sealed class PlatformLdsInput
    {
        [DataMember(Name = "lds", Order = 1)] public string Lds { get; set; }
        [DataMember(Name = "output_stem", Order = 2)] public string OutputStem { get; set; }
    }
}
