/*
 * Collects the certificate settings: file path, password and key path, subject, store and
 * location, and AllowInvalid, which is false by default.
 */
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Options
{
    public class CertificateOptions
    {
        public string Path { get; set; }
        public string Password { get; set; }
        public string KeyPath { get; set; }
        public string Subject { get; set; }
        public string Store { get; set; }
        public string Location { get; set; }
        public bool AllowInvalid { get; set; }
    }
}
