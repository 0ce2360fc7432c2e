/*
 * Provides a reusable signal for async waiters that is not latched. WaitAsync returns the current
 * generation's task, and Set swaps in a fresh source before completing the old one. Earlier
 * waiters are released, later callers wait for the next Set, and continuations never run inline on
 * the setting thread.
 */
using System.Threading.Tasks;

namespace Caldaro.Core.Runtime
{
    internal sealed class AsyncSignal
    {
        private readonly object gate = new object();
        private TaskCompletionSource<bool> source = CreateSource();

        public Task WaitAsync() { lock (gate) return source.Task; }
        public void Set() { TaskCompletionSource<bool> previous; lock (gate) { previous = source; source = CreateSource(); } previous.TrySetResult(true); }

        private static TaskCompletionSource<bool> CreateSource()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
