/*
 * Loads a query result into a SourceTable. CreateConnection picks the ADO.NET provider by type
 * name, and ReadAsync opens the connection and runs the query once. Column names become the
 * fields, and every cell becomes null, a DateTime, a double or a string. Database errors are
 * rethrown as ObrevikServerApiException carrying the driver's message.
 */
using System.Data.Common;
using System.Globalization;
using MySqlConnector;
using Npgsql;
using Obrevik.DataServer.Core.Exceptions;

namespace Obrevik.DataServer.Core.DataStorage.Sources
{
    /// <summary>
    /// Runs an index's query on MySQL/MariaDB ("mysql") or PostgreSQL ("postgresql").
    /// </summary>
    public static class DatabaseSource
    {
        public static DbConnection CreateConnection(string databaseType, string connectionString)
        {
            // The type name is matched case-insensitively, so "PostgreSQL" works; a null type
            // falls to the default branch.
            switch (databaseType?.ToLowerInvariant())
            {
                case "mysql":
                    return new MySqlConnection(connectionString);
                case "postgresql":
                    return new NpgsqlConnection(connectionString);
                default:
                    throw new ObrevikServerApiException($"Database type {databaseType} is not supported");
            }
        }

        public static async Task<SourceTable> ReadAsync(string databaseType, string connectionString, string query, int? commandTimeout)
        {
            // Declared outside the try, so the connection is disposed when the query fails as well
            // as when it succeeds.
            await using var connection = CreateConnection(databaseType, connectionString);
            try
            {
                await connection.OpenAsync();
                await using var command = connection.CreateCommand();
                command.CommandText = query;
                // With no timeout given, the provider's default command timeout applies.
                if (commandTimeout.HasValue)
                {
                    command.CommandTimeout = commandTimeout.Value;
                }
                await using var reader = await command.ExecuteReaderAsync();
                var table = new SourceTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Fields.Add(reader.GetName(i));
                }
                while (await reader.ReadAsync())
                {
                    var row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = ToValue(reader.GetValue(i));
                    }
                    table.Rows.Add(row);
                }
                return table;
            }
            catch (DbException ex)
            {
                throw new ObrevikServerApiException($"Query of the {databaseType} database failed. Details: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// DateTimeOffset becomes its UTC DateTime and DateOnly becomes midnight, so every date
        /// reaches the table as a DateTime. Every numeric type becomes double, and a decimal may
        /// lose precision. Any other value, for example a Guid, becomes invariant text.
        /// </summary>
        private static object ToValue(object value)
        {
            switch (value)
            {
                case null:
                case DBNull:
                    return null;
                case DateTime date:
                    return date;
                case DateTimeOffset offset:
                    return offset.UtcDateTime;
                case DateOnly day:
                    return day.ToDateTime(TimeOnly.MinValue);
                case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
