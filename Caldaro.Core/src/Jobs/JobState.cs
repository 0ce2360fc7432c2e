using System;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Runtime;

namespace Caldaro.Core.Jobs
{
    /// <summary>
    /// Durable state of a job; each state has its own directory in the store.
    /// </summary>
    public enum JobState
    {
        Pending,
        ResultReceived,
        Publishing,
        Completed,
        Failed,
        NeedsReview,
        TerminalReceived,
        TerminalPublishing
    }

    /// <summary>The processing loop that the coordinator runs beside the input monitor.</summary>
    public interface IJobProcessor
    {
        event EventHandler<ActivityEventArgs> Activity;
        Task RunAsync(CancellationToken cancellationToken);
    }
}
