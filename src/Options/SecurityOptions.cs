/*
 * Groups the security settings: the authorization switch, the CORS origin, a header-name-to-value
 * map and HSTS. Each stays null unless set.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Options
{
    public class SecurityOptions
    {
        public AuthorizationOptions Authorization { get; set; }
        public CORSOptions CORS { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public HSTSOptions HSTS { get; set; }
    }
}
