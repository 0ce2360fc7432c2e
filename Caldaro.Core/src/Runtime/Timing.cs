/*
 * Abstracts the current UTC time and cancellable waiting so the log and coordinator can be given
 * controllable implementations. SystemClock and SystemDelay pass straight through to
 * DateTime.UtcNow and Task.Delay, whose task is cancelled along with the token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Caldaro.Core.Runtime
{
    public interface IClock
    {
        /// <summary>The current time, always of kind Utc.</summary>
        DateTime UtcNow { get; }
    }

    public interface IDelay
    {
        Task DelayAsync(TimeSpan duration, CancellationToken cancellationToken);
    }

    public sealed class SystemClock : IClock
    {
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
    }

    public sealed class SystemDelay : IDelay
    {
        public Task DelayAsync(TimeSpan duration, CancellationToken cancellationToken)
        {
            return Task.Delay(duration, cancellationToken);
        }
    }
}
