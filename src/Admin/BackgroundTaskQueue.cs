/*
 * Passes work items from request code to a consumer through an in-memory channel. Items are read
 * in the order they were written. Each item receives a cancellation token and a service provider
 * from the code that dequeues it.
 */
using System.Threading.Channels;

namespace Obrevik.DataServer.Admin
{
    public class BackgroundTaskQueue : IBackgroundTaskQueue
    {
        /// <summary>
        /// An unbounded channel never has to wait for room, and the writer is never completed here,
        /// so TryWrite accepts every item.
        /// </summary>
        private readonly Channel<Func<CancellationToken, IServiceProvider, Task>> _queue =
            Channel.CreateUnbounded<Func<CancellationToken, IServiceProvider, Task>>();

        public void QueueBackgroundWorkItem(Func<CancellationToken, IServiceProvider, Task> workItem)
        {
            ArgumentNullException.ThrowIfNull(workItem);
            _queue.Writer.TryWrite(workItem);
        }

        public async Task<Func<CancellationToken, IServiceProvider, Task>> DequeueAsync(CancellationToken cancellationToken)
        {
            return await _queue.Reader.ReadAsync(cancellationToken);
        }
    }
}
