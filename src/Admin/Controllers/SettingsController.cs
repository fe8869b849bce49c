/*
 * Admin endpoints under admin/settings read and change the server options, expose recent logs and
 * the log folder, report process memory and import a config file. The options object is taken once
 * from the options monitor when the controller is built. The update action edits that object in
 * place and then hands it to the serialization service to be written as a temp config. Import
 * validates a JSON file against the top-level property names of OptionsConfig and copies it over
 * the temp config file in the program data folder. Every failure goes through ReturnError, which
 * logs each message and sets the response status before returning the error body.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using System.IO;
using Obrevik.DataServer.Options;
using Obrevik.DataServer.Models;
using Obrevik.DataServer.Utils;
using Obrevik.DataServer.Core.DataStorage.Sources;
using Obrevik.DataServer.Core.DataStorage;
using NLog;
using Obrevik.DataServer.Core.Logger;
using Obrevik.DataServer.Attributes;
using Microsoft.Extensions.Primitives;
using Obrevik.DataServer.Admin.Models;
using System.Diagnostics;

namespace Obrevik.DataServer.Admin.Controllers
{
    [ServiceFilter(typeof(ClientIpCheckActionFilter))]
    [Route("admin/[controller]")]
    [JsonSettingsName("admin")]
    [ApiController]
    public class SettingsController : ControllerBase
    {
        private readonly OptionsConfig _options;
        private readonly IConfigSerializationService _configSerializationService;
        private readonly RecentLogManager _logManager;
        private readonly PathManager _pathManager;
        private readonly ILogger<IndexesController> _logger;

        public SettingsController(
            IOptionsMonitor<OptionsConfig> options, 
            IConfigSerializationService configSerializationService,
            RecentLogManager logManager,
            PathManager pathManager,
            ILogger<IndexesController> logger
        ) {
            // CurrentValue is read once here, and UpdateGeneralSettings edits this same object
            // directly.
            this._options = options.CurrentValue;
            this._configSerializationService = configSerializationService;
            this._logManager = logManager;
            this._pathManager = pathManager;
            this._logger = logger;
        }

        [Route("")]
        [HttpGet]
        public IActionResult GetConfig()
        {
            return new JsonResult(this._options);
        }

        [Route("update")]
        [HttpPut]
        public async System.Threading.Tasks.Task<IActionResult> UpdateGeneralSettings(GeneralSettingsModel generalSettings)
        {
            // Validation runs before any assignment, so a rejected request leaves the options
            // unchanged.
            ErrorModel error = ValidateSetting(generalSettings);
            if (error != null) {
                return ReturnError(error);
            }

            // Nullable request fields follow one rule: a value overwrites the current setting, and
            // null keeps it.
            if (generalSettings.Port.HasValue) {
                this._options.Port = generalSettings.Port.Value;
            }

            if (generalSettings.LoggerMinLevel != null) {
                this._options.LoggerMinLevel = generalSettings.LoggerMinLevel;
            }

            if (generalSettings.CacheSizeLimit.HasValue) {
                // Option sections are created only when a value has to be written into them. This
                // keeps a config with a missing section from throwing on the nested assignment.
                if (this._options.DataStorageOptions == null) {
                    this._options.DataStorageOptions = new DataStorageOptions();
                }
                this._options.DataStorageOptions.CacheSizeLimit = generalSettings.CacheSizeLimit.Value;
            }

            if (generalSettings.KeepDataOnRefresh.HasValue) {
                if (this._options.DataStorageOptions == null) {
                    this._options.DataStorageOptions = new DataStorageOptions();
                }
                this._options.DataStorageOptions.KeepDataOnRefresh = generalSettings.KeepDataOnRefresh.Value;
            }

            if (generalSettings.RetryAttempts.HasValue) {
                if (this._options.DataStorageOptions == null) {
                    this._options.DataStorageOptions = new DataStorageOptions();
                }
                this._options.DataStorageOptions.RetryAttempts = generalSettings.RetryAttempts.Value;
            }

            if (this._options.DataStorageOptions == null) {
                this._options.DataStorageOptions = new DataStorageOptions();
            }
            // Unlike the fields above, CommandTimeout is assigned whether or not the request
            // carries a value.
            this._options.DataStorageOptions.CommandTimeout = generalSettings.CommandTimeout;

            if (generalSettings.Protocols != null) {
                if (this._options.HTTPS == null) {
                    this._options.HTTPS = new HTTPSOptions();
                }
                this._options.HTTPS.Protocols = generalSettings.Protocols;
            }

            if (generalSettings.Authorization.HasValue) {
                if (this._options.Security == null) {
                    // A new SecurityOptions gets its Authorization child at once, so the Enabled
                    // assignment below always has an object to write to.
                    this._options.Security = new SecurityOptions();
                    this._options.Security.Authorization = new AuthorizationOptions();
                } else if (this._options.Security.Authorization == null) {
                    this._options.Security.Authorization = new AuthorizationOptions();
                }
                this._options.Security.Authorization.Enabled = generalSettings.Authorization.Value;
            }

            if (generalSettings.AllowOrigin != null) {
                if (this._options.Security == null) {
                    this._options.Security = new SecurityOptions();
                    this._options.Security.CORS = new CORSOptions();
                } else if (this._options.Security.CORS == null) {
                    this._options.Security.CORS = new CORSOptions();
                }
                this._options.Security.CORS.AllowOrigin = generalSettings.AllowOrigin;
            }

            if (generalSettings.HTTPS.HasValue) {
                if (this._options.HTTPS == null) {
                    this._options.HTTPS = new HTTPSOptions();
                }
                this._options.HTTPS.Enabled = generalSettings.HTTPS.Value;
            }

            // An empty Path or Subject clears the whole certificate, while null leaves it alone.
            // The blocks below can then rebuild it. For example, Path "" with Subject "CN=x" first
            // drops the old certificate, then the subject block creates a fresh one holding only
            // that subject.
            if (generalSettings.Path == "" || generalSettings.Subject == "") {
                if (this._options.HTTPS == null) {
                    this._options.HTTPS = new HTTPSOptions();
                }
                this._options.HTTPS.Certificate = null;
            }

            // Password and KeyPath are written only when non-empty, so omitting them keeps values
            // stored earlier for the same certificate.
            if (!String.IsNullOrEmpty(generalSettings.Path)) {
                if (this._options.HTTPS == null) {
                    this._options.HTTPS = new HTTPSOptions();
                }

                if (this._options.HTTPS.Certificate == null) {
                    this._options.HTTPS.Certificate = new CertificateOptions();
                }

                this._options.HTTPS.Certificate.Path = generalSettings.Path;

                if (!String.IsNullOrEmpty(generalSettings.Password)) {
                    this._options.HTTPS.Certificate.Password = generalSettings.Password;
                }

                if (!String.IsNullOrEmpty(generalSettings.KeyPath)) {
                    this._options.HTTPS.Certificate.KeyPath = generalSettings.KeyPath;
                }
            }

            if (!String.IsNullOrEmpty(generalSettings.Subject)) {
                if (this._options.HTTPS == null) {
                    this._options.HTTPS = new HTTPSOptions();
                    this._options.HTTPS.Certificate = new CertificateOptions();
                } else if (this._options.HTTPS.Certificate == null) {
                    this._options.HTTPS.Certificate = new CertificateOptions();
                }

                this._options.HTTPS.Certificate.Subject = generalSettings.Subject;
                // AllowInvalid is copied only together with a subject, and whenever a subject is
                // sent.
                this._options.HTTPS.Certificate.AllowInvalid = generalSettings.AllowInvalid;

                if (!String.IsNullOrEmpty(generalSettings.Store)) {
                    this._options.HTTPS.Certificate.Store = generalSettings.Store;
                }

                if (!String.IsNullOrEmpty(generalSettings.Location)) {
                    this._options.HTTPS.Certificate.Location = generalSettings.Location;
                }
            }

            // Headers work differently from most fields: sending none removes any existing headers
            // instead of keeping them.
            if (generalSettings.Headers != null) {
                if (this._options.Security == null) {
                    this._options.Security = new SecurityOptions();
                }
                this._options.Security.Headers = generalSettings.Headers;
            } else if (this._options.Security != null) {
                this._options.Security.Headers = null;
            }

            // HSTS is all or nothing. Without MaxAge the whole HSTS section is removed. With
            // MaxAge, IncludeSubDomains and Preload are overwritten together with it.
            if (generalSettings.MaxAge.HasValue) {
                if (this._options.Security == null) {
                    this._options.Security = new SecurityOptions();
                }
                if (this._options.Security.HSTS == null) {
                    this._options.Security.HSTS = new HSTSOptions();
                }
                this._options.Security.HSTS.MaxAge = generalSettings.MaxAge.Value;
                this._options.Security.HSTS.IncludeSubDomains = generalSettings.IncludeSubDomains;
                this._options.Security.HSTS.Preload = generalSettings.Preload;
            } else if (this._options.Security != null) {
                this._options.Security.HSTS = null;
            }

            // The report sharing section is created even when the request does not touch it, so it
            // is always present in the serialized config.
            if (this._options.ReportSharingOptions == null) {
                this._options.ReportSharingOptions = new ReportSharingOptions();
            }
            if (generalSettings.EndpointEnabled.HasValue) {
                this._options.ReportSharingOptions.EndpointEnabled = generalSettings.EndpointEnabled.Value;

                // An empty folder path is stored as null so that no empty string is written into
                // the config.
                if (generalSettings.PathToFolder == "") {
                    generalSettings.PathToFolder = null;
                }

                this._options.ReportSharingOptions.PathToFolder = generalSettings.PathToFolder;
                this._options.ReportSharingOptions.MaxSizeOfFolder = generalSettings.MaxSizeOfFolder;
                this._options.ReportSharingOptions.ReportExpirationTime = generalSettings.ReportExpirationTime;
                this._options.ReportSharingOptions.AutoDeletingEnabled = generalSettings.AutoDeletingEnabled;
            }
            
            // The edited options are written through the serialization service as a temp config,
            // and OK is returned only after that write completes.
            await this._configSerializationService.SerializeTempConfig(this._options);

            return new OkResult();
        }

        /// <summary>
        /// Only PathToFolder is checked. A missing directory, or a path that DirectoryInfo rejects
        /// with an exception, yields a 400 error keyed "pathToFolder". Null means the settings
        /// passed.
        /// </summary>
        private ErrorModel ValidateSetting(GeneralSettingsModel settings) {
            if (!String.IsNullOrEmpty(settings.PathToFolder)) {
                try {
                    DirectoryInfo directory = new DirectoryInfo(settings.PathToFolder);
                    if (!directory.Exists) {
                        return new ErrorModel() {
                            StatusCode = StatusCodes.Status400BadRequest,
                            Errors = new Dictionary<string, string>() {
                                { "pathToFolder", "Path " + settings.PathToFolder + " does not exist" }
                            }
                        };
                    }
                } catch (Exception ex) {
                    return new ErrorModel() {
                        StatusCode = StatusCodes.Status400BadRequest,
                        Errors = new Dictionary<string, string>() {
                            { "pathToFolder", ex.Message }
                        }
                    };
                }
            }
            return null;
        }

        [Route("logs/path")]
        [HttpGet]
        public IActionResult GetLogPath()
        {
            // Buffered NLog output is flushed so the files at the returned path are current when
            // the client reads them.
            LogManager.Flush();
            string pathToLogs = Path.Combine(this._pathManager.ProgramDataPath, "logs");
            return new JsonResult(pathToLogs);
        }

        [Route("logs")]
        [HttpGet]
        public IActionResult GetLogs([FromQuery(Name="count")] int maxlogscount)
        {
            List<string> list_logs = new List<string>();
            string[] logs = this._logManager.RecentLogs.ToArray();
            // The start index keeps only the last count entries. With 10 logs, count 3 gives start
            // 7 and returns entries 7 to 9. Count 15 gives start 0 and returns all 10. Count 0, or
            // a missing query value, gives start 10 and returns an empty list.
            maxlogscount = logs.Length - maxlogscount < 0 ? 0 : logs.Length - maxlogscount;
            for (int i = maxlogscount; i < logs.Length; i++) {
                list_logs.Add(logs[i]);
            }
            return new JsonResult(list_logs);
        }

        [Route("memory")]
        [HttpGet]
        public IActionResult GetUsedMemory()
        {
            // A full garbage collection is forced before the working set is read.
            GC.Collect();

            UsedMemoryModel model = new UsedMemoryModel();
            using Process proc = Process.GetCurrentProcess();
            // Refresh discards cached process information so WorkingSet64, in bytes, is read at
            // this moment.
            proc.Refresh();
            model.MemoryTotal = proc.WorkingSet64;
            return new JsonResult(model);
        }

        [Route("import")]
        [HttpPost]
        public async System.Threading.Tasks.Task<IActionResult> ImportConfig(ImportConfigModel importConfigModel)
        {
            // An import is accepted only if the file exists, parses as a JSON object and has
            // top-level property names that all match OptionsConfig properties. Nested values are
            // not checked.
            if (!System.IO.File.Exists(importConfigModel.Path)) {
                return ReturnError(new ErrorModel() {
                    Errors = new Dictionary<string, string>() {
                        {"path", "Path " + importConfigModel.Path + " does not exist"}
                    },
                    StatusCode = StatusCodes.Status400BadRequest
                });
            }
            var jsonInvalidError = new ErrorModel() {
                Errors = new Dictionary<string, string>() {
                    {"path", "Config is invalid JSON file"}
                },
                StatusCode = StatusCodes.Status400BadRequest
            };
            try {
                // FileShare.ReadWrite lets the file be read even while another process has it open
                // for writing.
                using (FileStream openStream = System.IO.File.Open(importConfigModel.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    System.Text.Json.JsonElement root = await System.Text.Json.JsonSerializer.DeserializeAsync<System.Text.Json.JsonElement>(openStream);

                    if (root.ValueKind != System.Text.Json.JsonValueKind.Object) {
                        return ReturnError(jsonInvalidError);
                    }

                    // Names are lowercased on both sides, so "port" and "Port" count as the same
                    // property.
                    List<string> configProperties = new List<string>();
                    foreach (var property in typeof(OptionsConfig).GetProperties()) {
                        configProperties.Add(property.Name.ToLower());
                    }
                    foreach (var property in root.EnumerateObject()) {
                        if (!configProperties.Contains(property.Name.ToLower())) {
                            return ReturnError(jsonInvalidError);
                        }
                    }
                }
            } catch (Exception) {
                // Any read or parse failure, including malformed JSON, is reported as the same
                // invalid-JSON error.
                return ReturnError(jsonInvalidError);
            }

            // The copy overwrites any existing temp config. It sits outside the try, so an error
            // while copying is not turned into an ErrorModel.
            System.IO.File.Copy(importConfigModel.Path, Path.Combine(this._pathManager.ProgramDataPath, "obrevik-config.temp.json"), true);
            return new OkResult();
        }

        /// <summary>
        /// The status is set on the response directly, and the JsonResult sets no status of its
        /// own, so the client receives the error's code with the ErrorModel as the body.
        /// </summary>
        private IActionResult ReturnError(ErrorModel error) 
        {
            foreach (var err in error.Errors) {
                this._logger.LogError(err.Value);
            }

            HttpContext.Response.StatusCode = error.StatusCode;
            return new JsonResult(error);
        }
    }
}
