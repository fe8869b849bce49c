/*
 * Holds the HSTS settings: max age, subdomain inclusion and preload, which are 0 or false when
 * unset.
 */
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Options
{
    public class HSTSOptions
    {
        public int MaxAge { get; set; }
        public bool IncludeSubDomains { get; set; }
        public bool Preload { get; set; }
    }
}
