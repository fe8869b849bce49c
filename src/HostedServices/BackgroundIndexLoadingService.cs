/*
 * Runs queued work items one at a time for as long as the host runs. Each dequeued delegate gets
 * the stopping token and the root service provider. A failure in one item is logged, and the loop
 * goes on to the next item.
 */
using Obrevik.DataServer.Admin;
using Obrevik.DataServer.UserStorage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obrevik.DataServer.HostedServices
{
    public class BackgroundIndexLoadingService : BackgroundService
    {
        private readonly ILogger<BackgroundIndexLoadingService> _logger;
        private readonly IServiceProvider _serviceProvider;
        public IBackgroundTaskQueue TaskQueue { get; }

        public BackgroundIndexLoadingService(IBackgroundTaskQueue taskQueue,
            ILogger<BackgroundIndexLoadingService> logger, IServiceProvider serviceProvider)
        {
            TaskQueue = taskQueue;
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        protected async override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var workItem = await TaskQueue.DequeueAsync(cancellationToken);

                try
                {
                    // Each item is awaited before the next one is dequeued, so items never run at
                    // the same time.
                    await workItem(cancellationToken, _serviceProvider);
                }
                catch (Exception ex)
                {
                    // nameof(workItem) is the literal text "workItem", so the log names the
                    // variable, not the item that failed.
                    _logger.LogError(ex, "Error occurred executing {WorkItem}.", nameof(workItem));
                }
            }
        }
    }
}
