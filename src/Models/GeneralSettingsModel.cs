/*
 * Gathers the general settings into one flat object with camel-case JSON names: HTTPS and
 * certificate, port, authorization, CORS, cache and storage tuning, logging, headers, HSTS and
 * report sharing. The nullable fields tell an omitted setting apart from false or zero. The plain
 * bool and int fields read as false or 0 when absent.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Models
{
    public class GeneralSettingsModel
    {
        [JsonPropertyName("https")]
        public bool? HTTPS { get; set; }

        [JsonPropertyName("port")]
        public int? Port { get; set; }

        /// <summary>
        /// Path, Password and KeyPath have the same names as the CertificateOptions properties.
        /// Their JSON names carry no certificate prefix.
        /// </summary>
        [JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        [JsonPropertyName("keyPath")]
        public string KeyPath { get; set; }

        [JsonPropertyName("subject")]
        public string Subject { get; set; }

        [JsonPropertyName("store")]
        public string Store { get; set; }

        [JsonPropertyName("location")]
        public string Location { get; set; }

        [JsonPropertyName("allowInvalid")]
        public bool AllowInvalid { get; set; }

        [JsonPropertyName("protocols")]
        public string Protocols { get; set; }

        /// <summary>
        /// Here the JSON names differ from the property names: Authorization is "auth" and
        /// AllowOrigin is "corsOrigin".
        /// </summary>
        [JsonPropertyName("auth")]
        public bool? Authorization { get; set; }

        [JsonPropertyName("corsOrigin")]
        public string AllowOrigin { get; set; }

        [JsonPropertyName("cacheSizeLimit")]
        public int? CacheSizeLimit { get; set; }

        [JsonPropertyName("keepDataOnRefresh")]
        public bool? KeepDataOnRefresh { get; set; }

        [JsonPropertyName("commandTimeout")]
        public int? CommandTimeout { get; set; }

        [JsonPropertyName("retryAttempts")]
        public int? RetryAttempts { get; set; }

        [JsonPropertyName("loggerMinLevel")]
        public string LoggerMinLevel { get; set; }

        [JsonPropertyName("headers")]
        public Dictionary<string, string> Headers { get; set; }

        [JsonPropertyName("maxAge")]
        public int? MaxAge { get; set; }

        [JsonPropertyName("includeSubDomains")]
        public bool IncludeSubDomains { get; set; }

        [JsonPropertyName("preload")]
        public bool Preload { get; set; }

        [JsonPropertyName("endpointEnabled")]
        public bool? EndpointEnabled { get; set; }

        [JsonPropertyName("pathToFolder")]
        public string PathToFolder { get; set; }

        /// <summary>
        /// Apart from endpointEnabled, the report-sharing fields are not nullable, so a missing
        /// value reads as 0 or false rather than as unset.
        /// </summary>
        [JsonPropertyName("reportExpirationTime")]
        public int ReportExpirationTime { get; set; }

        [JsonPropertyName("maxSizeOfFolder")]
        public int MaxSizeOfFolder { get; set; }

        [JsonPropertyName("autoDeletingEnabled")]
        public bool AutoDeletingEnabled { get; set; }
    }
}
