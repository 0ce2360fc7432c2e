/*
 * Allows one agent per user in each session by taking a named mutex built from the user's SID,
 * then blocks until the session access client finishes and releases the mutex.
 */
using System;
using System.Security.Principal;
using System.Threading;
using Caldaro.Core.Security;

namespace Caldaro.SessionAgent;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // The Local prefix limits the mutex to the current session.
        string mutexName = "Local\\Caldaro.SessionAccess." + identity.User!.Value;

        using Mutex instanceMutex = new(true, mutexName, out bool createdNew);
        if (!createdNew)
        {
            // Another instance already holds the mutex, so this launch exits without doing
            // anything.
            return;
        }

        try
        {
            SessionAccessClient.RunAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        finally
        {
            // Main owns the mutex here because it created it with initial ownership.
            instanceMutex.ReleaseMutex();
        }
    }
}
