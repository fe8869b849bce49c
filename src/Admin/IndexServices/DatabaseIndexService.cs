/*
 * Checks and builds database-backed index definitions for the create and update flow in
 * TypeIndexService. The source check proves the connection string by opening a real connection.
 * ToDefinition copies the database type, connection string and query into a new definition.
 */
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataStorage.Sources;
using Obrevik.DataServer.Core.DataStorages;
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Admin.IndexServices
{
    public class DatabaseIndexService : TypeIndexService
    {
        public DatabaseIndexService(IOptionsMonitor<DatasourceOptions> options, IDataStorage dataStorage) : base(options, dataStorage)
        {
        }

        /// <summary>
        /// Opens and closes a connection: null when it works, else the driver's message.
        /// </summary>
        public ErrorModel TestDatabaseConnection(string connectionString, string type)
        {
            try
            {
                // An unknown database type makes CreateConnection throw inside this try, so an
                // unsupported type is also reported as a connectionString error.
                using var connection = DatabaseSource.CreateConnection(type, connectionString);
                connection.Open();
                connection.Close();
                return null;
            }
            catch (Exception ex)
            {
                return Error("connectionString", ex.Message);
            }
        }

        protected override ErrorModel CheckSource(IndexOptionModel model)
        {
            // The cast needs the caller to have chosen this service by the "database" type key;
            // any other model type throws InvalidCastException.
            var database = (DatabaseOptionModel)model;
            return TestDatabaseConnection(database.ConnectionString, database.DatabaseType);
        }

        protected override IndexDefinition ToDefinition(IndexOptionModel model)
        {
            var database = (DatabaseOptionModel)model;
            // Only the connection is tested; the query is stored without being run, so a bad query
            // is not caught at this point.
            return new IndexDefinition
            {
                Type = "database",
                DatabaseType = database.DatabaseType,
                ConnectionString = database.ConnectionString,
                Query = database.Query
            };
        }
    }
}
