/*
 * Writes a DatasourceTypeOptions by casting it to the subclass that its Type string names, so that
 * subclass's own properties, such as Indexes, go into the output. Reading one back always throws
 * NotSupportedException.
 */
using Obrevik.DataServer.Options;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Converters
{
    public class DatasourceTypeConverter : JsonConverter<DatasourceTypeOptions>
    {
        public DatasourceTypeConverter()
        {
        }

        public override DatasourceTypeOptions Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotSupportedException();
        }

        public override void Write(Utf8JsonWriter writer, DatasourceTypeOptions value, JsonSerializerOptions options)
        {
            // The match is exact and case-sensitive. A Type other than "json", "csv" or "database"
            // writes nothing at all.
            if (value.Type == "json")
                JsonSerializer.Serialize(writer, (JsonDatasourceTypeOptions)value, options);
            else if (value.Type == "csv")
                JsonSerializer.Serialize(writer, (CsvDatasourceTypeOptions)value, options);
            else if (value.Type == "database")
                JsonSerializer.Serialize(writer, (DatabaseDatasourceTypeOptions)value, options);
        }
    }
}
