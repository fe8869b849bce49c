/*
 * Holds one switch that enables authorization; it is false when unset.
 */
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Options
{
    public class AuthorizationOptions
    {
        public bool Enabled { get; set; }
    }
}
