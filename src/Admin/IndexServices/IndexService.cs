/*
 * Administers the live index list held in DatasourceOptions.CurrentValue and keeps the data
 * storage in step with it: a delete, disable or reload also drops that index's cached data. Every
 * operation by name first looks the name up and throws ObrevikApiException if it is unknown.
 * Creating and updating are left to the per-type services, which are picked by type key.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataStorages;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Admin.IndexServices
{
    /// <summary>
    /// Works on the runtime indexes (DatasourceOptions) and their loaded data.
    /// </summary>
    public class IndexService
    {
        private readonly IOptionsMonitor<DatasourceOptions> _options;
        private readonly IDataStorage _dataStorage;
        /// <summary>
        /// Keyed by the type strings json, csv and database; GetIndexService throws
        /// KeyNotFoundException for any other key.
        /// </summary>
        private readonly Dictionary<string, TypeIndexService> _indexServices;

        public IndexService(IOptionsMonitor<DatasourceOptions> options, IDataStorage dataStorage)
        {
            _options = options;
            _dataStorage = dataStorage;
            _indexServices = new Dictionary<string, TypeIndexService>
            {
                { "json", new JsonIndexService(options, dataStorage) },
                { "csv", new CsvIndexService(options, dataStorage) },
                { "database", new DatabaseIndexService(options, dataStorage) }
            };
        }

        public Dictionary<string, IndexDefinition> GetAllIndexes() => _options.CurrentValue.Indexes;

        public IndexDefinition GetIndexByName(string indexName)
        {
            return _options.CurrentValue.Indexes.GetValueOrDefault(indexName);
        }

        public TypeIndexService GetIndexService(string type) => _indexServices[type];

        public void Delete(string indexName)
        {
            GetExisting(indexName);
            // The change is made in memory, on the monitor's current object; nothing here writes
            // it back to configuration.
            _options.CurrentValue.Indexes.Remove(indexName);
            _dataStorage.Remove(indexName);
        }

        public void Enable(string indexName)
        {
            // Enabling only changes the status; no data is loaded here.
            GetExisting(indexName).Status = Status.enabled;
        }

        public void Disable(string indexName)
        {
            GetExisting(indexName).Status = Status.disabled;
            // Disabling drops the cached data, because ApiService refuses requests for a disabled
            // index anyway.
            _dataStorage.Remove(indexName);
        }

        public void Reload(string indexName)
        {
            GetExisting(indexName);
            _dataStorage.Remove(indexName);
            // Blocks the calling thread until loading finishes, so a load error reaches the caller
            // of Reload.
            _dataStorage.GetOrAddAsync(indexName).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The field types found in the data, before the index's Mapping.
        /// </summary>
        public Dictionary<string, MappingObject> GetDefaultMapping(string indexName)
        {
            GetExisting(indexName);
            IndexData data = _dataStorage.GetOrAddAsync(indexName).GetAwaiter().GetResult();
            // Each detected field type becomes a MappingObject that has only Type set.
            return data.DetectedTypes.ToDictionary(field => field.Key, field => new MappingObject { Type = field.Value });
        }

        private IndexDefinition GetExisting(string indexName)
        {
            return GetIndexByName(indexName) ?? throw new ObrevikApiException($"Index {indexName} does not exist");
        }
    }
}
