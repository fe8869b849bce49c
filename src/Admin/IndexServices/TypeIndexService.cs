/*
 * Runs the shared create and update flow for index definitions; each subclass supplies a source
 * check and the mapping from its model to an IndexDefinition. Put checks the source first and
 * returns the error without changing anything. Otherwise it builds the definition, carries state
 * over from the previous name, stores the definition under the model's name and evicts cached
 * data. The JSON and CSV variants only check that the file exists.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataStorages;
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Admin.IndexServices
{
    /// <summary>
    /// Creates and updates the runtime indexes of one datasource type, after checking the source.
    /// </summary>
    public abstract class TypeIndexService
    {
        private readonly IOptionsMonitor<DatasourceOptions> _options;
        private readonly IDataStorage _dataStorage;

        protected TypeIndexService(IOptionsMonitor<DatasourceOptions> options, IDataStorage dataStorage)
        {
            _options = options;
            _dataStorage = dataStorage;
        }

        /// <summary>
        /// Returns null when the source is usable, else an error model with status 400.
        /// </summary>
        protected abstract ErrorModel CheckSource(IndexOptionModel model);

        protected abstract IndexDefinition ToDefinition(IndexOptionModel model);

        public ErrorModel Create(IndexOptionModel model)
        {
            return Put(model, null);
        }

        /// <summary>
        /// Moves the index to the model's name, keeping its Status and Mapping.
        /// </summary>
        public ErrorModel Update(string indexName, IndexOptionModel model)
        {
            return Put(model, indexName);
        }

        private ErrorModel Put(IndexOptionModel model, string previousName)
        {
            ErrorModel error = CheckSource(model);
            if (error != null)
            {
                return error;
            }
            var index = ToDefinition(model);
            // A RefreshTime of zero or less is stored as null: 0 or -5 gives null, while 60 stays
            // 60.
            index.RefreshTime = model.RefreshTime > 0 ? model.RefreshTime : null;
            var indexes = _options.CurrentValue.Indexes;
            // If previousName is not in the list, Update behaves like Create, and the definition
            // keeps whatever Status and Mapping ToDefinition gave it.
            if (previousName != null && indexes.Remove(previousName, out IndexDefinition previous))
            {
                index.Status = previous.Status;
                index.Mapping = previous.Mapping;
                _dataStorage.Remove(previousName);
            }
            // The indexer overwrites an existing entry, so creating under a name already in use
            // replaces that index, and so does renaming onto another index's name.
            indexes[model.IndexName] = index;
            // Evicting cached data under the new name makes the next read use the new definition,
            // even when the name is unchanged.
            _dataStorage.Remove(model.IndexName);
            return null;
        }

        protected static ErrorModel Error(string field, string message)
        {
            return new ErrorModel
            {
                StatusCode = StatusCodes.Status400BadRequest,
                Errors = new Dictionary<string, string> { { field, message } }
            };
        }

        protected static ErrorModel CheckPath(string path)
        {
            // File.Exists gives false for a null path or a directory, and both produce this error;
            // a file that exists but cannot be parsed passes this check.
            return File.Exists(path) ? null : Error("path", $"Path {path} does not exist");
        }
    }

    public class JsonIndexService : TypeIndexService
    {
        public JsonIndexService(IOptionsMonitor<DatasourceOptions> options, IDataStorage dataStorage) : base(options, dataStorage)
        {
        }

        protected override ErrorModel CheckSource(IndexOptionModel model) => CheckPath(((JsonIndexOptionModel)model).Path);

        protected override IndexDefinition ToDefinition(IndexOptionModel model)
        {
            return new IndexDefinition { Type = "json", Path = ((JsonIndexOptionModel)model).Path };
        }
    }

    public class CsvIndexService : TypeIndexService
    {
        public CsvIndexService(IOptionsMonitor<DatasourceOptions> options, IDataStorage dataStorage) : base(options, dataStorage)
        {
        }

        protected override ErrorModel CheckSource(IndexOptionModel model) => CheckPath(((CsvIndexOptionModel)model).Path);

        protected override IndexDefinition ToDefinition(IndexOptionModel model)
        {
            var csv = (CsvIndexOptionModel)model;
            return new IndexDefinition
            {
                Type = "csv",
                Path = csv.Path,
                Delimiter = csv.Delimiter,
                DecimalSeparator = csv.DecimalSeparator,
                ThousandsSeparator = csv.ThousandsSeparator
            };
        }
    }
}
