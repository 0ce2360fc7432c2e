using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Runtime;

namespace Caldaro.Core.Security
{
    /// <summary>
    /// Runs network-share operations one at a time on one worker, so at most one impersonated
    /// operation is in flight. An operation that outlives its caller (cancelled or timed out) keeps
    /// the worker until it returns; meanwhile IsDraining is true and new work is refused as busy
    /// rather than queued behind a share that does not answer.
    /// </summary>
    internal sealed class NetworkOperationExecutor : IDisposable
    {
        internal static readonly TimeSpan OperationTimeout = TimeSpan.FromMinutes(2);
        private const int MaximumQueued = 16;
        [ThreadStatic] private static CancellationToken current;
        private readonly object gate = new object();
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly AsyncSignal queued = new AsyncSignal();
        private readonly CancellationTokenSource disposal = new CancellationTokenSource();
        private int abandoned;

        internal NetworkOperationExecutor()
        {
            Task.Run(WorkAsync);
        }

        /// <summary>The token of the operation running on this thread; none elsewhere.</summary>
        internal static CancellationToken CurrentCancellationToken { get { return current; } }

        /// <summary>True while an operation whose caller already gave up is still running.</summary>
        public bool IsDraining { get { return Volatile.Read(ref abandoned) > 0; } }

        public Task<T> ExecuteAsync<T>(Func<T> action, CancellationToken cancellationToken)
        {
            if (action == null) throw new ArgumentNullException("action");
            cancellationToken.ThrowIfCancellationRequested();
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposal.Token);
            lock (gate)
            {
                if (disposal.IsCancellationRequested) throw new NetworkAccessException("network_operation_cancelled");
                if (IsDraining || queue.Count >= MaximumQueued) throw new NetworkAccessException("network_executor_busy");
                queue.Enqueue(() => Run(action, completion, operation, cancellationToken));
            }
            queued.Set();
            return completion.Task;
        }

        private void Run<T>(Func<T> action, TaskCompletionSource<T> completion, CancellationTokenSource operation, CancellationToken callerToken)
        {
            using (operation)
            {
                if (operation.IsCancellationRequested) { Fail(completion, callerToken); return; }
                operation.CancelAfter(OperationTimeout);
                bool abandonedHere = false;
                // The caller hears of a cancellation or timeout at once; the worker stays with the
                // operation until it returns. Disposing the registration waits for its callback.
                using (operation.Token.Register(() => { if (Fail(completion, callerToken)) { abandonedHere = true; Interlocked.Increment(ref abandoned); } }))
                {
                    current = operation.Token;
                    try { completion.TrySetResult(action()); }
                    catch (Exception exception) { completion.TrySetException(exception); }
                    finally { current = default(CancellationToken); }
                }
                if (abandonedHere) Interlocked.Decrement(ref abandoned);
            }
        }

        private bool Fail<T>(TaskCompletionSource<T> completion, CancellationToken callerToken)
        {
            if (callerToken.IsCancellationRequested) return completion.TrySetCanceled(callerToken);
            return completion.TrySetException(new NetworkAccessException(disposal.IsCancellationRequested ? "network_operation_cancelled" : "network_operation_timeout"));
        }

        private async Task WorkAsync()
        {
            while (!disposal.IsCancellationRequested)
            {
                // The wait is taken before the queue is read, so a Set in between is not lost.
                Task signal = queued.WaitAsync();
                Action next = null;
                lock (gate) { if (queue.Count > 0) next = queue.Dequeue(); }
                if (next != null) { next(); continue; }
                await signal.ConfigureAwait(false);
            }
            lock (gate) { while (queue.Count > 0) queue.Dequeue()(); }
        }

        public void Dispose()
        {
            disposal.Cancel();
            queued.Set();
        }
    }
}
