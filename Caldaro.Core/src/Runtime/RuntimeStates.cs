namespace Caldaro.Core.Runtime
{
    /// <summary>
    /// Severity of an activity entry. The names are written to the activity log and checked on the
    /// wire, so they must not change.
    /// </summary>
    public enum ActivitySeverity
    {
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// State of the processing coordinator; its name becomes the service state that the window
    /// compares. Stopped is the default.
    /// </summary>
    public enum CoordinatorState
    {
        Stopped,
        Starting,
        Watching,
        WaitingForFolder,
        WaitingForWindowsSignIn,
        Stopping,
        Error
    }

    /// <summary>Startup phases in the order the runtime passes them; named in startup diagnostics.</summary>
    internal enum ServiceStartupPhase
    {
        Installation,
        PrivateDirectory,
        WriterLease,
        RetainedState,
        NetworkAccess,
        Identity,
        Jobs,
        Configuration,
        Processing
    }
}
