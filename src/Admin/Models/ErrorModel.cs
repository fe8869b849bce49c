/*
 * Body of a failed admin request: an HTTP status plus messages keyed by the field they concern,
 * with camelCase JSON names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Admin.Models
{
    public class ErrorModel
    {
        [JsonPropertyName("statusCode")]
        public int StatusCode { get; set; }

        /// <summary>
        /// Field name to message.
        /// </summary>
        [JsonPropertyName("errors")]
        public Dictionary<string, string> Errors { get; set; }
    }
}
