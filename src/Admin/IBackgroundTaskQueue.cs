/*
 * Queue contract: producers add work items, and a consumer awaits the next one.
 */
namespace Obrevik.DataServer.Admin
{
    public interface IBackgroundTaskQueue
    {
        void QueueBackgroundWorkItem(Func<CancellationToken, IServiceProvider, Task> workItem);

        Task<Func<CancellationToken, IServiceProvider, Task>> DequeueAsync(CancellationToken cancellationToken);
    }
}
