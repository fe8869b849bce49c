/*
 * A datasource of type "database": one connection string and database type shared by all of its
 * named indexes, each of which carries a query. Indexes starts empty, and both constructors set
 * Type to "database".
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Options
{
    public class DatabaseDatasourceTypeOptions : DatasourceTypeOptions
    {
        public string ConnectionString { get; set; }
        public string DatabaseType { get; set; }
        public Dictionary<string, DatabaseIndexOptions> Indexes { get; set; } = new Dictionary<string, DatabaseIndexOptions>();

        public DatabaseDatasourceTypeOptions() : base("database")
        {
        }

        /// <summary>
        /// The arguments come in this order: database type first, connection string second.
        /// </summary>
        public DatabaseDatasourceTypeOptions(string databaseType, string connectionString) : base("database")
        {
            ConnectionString = connectionString;
            DatabaseType = databaseType;
        }
    }
}
