/*
 * Caches the loaded data of each configured index in memory. GetOrAddAsync looks the index up in
 * the current datasource options and returns the kept IndexData while IsCurrent accepts it.
 * Otherwise it reads the source through ReadAsync and types it with IndexData.Create under one
 * lock, then stores the result. IsCurrent ties an entry to the very Mapping object it was typed
 * with and to a refresh time in minutes. Remove drops an entry so the next request reloads it.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Core.DataStorage.Sources;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Core.DataStorages
{
    /// <summary>
    /// Loads each index once and keeps it until it is removed, its refresh time has passed or
    /// its Mapping has been replaced.
    /// </summary>
    public class DataStorage : IDataStorage
    {
        private readonly ConcurrentDictionary<string, IndexData> _data = new ConcurrentDictionary<string, IndexData>();
        /// <summary>
        /// A single lock for all indexes, so loads run one at a time and a slow database read also
        /// delays loading any other index.
        /// </summary>
        private readonly SemaphoreSlim _loadLock = new SemaphoreSlim(1, 1);
        private readonly IOptionsMonitor<DatasourceOptions> _datasourceOptions;
        private readonly IOptionsMonitor<DataStorageOptions> _storageOptions;

        public DataStorage(IOptionsMonitor<DatasourceOptions> datasourceOptions, IOptionsMonitor<DataStorageOptions> storageOptions)
        {
            _datasourceOptions = datasourceOptions;
            _storageOptions = storageOptions;
        }

        public async Task<IndexData> GetOrAddAsync(string indexName)
        {
            if (!_datasourceOptions.CurrentValue.Indexes.TryGetValue(indexName, out IndexDefinition index))
            {
                throw new ObrevikApiException($"Index {indexName} does not exist");
            }
            if (_data.TryGetValue(indexName, out IndexData data) && IsCurrent(data, index))
            {
                return data;
            }
            await _loadLock.WaitAsync();
            try
            {
                // Checked again under the lock because another caller may have loaded this index
                // while this one waited; without it, every waiting caller would read the source
                // again.
                if (_data.TryGetValue(indexName, out data) && IsCurrent(data, index))
                {
                    return data;
                }
                // If reading fails, the exception leaves here, any older entry stays in the
                // dictionary, and finally still releases the lock.
                data = IndexData.Create(await ReadAsync(index), index.Mapping);
                _data[indexName] = data;
                return data;
            }
            finally
            {
                _loadLock.Release();
            }
        }

        public void Remove(string indexName)
        {
            _data.TryRemove(indexName, out _);
        }

        private bool IsCurrent(IndexData data, IndexDefinition index)
        {
            // Compared by reference: putting a new Mapping dictionary on the definition makes the
            // entry stale even when its contents are equal.
            if (!ReferenceEquals(data.Mapping, index.Mapping))
            {
                return false;
            }
            // The index's own value wins, even 0. With RefreshTime null and DataRefreshTime 5, an
            // entry is kept while it is younger than 5 minutes; 0 or less keeps it until it is
            // removed or its Mapping changes.
            int refreshTime = index.RefreshTime ?? _storageOptions.CurrentValue.DataRefreshTime;
            return refreshTime <= 0 || DateTime.Now - data.LoadedAt < TimeSpan.FromMinutes(refreshTime);
        }

        private async Task<SourceTable> ReadAsync(IndexDefinition index)
        {
            switch (index.Type)
            {
                // Type is matched case-sensitively, so any other value, such as "JSON", reaches
                // the default and throws.
                case "json":
                    return JsonSource.Read(index.Path);
                case "csv":
                    return CsvSource.Read(index.Path, index.Delimiter, index.DecimalSeparator, index.ThousandsSeparator, index.Mapping);
                case "database":
                    return await DatabaseSource.ReadAsync(index.DatabaseType, index.ConnectionString, index.Query, _storageOptions.CurrentValue.CommandTimeout);
                default:
                    throw new ObrevikServerApiException($"Datasource type {index.Type} is not supported");
            }
        }
    }
}
