/*
 * Carries a single path, named "path" in JSON.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Models
{
    public class ImportConfigModel
    {
        [JsonPropertyName("path")]
        public string Path { get; set; }
    }
}
