/*
 * Decides whether a running service matches this UI build. It returns null when it does, otherwise
 * a failure code naming readiness or a version mismatch.
 */
using System;

namespace Caldaro.Core.Control
{
    public static class ServiceVersionCheck
    {
        /// <summary>Return null when a service can safely satisfy this UI build.</summary>
        public static string FailureCode(ServiceStatusProjection status, Version expectedExecutable, Version expectedCore)
        {
            if (status == null || !status.LocalControlReady)
            {
                return "service_control_not_ready";
            }

            // Both reported versions must parse, equal their expected values, and the two expected
            // versions must equal each other.
            return expectedExecutable == null || expectedCore == null
               || !Version.TryParse(status.ServiceExecutableVersion, out var executable)
               || !Version.TryParse(status.LoadedCoreVersion, out var core)
               || executable != expectedExecutable || core != expectedCore || expectedExecutable != expectedCore
                ? "service_version_mismatch"
                : null;
        }
    }
}
