/*
 * Loads every enabled index into data storage in the background, with one queued work item per
 * index. When a load fails, the error message is stored on that index's live options and the load
 * is queued again after a delay of 15, 30 and then 60 seconds. Retries stop once the count reaches
 * RetryAttempts from DataStorageOptions. The retry counts and failure times live in dictionaries
 * on this instance, so they persist across the separate scopes each work item creates.
 */
using System.Collections.Concurrent;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataStorages;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Logger;
using Obrevik.DataServer.Admin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Obrevik.DataServer
{
    public class ObrevikPrepopulatingCacheService : IPrepopulatingService
    {
        protected IOptionsMonitor<DatasourceOptions> _options;
        private readonly IObrevikLogger<ObrevikPrepopulatingCacheService> _logger;
        private readonly IBackgroundTaskQueue _taskQueue;

        /// <summary>
        /// Failed-load count per index. TryLoadIndex reads it by key, so an index must first be
        /// seeded here by Prepopulate, or the lookup after a failure throws. Nothing here resets
        /// the count after a successful load.
        /// </summary>
        private ConcurrentDictionary<string, int> _retryAttemptsByIndexes = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Time of the latest failure per index, used by the queued retry to wait only for the rest
        /// of its delay.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _timeWhenFailedByIndex = new ConcurrentDictionary<string, DateTime>();

        public ObrevikPrepopulatingCacheService(
            IOptionsMonitor<DatasourceOptions> options,
            IBackgroundTaskQueue backgroundTaskQueue,
            IObrevikLogger<ObrevikPrepopulatingCacheService> logger = null)
        {
            _options = options;
            _taskQueue = backgroundTaskQueue;
            _logger = logger;
        }

        public async Task Prepopulate()
        {
            _logger?.LogInformation($"Prepopulation service start working");
            try
            {
                foreach (var index in _options.CurrentValue.Indexes)
                {
                    // Seeds every index, including disabled ones. TryAdd keeps an existing count
                    // if Prepopulate runs again.
                    _retryAttemptsByIndexes.TryAdd(index.Key, 0);
                    if (index.Value.Status == Status.enabled)
                    {
                        await Task.Run(() =>
                        {
                            _taskQueue.QueueBackgroundWorkItem(async (token, service) =>
                             {
                                 // Each work item gets its own scope, so the services TryLoadIndex
                                 // resolves are fresh for that attempt.
                                 using var scope = service.CreateScope();
                                 await TryLoadIndex(scope, index.Key);
                             });
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // This catches errors from reading the options or queuing work. Load failures
                // happen later, inside the work items, and TryLoadIndex handles them.
                _logger?.LogError($"{e.Message}");
                _logger?.LogWarning(e.StackTrace);
            }
        }

        public async Task TryLoadIndex(IServiceScope scope, string indexName)
        {
            // All services come from the scope passed in, not from the constructor, because this
            // method runs later inside a background work item.
            IDataStorage storage = scope.ServiceProvider.GetRequiredService<IDataStorage>();
            IOptionsMonitor<DatasourceOptions> options = scope.ServiceProvider.GetRequiredService<IOptionsMonitor<DatasourceOptions>>();
            IObrevikLogger<IPrepopulatingService> logger = scope.ServiceProvider.GetRequiredService<IObrevikLogger<IPrepopulatingService>>();

            bool needRetry = false;
            try
            {
                DateTime beforeLoad = DateTime.Now;
                await storage.GetOrAddAsync(indexName);
                var span = DateTime.Now - beforeLoad;
                logger.LogInformation($"Index {indexName} was loaded in {span.TotalSeconds} seconds");
            }
            catch (ObrevikServerApiException e)
            {
                needRetry = true;
                logger.LogError($"Index {indexName} cannot be loaded. Details: {e.Message} {e.InnerException?.Message} {Environment.NewLine} {e.StackTrace}");
                // The message is written onto the live options value, so anything reading the same
                // monitor sees the index's error.
                options.CurrentValue.Indexes[indexName].ErrorMessage = e.Message;
                // Only JSON indexes whose error message mentions "format" also get a documentation
                // link.
                if (options.CurrentValue.Indexes[indexName].Type == "json" && e.Message.Contains("format"))
                {
                    options.CurrentValue.Indexes[indexName].ErrorMessageLink = "https://www.docs.example/doc/pivot-table-connect-to-json/";
                }
            }
            catch (Exception e)
            {
                needRetry = true;
                logger.LogError($"Index {indexName} cannot be loaded. Details: {e.Message} {Environment.NewLine} {e.StackTrace}");
                options.CurrentValue.Indexes[indexName].ErrorMessage = e.Message;
            }
            finally
            {
                if (needRetry)
                {
                    var optionsStorage = scope.ServiceProvider.GetRequiredService<IOptionsMonitor<DataStorageOptions>>();
                    // Example: with RetryAttempts 3, failures at counts 0, 1 and 2 queue retries
                    // after 15, 30 and 60 seconds. After the third retry fails the count is 3, so
                    // there are no more retries: four load attempts in all.
                    if (_retryAttemptsByIndexes[indexName] < optionsStorage.CurrentValue.RetryAttempts)
                    {
                        int secondsToWait = 0;
                        switch (_retryAttemptsByIndexes[indexName])
                        {
                            case 0:
                                secondsToWait = 15;
                                break;
                            case 1:
                                secondsToWait = 30;
                                break;
                            case 2:
                                secondsToWait = 60;
                                break;

                            default:
                                secondsToWait = 60;
                                break;
                        }
                        // The count is increased before queuing, so the next failure of this index
                        // picks the next delay.
                        _retryAttemptsByIndexes[indexName]++;
                        // The failure time is recorded here, before queuing, so the time the item
                        // waits in the queue counts toward the delay.
                        _timeWhenFailedByIndex.AddOrUpdate(indexName, DateTime.Now, (index, oldTime) => DateTime.Now);
                        await Task.Run(() =>
                        {
                            _taskQueue.QueueBackgroundWorkItem(async (token, service) =>
                            {
                                using var retryScope = service.CreateScope();
                                // Example: with a 30 s delay and the item starting 10 s after the
                                // failure, it waits 20000 ms. If 30 s or more have already passed,
                                // it loads at once.
                                var span = DateTime.Now - _timeWhenFailedByIndex[indexName];
                                int msPassed = (int)span.TotalMilliseconds;
                                if (msPassed <= secondsToWait * 1000)
                                {
                                    await Task.Delay(secondsToWait * 1000 - msPassed);
                                }
                                await TryLoadIndex(retryScope, indexName);
                            });
                        });
                    }
                }
            }
        }
    }
}
