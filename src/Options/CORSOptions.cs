/*
 * Holds the origin allowed for cross-origin requests, as one string.
 */
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Options
{
    public class CORSOptions
    {
        public string AllowOrigin { get; set; }
    }
}
