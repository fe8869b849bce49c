/*
 * Loads a JSON config file into flat configuration keys. Nested names are joined with colons, and
 * array items are indexed as 0, 1 and so on. String values can contain ${name} placeholders. Each
 * placeholder is filled from a name=value command-line argument, or else from the environment
 * variable of that name. The arguments are collected once in the constructor. Load then parses the
 * stream and walks it recursively through FillData, and the resulting case-insensitive dictionary
 * becomes the provider's Data.
 */
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using System;
using System.Text.RegularExpressions;

namespace Obrevik.DataServer.ConfigurationProviders
{
    public class ObrevikConfigurationProvider : FileConfigurationProvider
    {
        /// <summary>
        /// The lazy pattern matches each ${...} on its own, so "${A}-${B}" gives two matches rather
        /// than one spanning both.
        /// </summary>
        private Regex _paramsRegex;
        /// <summary>
        /// Keys are compared ordinal ignoring case, so "port" and "Port" are the same entry. Add
        /// throws if such a key appears twice.
        /// </summary>
        private IDictionary<string, string> _data = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        
        private readonly Dictionary<string, string> _configParams = new Dictionary<string, string>();
        
        private readonly JsonSerializerOptions _jsonSerializerOptions = new JsonSerializerOptions
        {
            AllowTrailingCommas = true
        };

        public ObrevikConfigurationProvider(FileConfigurationSource source) : base(source)
        {
            // Each argument containing '=' is split at its first '=', so "a=b=c" maps key "a" to
            // "b=c". A later argument with the same key overwrites an earlier one.
            foreach (var argument in Environment.GetCommandLineArgs()) {
                if (argument.Contains('=')) {
                    int index = argument.IndexOf('=');
                    _configParams[argument.Substring(0, index)] = argument.Substring(index + 1);
                }
            }

            _paramsRegex = new Regex(@"\${(.*?)}");
        }

        public override void Load(Stream stream)
        {
            // A stream that cannot seek is skipped entirely, and Data keeps whatever it held
            // before.
            if (stream.CanSeek) {
                using (StreamReader reader = new StreamReader(stream)) {
                    // Top-level values are typed as object, so each comes back as a JsonElement
                    // for FillData to handle. The async call is waited on synchronously because
                    // Load is synchronous.
                    var data = JsonSerializer.DeserializeAsync<IDictionary<string, object>>(stream, _jsonSerializerOptions).Result;
                    
                    foreach (var data_el in data) {
                        FillData("", data_el);
                    }

                    Data = _data;
                }
            }
        }

        private void FillData(string prefix, KeyValuePair<string, object> pair) {
            // Object members arrive wrapped as a JsonProperty and are unwrapped into their name
            // and value before processing.
            if (pair.Value is JsonProperty jsonProperty) {
                FillData(prefix, new KeyValuePair<string, object>(jsonProperty.Name, jsonProperty.Value));
            } else if (pair.Value is JsonElement json_el) {
                // Keys use the configuration path separator, so {"A":{"B":1}} produces key "A:B"
                // with value "1".
                string key = String.IsNullOrEmpty(prefix) ? pair.Key : prefix + ":" + pair.Key;
                switch (json_el.ValueKind) {
                    case JsonValueKind.Number:
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        _data.Add(key, json_el.ToString());
                        break;
                    case JsonValueKind.Null:
                        // JSON null is stored as an empty string.
                        _data.Add(key, "");
                        break;
                    case JsonValueKind.String:
                        string value = json_el.GetString();
                        // A command-line value takes precedence over an environment variable. For
                        // example, "${HOME}/data" with HOME=/srv becomes "/srv/data". A name found
                        // in neither source is replaced with null, which removes the placeholder
                        // from the string.
                        if (_paramsRegex.IsMatch(value)) {
                            var matches = _paramsRegex.Matches(value);
                            foreach (Match match in matches) {
                                string matchKey = match.Value;
                                // Removing the leading "${" and the trailing "}" leaves the bare
                                // name.
                                matchKey = matchKey.Substring(2, matchKey.Length - 3);
                                if (_configParams.ContainsKey(matchKey)) {
                                    value = value.Replace(match.Value, _configParams[matchKey]);
                                } else {
                                    value = value.Replace(match.Value, Environment.GetEnvironmentVariable(matchKey));
                                }
                            }
                        }
                        _data.Add(key, value);
                        break;
                    // Elements get numeric key segments, so "Urls":["a","b"] yields "Urls:0" and
                    // "Urls:1". An empty array or object adds no key.
                    case JsonValueKind.Array:
                        var array = json_el.EnumerateArray();
                        int index = 0;
                        foreach (var element in array) {
                            FillData(key, new KeyValuePair<string, object>(index.ToString(), element));
                            index++;
                        }
                        break;
                    case JsonValueKind.Object:
                        foreach (var property in json_el.EnumerateObject()) {
                            FillData(key, new KeyValuePair<string, object>(property.Name, property));
                        }
                        break;
                }
            }
        }
    }
}
