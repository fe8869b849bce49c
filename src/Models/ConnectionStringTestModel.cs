/*
 * Carries a database type and a connection string; model validation rejects a request where either
 * is missing or empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Obrevik.DataServer.Models
{
    public class ConnectionStringTestModel
    {
        [Required]
        public string Type { get; set; }

        [Required]
        public string ConnectionString { get; set; }
    }
}
