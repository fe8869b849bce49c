/*
 * Writes an OptionsConfig as indented JSON, leaving out null properties and writing enums as
 * camel-case strings, either to the settings file or to a temp copy under the program data folder.
 * Once SerializeTempConfig has run, every later SerializeConfig call goes to the temp file instead
 * of the settings file, because nothing in this class sets that flag back to false.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Obrevik.DataServer.Options;

namespace Obrevik.DataServer
{
    public class ConfigSerializationService : IConfigSerializationService
    {
        private readonly string _configPath;
        private readonly string _configTempPath;
        /// <summary>
        /// Set only by SerializeTempConfig; while true, SerializeConfig writes to the temp path.
        /// </summary>
        private bool _configTempCreated;
        private readonly JsonSerializerOptions _jsonSerializerOptions;

        public ConfigSerializationService(PathManager pathManager, IConfiguration configuration)
        {
            // The main config is the settings file (-s) in the root directory, which depends on
            // run mode, while the temp copy always lives under ProgramDataPath.
            _configPath = Path.Combine(pathManager.GetRootDirectoryPath(), configuration["settings"]);
            _configTempPath = Path.Combine(pathManager.ProgramDataPath, "obrevik-config.temp.json");
            _jsonSerializerOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            // The second argument allows integer values for enums, so numbers are accepted as well
            // as camel-case names.
            _jsonSerializerOptions.Converters.Add(
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
        }

        public async Task SerializeConfig(OptionsConfig options)
        {
            string dest = (_configTempCreated) ? _configTempPath : _configPath;
            // File.Create truncates an existing file, so each call replaces the whole file rather
            // than appending.
            using var fs = File.Create(dest);
            await JsonSerializer.SerializeAsync(fs, options, _jsonSerializerOptions);
        }

        public async Task SerializeTempConfig(OptionsConfig options)
        {
            _configTempCreated = true;
            using var fs = File.Create(_configTempPath);
            await JsonSerializer.SerializeAsync(fs, options, _jsonSerializerOptions);
        }
    }
}
