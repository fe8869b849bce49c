/*
 * Groups the HTTPS switch with its certificate and a protocols string; Certificate is null unless
 * set.
 */
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Options
{
    public class HTTPSOptions
    {
        public bool Enabled { get; set; }
        public CertificateOptions Certificate { get; set; }
        public string Protocols { get; set; }
    }
}
