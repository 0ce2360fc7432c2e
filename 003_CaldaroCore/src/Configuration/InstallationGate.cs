using System;

namespace Caldaro.Core.Configuration
{
    /// <summary>
    /// The setup gate refused to let processing start; Code is one of setup_pending,
    /// installer_busy, setup_repair_required or setup_package_mismatch, and Message is shown as the
    /// startup status.
    /// </summary>
    internal sealed class InstallationGateException : Exception
    {
        internal InstallationGateException(string code, string message) : base(message) { Code = code; }
        internal string Code { get; private set; }
    }
}
