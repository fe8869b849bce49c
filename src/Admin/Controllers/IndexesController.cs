/*
 * Serves the admin HTTP endpoints for indexes under admin/indexes: listing, creating, updating,
 * deleting, enabling, disabling, reloading, remapping, and testing a database connection. Create,
 * update, delete, enable and disable first ask the index service, or the type-specific service
 * from GetIndexService, to change the live index. Only if that call succeeds do they edit the
 * matching entry in DataSources of the current OptionsConfig and then write the whole config
 * through the config serialization service. Data sources are matched by their Type string ("json",
 * "csv", "database") and cast to the concrete options class. Failures become ErrorModel objects
 * that ReturnError logs and sends back as JSON with the model's status code.
 */
using Obrevik.DataServer.Admin.IndexServices;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Attributes;
using Obrevik.DataServer.Options;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Obrevik.DataServer.Admin.Controllers
{
    /// <summary>
    /// Indexes' controller
    /// </summary>
    [ApiController]
    [JsonSettingsName("admin")]
    [Route("admin/[controller]")]
    [ServiceFilter(typeof(ClientIpCheckActionFilter))]
    public class IndexesController : ControllerBase
    {
        /// <summary>
        /// Writes the whole OptionsConfig back out after an action has edited it in place; every
        /// config-changing action awaits it as its last step.
        /// </summary>
        private readonly IConfigSerializationService _configSerializationService;
        private readonly ILogger<IndexesController> _logger;
        /// <summary>
        /// Used only by GetMapping, so mapping types are written as enum names rather than numbers.
        /// </summary>
        private readonly JsonSerializerOptions _serializerOptions;
        private readonly IndexService _indexService;
        /// <summary>
        /// The actions edit the object returned by CurrentValue directly (adding, removing and
        /// replacing dictionary entries and data sources), then pass that same object to
        /// SerializeConfig.
        /// </summary>
        private readonly IOptionsMonitor<OptionsConfig> _options;

        public IndexesController(IOptionsMonitor<OptionsConfig> options,
            IConfigSerializationService configSerializationService,
            ILogger<IndexesController> logger,
            IndexService indexService)
        {
            _indexService = indexService;
            _options = options;
            _configSerializationService = configSerializationService;

            _logger = logger;
            _serializerOptions = new JsonSerializerOptions();
            // Writes enums as camelCase names; the second argument allows integer values when
            // reading.
            _serializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
        }


        /// <summary>
        /// Returns all indexes
        /// </summary>
        /// <returns>result of the response</returns>
        [Route("")]
        [HttpGet]
        public IActionResult GetAllIndexes()
        {
            // Returns the service's list unchanged; unlike GetIndex, no default RefreshTime is
            // filled in here.
            var indexes = _indexService.GetAllIndexes();
            return new JsonResult(indexes);
        }

        /// <summary>
        /// Returns index with the given name
        /// </summary>
        /// <param name="indexName">name of the index</param>
        /// <returns>result of the response</returns>
        [Route("{indexName}")]
        [HttpGet]
        public IActionResult GetIndex([FromRoute] string indexName)
        {
            // The lookup returns null for an unknown name, which selects the error branch below.
            var index = _indexService.GetIndexByName(indexName);
            if (index != null)
            {
                // Fills RefreshTime only when the index has none, falling back to the global
                // DataRefreshTime; if DataStorageOptions is null, RefreshTime stays null. For
                // example, an index with no RefreshTime and a global value of 60 is returned with
                // 60.
                index.RefreshTime ??= _options.CurrentValue.DataStorageOptions?.DataRefreshTime;
                return new JsonResult(index);
            }
            else
            {
                // An unknown name is reported with status 500 and a single "index" error entry,
                // not 404.
                ErrorModel error = new ErrorModel { StatusCode = 500, Errors = new Dictionary<string, string> { { "index", $"No index with name {indexName}" } } };
                return ReturnError(error);
            }
        }

        #region Create

        /// <summary>
        /// Creates json index
        /// </summary>
        /// <param name="indexOptions">the options of the created index</param>
        /// <returns>result of the response</returns>
        [Route("create/json")]
        [HttpPost]
        public async Task<IActionResult> CreateIndex([FromBody] JsonIndexOptionModel indexOptions)
        {
            // The service is chosen by the string key "json". Any Create result that is not an
            // ErrorModel counts as success.
            var indexService = _indexService.GetIndexService("json");
            var result = indexService.Create(indexOptions);
            // On failure the config is not touched, so the live state and the saved config stay in
            // step.
            if (result is ErrorModel error)
            {
                return ReturnError(error);
            }
            // Tracks whether any json data source exists. The break below means only the first
            // json source in DataSources receives the new index.
            bool exists = false;
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {
                if (datasourceTypeOptions.Type == "json")
                {
                    exists = true;
                    JsonDatasourceTypeOptions datasource = (JsonDatasourceTypeOptions)datasourceTypeOptions;
                    // Create behaves as an upsert in the config: an existing entry with the same
                    // name is replaced after a warning. The replacement is built only from Path
                    // and RefreshTime, so nothing else on the old entry object carries over.
                    if (!datasource.Indexes.ContainsKey(indexOptions.IndexName))
                    {
                        datasource.Indexes.Add(indexOptions.IndexName,
                            new JsonIndexOptions(
                                indexOptions.Path,
                                indexOptions.RefreshTime));
                    }
                    else
                    {
                        _logger.LogWarning("Index " + indexOptions.IndexName + " already existed in config");
                        // The old key is removed before Add because Dictionary.Add throws when the
                        // key is already present.
                        datasource.Indexes.Remove(indexOptions.IndexName);
                        datasource.Indexes.Add(indexOptions.IndexName,
                            new JsonIndexOptions(
                                indexOptions.Path,
                                indexOptions.RefreshTime));
                    }
                    break;
                }
            }
            // With no json source in the config at all, a new one is made holding just this index
            // and appended to DataSources.
            if (!exists)
            {
                var datasource = new JsonDatasourceTypeOptions();
                // The new source's Indexes dictionary is set here before Add is called on it.
                datasource.Indexes = new Dictionary<string, JsonIndexOptions>();
                datasource.Indexes.Add(indexOptions.IndexName,
                        new JsonIndexOptions(
                            indexOptions.Path,
                            indexOptions.RefreshTime));
                _options.CurrentValue.DataSources.Add(datasource);
            }
            // Persisted only after the in-memory config is consistent with the service's
            // successful Create.
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            return new OkResult();
        }

        /// <summary>
        /// Creates csv index
        /// </summary>
        /// <param name="indexOptions">the options of the created index</param>
        /// <returns>result of the response</returns>
        [Route("create/csv")]
        [HttpPost]
        public async Task<IActionResult> CreateIndex([FromBody] CsvIndexOptionModel indexOptions)
        {
            // Same flow as the json create, keyed by "csv"; the CSV entry also carries delimiter,
            // decimal separator and thousands separator.
            var indexService = _indexService.GetIndexService("csv");
            var result = indexService.Create(indexOptions);
            if (result is ErrorModel error)
            {
                return ReturnError(error);
            }
            // Only the first csv source is used because of the break below; the others are never
            // touched.
            bool exists = false;
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {
                if (datasourceTypeOptions.Type == "csv")
                {
                    exists = true;
                    CsvDatasourceTypeOptions datasource = (CsvDatasourceTypeOptions)datasourceTypeOptions;
                    // As with json, an existing entry with this name is replaced with a new
                    // CsvIndexOptions built from the request, after a warning.
                    if (!datasource.Indexes.ContainsKey(indexOptions.IndexName))
                    {
                        datasource.Indexes.Add(indexOptions.IndexName,
                            new CsvIndexOptions(
                                indexOptions.Path,
                                indexOptions.Delimiter,
                                indexOptions.DecimalSeparator,
                                indexOptions.ThousandsSeparator,
                                indexOptions.RefreshTime));
                    }
                    else
                    {
                        _logger.LogWarning("Index " + indexOptions.IndexName + " already existed in config");
                        datasource.Indexes.Remove(indexOptions.IndexName);
                        datasource.Indexes.Add(indexOptions.IndexName,
                            new CsvIndexOptions(
                                indexOptions.Path,
                                indexOptions.Delimiter,
                                indexOptions.DecimalSeparator,
                                indexOptions.ThousandsSeparator,
                                indexOptions.RefreshTime));
                    }
                    break;
                }
            }
            // No csv source yet, so one is created with this index as its only entry.
            if (!exists)
            {
                var datasource = new CsvDatasourceTypeOptions();
                datasource.Indexes = new Dictionary<string, CsvIndexOptions>();
                datasource.Indexes.Add(indexOptions.IndexName,
                        new CsvIndexOptions(
                            indexOptions.Path,
                            indexOptions.Delimiter,
                            indexOptions.DecimalSeparator,
                            indexOptions.ThousandsSeparator,
                            indexOptions.RefreshTime));
                _options.CurrentValue.DataSources.Add(datasource);
            }
            // The config is written only when Create returned no ErrorModel.
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            return new OkResult();
        }

        /// <summary>
        /// Creates database index
        /// </summary>
        /// <param name="indexOptions">the options of the created index</param>
        /// <returns>result of the response</returns>
        [Route("create/database")]
        [HttpPost]
        public async Task<IActionResult> CreateIndex([FromBody] DatabaseOptionModel indexOptions)
        {
            // Database indexes are grouped by connection: a source matches only when both
            // ConnectionString and DatabaseType equal the request's.
            var indexService = _indexService.GetIndexService("database");
            var result = indexService.Create(indexOptions);
            if (result is ErrorModel error)
            {
                return ReturnError(error);
            }
            // Here exists means a source with the same connection string and database type was
            // found, not just any database source.
            bool exists = false;
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {
                if (datasourceTypeOptions.Type == "database")
                {
                    DatabaseDatasourceTypeOptions datasource = (DatabaseDatasourceTypeOptions)datasourceTypeOptions;
                    // For example, two indexes on the same connection string and type end up in
                    // one source, while the same connection string with a different DatabaseType
                    // goes to a separate source.
                    if (datasource.ConnectionString == indexOptions.ConnectionString
                        && datasource.DatabaseType == indexOptions.DatabaseType)
                    {
                        exists = true;
                        // An existing entry with the same name in the matching source is replaced
                        // by a new DatabaseIndexOptions holding the request's Query and
                        // RefreshTime.
                        if (!datasource.Indexes.ContainsKey(indexOptions.IndexName))
                        {
                            datasource.Indexes.Add(indexOptions.IndexName,
                                new DatabaseIndexOptions(
                                    indexOptions.Query,
                                    indexOptions.RefreshTime));
                        }
                        else
                        {
                            _logger.LogWarning("Index " + indexOptions.IndexName + " already existed in config");
                            datasource.Indexes.Remove(indexOptions.IndexName);
                            datasource.Indexes.Add(indexOptions.IndexName,
                                new DatabaseIndexOptions(
                                    indexOptions.Query,
                                    indexOptions.RefreshTime));
                        }
                        break;
                    }
                }
            }
            if (!exists)
            {
                // No matching source: a new one is created from the request's type and connection
                // string, holding only this index.
                var datasource = new DatabaseDatasourceTypeOptions(indexOptions.DatabaseType, indexOptions.ConnectionString);
                datasource.Indexes = new Dictionary<string, DatabaseIndexOptions>();
                datasource.Indexes.Add(indexOptions.IndexName,
                        new DatabaseIndexOptions(
                            indexOptions.Query,
                            indexOptions.RefreshTime));
                _options.CurrentValue.DataSources.Add(datasource);
            }

            // Saved only after the service's Create succeeded and the config was updated.
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            return new OkResult();
        }

        #endregion Create

        #region Update

        /// <summary>
        /// Updates json index
        /// </summary>
        /// <param name="indexOptions">the options of the updated index</param>
        /// <param name="indexName">name of the index</param>
        /// <returns>result of the response</returns>
        [Route("update/json/{indexName}")]
        [HttpPut]
        public async Task<IActionResult> UpdateIndex([FromBody] JsonIndexOptionModel indexOptions, [FromRoute] string indexName)
        {
            // indexName from the route is the current name; indexOptions.IndexName in the body is
            // the target name, so one call can rename and change settings at once.
            var indexService = _indexService.GetIndexService("json");
            var result = indexService.Update(indexName, indexOptions);
            if (result is ErrorModel error)
            {
                return ReturnError(error);
            }
            // This loop has no break, so every json data source is examined.
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {
                if (datasourceTypeOptions.Type == "json")
                {
                    JsonDatasourceTypeOptions datasource = (JsonDatasourceTypeOptions)datasourceTypeOptions;
                    // Holds the removed entry so its object, and whatever fields the request does
                    // not set, can be reused under the new name.
                    JsonIndexOptions? indexValues = null;
                    if (datasource.Indexes.ContainsKey(indexName))
                    {
                        // Removing first frees the old key. When the name is unchanged, the same
                        // key can then be added again below without a duplicate-key exception.
                        datasource.Indexes.Remove(indexName, out indexValues);
                    }
                    else
                    {
                        _logger.LogError("Index " + indexName + " was not found in config");
                    }
                    // Traces: updating "a" in place removes "a" and re-adds the same object with a
                    // new Path and RefreshTime. Renaming "a" to a free "b" moves that object to
                    // key "b". Renaming "a" to an existing "b" takes the else branch.
                    if (!datasource.Indexes.ContainsKey(indexOptions.IndexName))
                    {
                        // The old name was absent from this source, so a fresh entry is built from
                        // the request alone.
                        if (indexValues == null)
                        {
                            datasource.Indexes.Add(indexOptions.IndexName,
                                new JsonIndexOptions(
                                    indexOptions.Path,
                                    indexOptions.RefreshTime));
                        }
                        else
                        {
                            indexValues.Path = indexOptions.Path;
                            indexValues.RefreshTime = indexOptions.RefreshTime;
                            datasource.Indexes.Add(indexOptions.IndexName, indexValues);
                        }
                    }
                    else
                    {
                        // The target name is held by another entry. That entry is replaced by a
                        // new object built from the request, and the removed "a" object is
                        // dropped.
                        _logger.LogError("Index " + indexOptions.IndexName + " was already in config");
                        datasource.Indexes.Remove(indexOptions.IndexName);
                        datasource.Indexes.Add(indexOptions.IndexName,
                            new JsonIndexOptions(
                                indexOptions.Path,
                                indexOptions.RefreshTime));
                    }
                }
            }
            // Written once after all json sources have been processed.
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            return new OkResult();
        }

        /// <summary>
        /// Updates csv index
        /// </summary>
        /// <param name="indexOptions">the options of the updated index</param>
        /// <param name="indexName">name of the index</param>
        /// <returns>result of the response</returns>
        [Route("update/csv/{indexName}")]
        [HttpPut]
        public async Task<IActionResult> UpdateIndex([FromBody] CsvIndexOptionModel indexOptions, [FromRoute] string indexName)
        {
            // Same rename-aware flow as the json update, for csv sources, also copying the three
            // CSV formatting fields.
            var indexService = _indexService.GetIndexService("csv");
            var result = indexService.Update(indexName, indexOptions);
            if (result is ErrorModel error)
            {
                return ReturnError(error);
            }
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {
                if (datasourceTypeOptions.Type == "csv")
                {
                    CsvDatasourceTypeOptions datasource = (CsvDatasourceTypeOptions)datasourceTypeOptions;
                    // Captures the entry removed under the old name so it can be reused under the
                    // new name.
                    CsvIndexOptions? indexValues = null;
                    if (datasource.Indexes.ContainsKey(indexName))
                    {
                        datasource.Indexes.Remove(indexName, out indexValues);
                    }
                    else
                    {
                        _logger.LogError("Index " + indexName + " was not found in config");
                    }
                    // When the target name is free, the old entry is reused if one was found;
                    // otherwise a new one is built from the request.
                    if (!datasource.Indexes.ContainsKey(indexOptions.IndexName))
                    {
                        if (indexValues == null)
                        {
                            datasource.Indexes.Add(indexOptions.IndexName,
                                new CsvIndexOptions(
                                    indexOptions.Path,
                                    indexOptions.Delimiter,
                                    indexOptions.DecimalSeparator,
                                    indexOptions.ThousandsSeparator,
                                    indexOptions.RefreshTime));
                        }
                        else
                        {
                            // Overwrites every request-supplied field on the reused object; its
                            // other fields are left as they were.
                            indexValues.Path = indexOptions.Path;
                            indexValues.Delimiter = indexOptions.Delimiter;
                            indexValues.DecimalSeparator = indexOptions.DecimalSeparator;
                            indexValues.ThousandsSeparator = indexOptions.ThousandsSeparator;
                            indexValues.RefreshTime = indexOptions.RefreshTime;
                            datasource.Indexes.Add(indexOptions.IndexName, indexValues);
                        }
                    }
                    else
                    {
                        // The target name is already taken, so that entry is replaced by a new
                        // CsvIndexOptions built from the request.
                        _logger.LogError("Index " + indexOptions.IndexName + " was already in config");
                        datasource.Indexes.Remove(indexOptions.IndexName);
                        datasource.Indexes.Add(indexOptions.IndexName,
                            new CsvIndexOptions(
                                indexOptions.Path,
                                indexOptions.Delimiter,
                                indexOptions.DecimalSeparator,
                                indexOptions.ThousandsSeparator,
                                indexOptions.RefreshTime));
                    }
                }
            }
            // The config is saved only after the service's Update returned no ErrorModel.
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            return new OkResult();
        }

        /// <summary>
        /// Updates database index
        /// </summary>
        /// <param name="indexOptions">the options of the updated index</param>
        /// <param name="indexName">name of the index</param>
        /// <returns>result of the response</returns>
        [Route("update/database/{indexName}")]
        [HttpPut]
        public async Task<IActionResult> UpdateIndex([FromBody] DatabaseOptionModel indexOptions, [FromRoute] string indexName)
        {
            // A database index can move to another connection: if the request's connection string
            // or type differs from its current source, it leaves that source and goes into a new
            // one.
            var indexService = _indexService.GetIndexService("database");
            var result = indexService.Update(indexName, indexOptions);
            if (result is ErrorModel error)
            {
                return ReturnError(error);
            }
            // Set when the index must be placed in a new data source after the loop, because its
            // connection or type changed.
            bool newDatasource = false;
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {
                if (datasourceTypeOptions.Type == "database")
                {
                    DatabaseDatasourceTypeOptions datasource = (DatabaseDatasourceTypeOptions)datasourceTypeOptions;
                    // Only sources that hold the old name take part; the entry is removed and then
                    // placed according to the connection check.
                    if (datasource.Indexes.ContainsKey(indexName))
                    {
                        datasource.Indexes.Remove(indexName);
                        // Same connection and type: the index is re-added to this source under the
                        // possibly new name as a new DatabaseIndexOptions, so only Query and
                        // RefreshTime come from the old-and-new request.
                        if (datasource.ConnectionString == indexOptions.ConnectionString
                            && datasource.DatabaseType == indexOptions.DatabaseType)
                        {
                            datasource.Indexes.Add(indexOptions.IndexName,
                                new DatabaseIndexOptions(
                                    indexOptions.Query,
                                    indexOptions.RefreshTime));
                        }
                        else
                        {
                            newDatasource = true;
                            // A source left empty by the move is removed from DataSources. The
                            // break then ends the foreach at once, because continuing to enumerate
                            // a List after Remove would throw.
                            if(datasource.Indexes.Count == 0)
                            {
                                _options.CurrentValue.DataSources.Remove(datasourceTypeOptions);
                                break;
                            }
                        }
                    } 
                    else
                    {
                        // Logged for each database source that lacks the name; the loop goes on to
                        // the next source.
                        _logger.LogError("Index " + indexName + " was not found in config");
                    }
                    
                }
            }
            if(newDatasource)
            {
                // Built after the loop so DataSources is not changed while it is being enumerated.
                // The new source holds only the updated index.
                var datasource = new DatabaseDatasourceTypeOptions(indexOptions.DatabaseType, indexOptions.ConnectionString);               
                datasource.Indexes = new Dictionary<string, DatabaseIndexOptions>();
                datasource.Indexes.Add(indexOptions.IndexName,
                        new DatabaseIndexOptions(
                            indexOptions.Query,
                            indexOptions.RefreshTime));
                _options.CurrentValue.DataSources.Add(datasource);
            }

            // The config is persisted once, covering both the removal and any new source.
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            return new OkResult();
        }

        #endregion Update

        /// <summary>
        /// Deletes an index
        /// </summary>
        /// <param name="indexName">name of the index</param>
        /// <returns>result of the response</returns>
        [Route("delete/{indexName}")]
        [HttpDelete]
        public async Task<IActionResult> DeleteIndex([FromRoute] string indexName)
        {
            // The live index is deleted first. Any exception becomes a 500, and the config is left
            // unchanged.
            try
            {
                _indexService.Delete(indexName);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Index {indexName} cannot be deleted. Details: {ex.Message} {Environment.NewLine} {ex.StackTrace}");
                ErrorModel error = new ErrorModel { StatusCode = 500, Errors = new Dictionary<string, string> { { "index", $"Index with name {indexName} could not be deleted" } } };
                return ReturnError(error);
            }
            // Marks that the config entry was removed; used to stop the loop and to choose the
            // error reply.
            bool indexFound = false;
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {
                // Needed because the break statements inside the switch only leave the switch, not
                // the foreach. The flag check here ends the loop on the next pass, so only the
                // first source holding the name loses it.
                if (indexFound)
                {
                    break;
                }
                switch (datasourceTypeOptions.Type)
                {
                    case "json":
                        var jsonDatasource = ((JsonDatasourceTypeOptions)datasourceTypeOptions);
                        // TryGetValue serves only as an existence test; the out value is not used.
                        if (!jsonDatasource.Indexes.TryGetValue(indexName, out JsonIndexOptions? jsonIndex)) break;
                        jsonDatasource.Indexes.Remove(indexName);
                        indexFound = true;
                        break;
                    case "csv":
                        var csvDatasource = ((CsvDatasourceTypeOptions)datasourceTypeOptions);
                        if (!csvDatasource.Indexes.TryGetValue(indexName, out CsvIndexOptions? csvIndex)) break;
                        csvDatasource.Indexes.Remove(indexName);
                        indexFound = true;
                        break;
                    case "database":
                        var databaseDatasource = ((DatabaseDatasourceTypeOptions)datasourceTypeOptions);
                        if (databaseDatasource.Indexes.TryGetValue(indexName, out DatabaseIndexOptions? databaseIndex))
                        {
                            databaseDatasource.Indexes.Remove(indexName);
                            indexFound = true;
                        }
                        break;
                }
            }
            // If no source held the name, a 500 is returned and nothing is saved, although the
            // service's Delete has already run.
            if (!indexFound)
            {
                _logger.LogError("Index " + indexName + " was not found in config");
                ErrorModel error = new ErrorModel { StatusCode = 500, Errors = new Dictionary<string, string> { { "index", "Index " + indexName+" was not found in config" } } };
                return ReturnError(error);
            }
            // The config is saved only when an entry was actually removed.
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            _logger.LogDebug($"Index {indexName} is deleted");
            return new OkResult();
        }

        /// <summary>
        /// Enables an index
        /// </summary>
        /// <param name="indexName">name of the index</param>
        /// <returns>result of the response</returns>
        [Route("enable/{indexName}")]
        [HttpPut]
        public async Task<IActionResult> EnableIndex([FromRoute] string indexName)
        {
            try
            {
                // The live index is enabled first; a failure returns 500 before any config change.
                _indexService.Enable(indexName);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Index {indexName} cannot be enabled. Details: {ex.Message} {Environment.NewLine} {ex.StackTrace}");
                ErrorModel error = new ErrorModel { StatusCode = 500, Errors = new Dictionary<string, string> { { "index", $"Index {indexName} cannot be enabled" } } };
                return ReturnError(error);
            }
            bool indexFound = false;
            // Unlike DeleteIndex there is no early exit, so an index name present in several
            // sources is enabled in every one of them.
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {                
                switch (datasourceTypeOptions.Type)
                {
                    case "json":
                        var jsonDatasource = ((JsonDatasourceTypeOptions)datasourceTypeOptions);
                        if (!jsonDatasource.Indexes.TryGetValue(indexName, out JsonIndexOptions? jsonIndex)) break;
                        // Sets Status on the object stored in the dictionary, so the change is
                        // part of the config that is serialized below.
                        jsonDatasource.Indexes[indexName].Status = Core.Status.enabled;
                        indexFound = true;
                        break;
                    case "csv":
                        var csvDatasource = ((CsvDatasourceTypeOptions)datasourceTypeOptions);
                        if (!csvDatasource.Indexes.TryGetValue(indexName, out CsvIndexOptions? csvIndex)) break;
                        csvDatasource.Indexes[indexName].Status = Core.Status.enabled;
                        indexFound = true;
                        break;
                    case "database":
                        var databaseDatasource = ((DatabaseDatasourceTypeOptions)datasourceTypeOptions);
                        if (databaseDatasource.Indexes.TryGetValue(indexName, out DatabaseIndexOptions? databaseIndex))
                        {
                            databaseDatasource.Indexes[indexName].Status = Core.Status.enabled;
                            indexFound = true;
                        }
                        break;
                }
            }
            // No config entry anywhere gives a 500, while the service-side Enable is kept.
            if (!indexFound)
            {
                _logger.LogError("Index " + indexName + " was not found in config");
                ErrorModel error = new ErrorModel { StatusCode = 500, Errors = new Dictionary<string, string> { { "index", "Index " + indexName + " was not found in config" } } };
                return ReturnError(error);
            }

            // Saved only when at least one entry was changed.
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            _logger.LogDebug($"Index {indexName} is enabled");
            return new OkResult();
        }

        /// <summary>
        /// Disables an index
        /// </summary>
        /// <param name="indexName">name of the index</param>
        /// <returns>result of the response</returns>
        [Route("disable/{indexName}")]
        [HttpPut]
        public async Task<IActionResult> DisableIndex([FromRoute] string indexName)
        {
            try
            {
                // Mirrors EnableIndex: the service is called first, and a thrown exception becomes
                // a 500 with the config untouched.
                _indexService.Disable(indexName);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Index {indexName} cannot be disabled. Details: {ex.Message} {Environment.NewLine} {ex.StackTrace}");
                ErrorModel error = new ErrorModel { StatusCode = 500, Errors = new Dictionary<string, string> { { "index", $"Index {indexName} cannot be disabled" } } };
                return ReturnError(error);
            }
            bool indexFound = false;
            // Every source containing the name is set to disabled; there is no early exit.
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {
                switch (datasourceTypeOptions.Type)
                {
                    case "json":
                        var jsonDatasource = ((JsonDatasourceTypeOptions)datasourceTypeOptions);
                        if (!jsonDatasource.Indexes.TryGetValue(indexName, out JsonIndexOptions? jsonIndex)) break;
                        // Sets disabled on the stored object so the new status is written out
                        // below.
                        jsonDatasource.Indexes[indexName].Status = Core.Status.disabled;
                        indexFound = true;
                        break;
                    case "csv":
                        var csvDatasource = ((CsvDatasourceTypeOptions)datasourceTypeOptions);
                        if (!csvDatasource.Indexes.TryGetValue(indexName, out CsvIndexOptions? csvIndex)) break;
                        csvDatasource.Indexes[indexName].Status = Core.Status.disabled;
                        indexFound = true;
                        break;
                    case "database":
                        var databaseDatasource = ((DatabaseDatasourceTypeOptions)datasourceTypeOptions);
                        if (databaseDatasource.Indexes.TryGetValue(indexName, out DatabaseIndexOptions? databaseIndex))
                        {
                            databaseDatasource.Indexes[indexName].Status = Core.Status.disabled;
                            indexFound = true;
                        }
                        break;
                }
            }
            // A name missing from all sources returns 500 without saving, although the service's
            // Disable has already run.
            if (!indexFound)
            {
                _logger.LogError("Index " + indexName + " was not found in config");
                ErrorModel error = new ErrorModel { StatusCode = 500, Errors = new Dictionary<string, string> { { "index", "Index " + indexName + " was not found in config" } } };
                return ReturnError(error);
            }
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            _logger.LogDebug($"Index {indexName} is disabled");
            return new OkResult();
        }

        /// <summary>
        /// Reloads an index
        /// </summary>
        /// <param name="indexName">name of the index</param>
        /// <returns>result of the response</returns>
        [Route("reload/{indexName}")]
        [HttpPut]
        public IActionResult ReloadIndex([FromRoute] string indexName)
        {
            try
            {
                // Reload acts only on the live index; the config is neither edited nor saved.
                _indexService.Reload(indexName);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Index {indexName} was not reloaded. Details: {ex.Message} {Environment.NewLine} {ex.StackTrace}");
                return ReturnError(new ErrorModel { StatusCode = 500, Errors = new Dictionary<string, string> { { "index", $"Index {indexName} was not reloaded" } } });
            }
            return new OkResult();
        }

        /// <summary>
        /// Tests the connection to a database
        /// </summary>
        /// <param name="testModel">the model contains the database type and connection string</param>
        /// <returns>result of the response</returns>
        [Route("database/test")]
        [HttpPost]
        public IActionResult TestDatabaseConnection([FromBody] Obrevik.DataServer.Models.ConnectionStringTestModel testModel)
        {
            // The cast needs the service registered under "database" to be a DatabaseIndexService,
            // because TestDatabaseConnection is declared on that class.
            DatabaseIndexService databaseIndexService = (DatabaseIndexService)_indexService.GetIndexService("database");
            // A null result means the connection test passed; otherwise the returned error is sent
            // through ReturnError.
            ErrorModel? error = databaseIndexService.TestDatabaseConnection(testModel.ConnectionString, testModel.Type);
            if (error != null)
            {
                return ReturnError(error);
            }
            _logger.LogDebug("Connection string is valid");
            return new OkResult();
        }

        /// <summary>
        /// Returns the mapping of the given index
        /// </summary>
        /// <param name="indexName">name of the index</param>
        /// <returns>result of the response</returns>
        [Route("mapping/{indexName}")]
        [HttpGet]
        public IActionResult GetMapping([FromRoute] string indexName)
        {
            // The index is looked up only to check that it exists and to read its stored Mapping.
            var index = _indexService.GetIndexByName(indexName);
            if (index != null)
            {
                // The service's default mapping is the base result. Stored mapping entries
                // override it only for keys the default already has.
                var mapping = _indexService.GetDefaultMapping(indexName);
                if (index.Mapping != null)
                {
                    foreach (var item in index.Mapping)
                    {
                        // Stored keys absent from the default are skipped. For example, default
                        // {a: string, b: number} with stored {b: date, c: text} returns {a:
                        // string, b: date}.
                        if (mapping.ContainsKey(item.Key))
                        {
                            mapping[item.Key] = item.Value;
                        }
                    }
                }
                // Uses the enum-as-string options so mapping types appear as camelCase names.
                return new JsonResult(mapping, _serializerOptions);
            }
            // An unknown index gives a successful response whose body is JSON null, not an error.
            return new JsonResult(null);
        }

        /// <summary>
        /// Set mapping to an index
        /// </summary>
        /// <param name="indexName">Name of index</param>
        /// <param name="mappingModel">The new mapping</param>
        /// <returns>result of the response</returns>
        [Route("mapping/{indexName}")]
        [HttpPost]
        public async Task<IActionResult> SetMapping([FromRoute] string indexName, [FromBody]Dictionary<string, MappingObjectModel> mappingModel)
        {
            // The lookup may return null; the config is still edited below in that case.
            var index = _indexService.GetIndexByName(indexName);
            // Only Type is copied from each request item into the core MappingObject.
            Dictionary<string, Core.Options.MappingObject> mapping =
                new Dictionary<string, Core.Options.MappingObject>();
            foreach (var item in mappingModel)
            {
                mapping.Add(item.Key, new Core.Options.MappingObject { Type = item.Value.Type });
            }
            if (index != null)
            {
                // The live index gets the mapping built from the request; with an unknown index
                // this step is skipped.
                index.Mapping = mapping;
            }

            // Only csv and json sources are searched; database indexes never get a mapping saved
            // here.
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {
                if (datasourceTypeOptions.Type == "csv")
                {
                    CsvDatasourceTypeOptions datasource = (CsvDatasourceTypeOptions)datasourceTypeOptions;
                    if (datasource.Indexes.ContainsKey(indexName))
                    {
                        // The entry is removed and then re-added under the same name. The out
                        // value cannot be null because ContainsKey was checked just before.
                        datasource.Indexes.Remove(indexName, out CsvIndexOptions? indexOptions);
                        if (indexOptions.Mapping != null)
                        {
                            foreach (var item in indexOptions.Mapping)
                            {
                                // Merge rule: request keys win, and saved keys missing from the
                                // request are kept. For example, saved {a: x, b: y} plus request
                                // {b: z} gives {b: z, a: x}.
                                if (!mapping.ContainsKey(item.Key))
                                {
                                    mapping.Add(item.Key, item.Value);
                                }
                            }
                        }
                        // The merged dictionary becomes the entry's Mapping before the entry is
                        // re-added to the source.
                        indexOptions.Mapping = mapping;
                        datasource.Indexes.Add(indexName, indexOptions);
                    }
                }
                else if (datasourceTypeOptions.Type == "json")
                {
                    JsonDatasourceTypeOptions datasource = (JsonDatasourceTypeOptions)datasourceTypeOptions;
                    if (datasource.Indexes.ContainsKey(indexName))
                    {
                        datasource.Indexes.Remove(indexName, out JsonIndexOptions? indexOptions);
                        if (indexOptions.Mapping != null)
                        {
                            foreach (var item in indexOptions.Mapping)
                            {
                                if (!mapping.ContainsKey(item.Key))
                                {
                                    mapping.Add(item.Key, item.Value);
                                }
                            }
                        }
                        indexOptions.Mapping = mapping;
                        datasource.Indexes.Add(indexName, indexOptions);
                    }
                }
            }
            // The config is saved even when neither the live index nor any config entry was found.
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            return new OkResult();
        }

        /// <summary>
        /// Deletes the mapping of an index
        /// </summary>
        /// <param name="indexName">name of the index</param>
        /// <returns>result of the response</returns>
        [Route("mapping/{indexName}")]
        [HttpDelete]
        public async Task<IActionResult> DeleteMapping([FromRoute] string indexName)
        {
            // Clears the live index's mapping when the index exists; an unknown name is not an
            // error here.
            var index = _indexService.GetIndexByName(indexName);
            if (index != null)
            {
                index.Mapping = null;
            }
            // Only csv and json sources are visited, matching the sources SetMapping writes to.
            foreach (DatasourceTypeOptions datasourceTypeOptions in _options.CurrentValue.DataSources)
            {
                if (datasourceTypeOptions.Type == "csv")
                {
                    CsvDatasourceTypeOptions csvDatasource = (CsvDatasourceTypeOptions)datasourceTypeOptions;
                    if (csvDatasource.Indexes.ContainsKey(indexName))
                    {
                        csvDatasource.Indexes.Remove(indexName, out CsvIndexOptions? indexOptions);
                        // The entry is removed, its Mapping nulled, and then re-added under the
                        // same key; the out value is non-null after the ContainsKey check.
                        indexOptions.Mapping = null;
                        csvDatasource.Indexes.Add(indexName, indexOptions);
                    }
                    else
                    {
                        // Logged for each csv source that lacks the name; the request still
                        // succeeds.
                        _logger.LogError("Index " + indexName + " was not found in config");
                    }
                }
                else if (datasourceTypeOptions.Type == "json")
                {
                    JsonDatasourceTypeOptions jsonDatasource = (JsonDatasourceTypeOptions)datasourceTypeOptions;
                    if (jsonDatasource.Indexes.ContainsKey(indexName))
                    {
                        jsonDatasource.Indexes.Remove(indexName, out JsonIndexOptions? indexOptions);
                        indexOptions.Mapping = null;
                        jsonDatasource.Indexes.Add(indexName, indexOptions);
                    }
                    else
                    {
                        // Same per-source log for json sources; a missing name never stops the
                        // save below.
                        _logger.LogError("Index " + indexName + " was not found in config");
                    }
                }
            }
            // The config is always saved, so the reply is 200 even when the name was found
            // nowhere.
            await _configSerializationService.SerializeConfig(_options.CurrentValue);
            return new OkResult();
        }

        /// <summary>
        /// Logs every message in Errors, then writes StatusCode onto the response. JsonResult has
        /// no StatusCode of its own set here, so the status set on HttpContext is the one the
        /// client receives, for example 500.
        /// </summary>
        private IActionResult ReturnError(ErrorModel error)
        {
            foreach (var item in error.Errors)
            {
                _logger.LogError(item.Value);
            }
            HttpContext.Response.StatusCode = error.StatusCode;
            return new JsonResult(error);
        }
    }
}
