/*
 * Runs callers' operations on a path after checking cancellation against both the caller's token
 * and NetworkOperationExecutor.CurrentCancellationToken. UNC paths go through the static Manager,
 * and any other path runs directly, unless NetworkAccessManager.IsImpersonating is set. The Action
 * overload wraps the action in a function that returns a value, so it passes through the same
 * checks.
 */
using System;
using System.Threading;

namespace Caldaro.Core.Security
{
    /// <summary>
    /// Runs operations, routing UNC paths through the configured network access manager.
    /// </summary>
    public static class NetworkWorkAccess
    {
        /// <summary>
        /// Shared by all callers; if this is null, every UNC path fails with
        /// "network_profile_required".
        /// </summary>
        public static NetworkAccessManager Manager { get; set; }

        public static void ThrowIfCancellationRequested(
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            NetworkOperationExecutor.CurrentCancellationToken
                .ThrowIfCancellationRequested();
        }

        public static T Run<T>(
            string path,
            Func<T> operation,
            CancellationToken cancellationToken = default)
        {
            ThrowIfCancellationRequested(cancellationToken);
            // "\\server\share\f" goes to the manager, while "C:\data\f" and null run locally.
            if (path is null || !path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                // A local path is refused while impersonating, so it never runs under the network
                // identity.
                if (NetworkAccessManager.IsImpersonating)
                {
                    throw new NetworkAccessException("network_profile_invalid", null);
                }
                return operation();
            }

            var manager = Manager
                ?? throw new NetworkAccessException("network_profile_required", null);
            return manager.Run(path, operation, cancellationToken);
        }

        public static void Run(
            string path,
            Action operation,
            CancellationToken cancellationToken = default)
        {
            Run(
                path,
                () =>
                {
                    operation();
                    // This value only satisfies the Func<T> overload and is discarded.
                    return true;
                },
                cancellationToken);
        }
    }
}
