/*
 * Wraps one total memory figure, written as "memoryTotal".
 */
using Obrevik.DataServer.Admin;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Models
{
    public class UsedMemoryModel
    {
        [JsonPropertyName("memoryTotal")]
        public long MemoryTotal { get; set; }
    }
}
