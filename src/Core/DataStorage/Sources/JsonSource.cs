/*
 * Turns a JSON array of objects into a SourceTable in two passes. The first pass gives each new
 * key the next column number, in order of first appearance, and stores each object's cells by
 * column number. Once the full field count is known, the second pass lays every record out as a
 * row of that width, leaving absent keys null.
 */
using System.Collections.Generic;
using System.Text.Json;
using Obrevik.DataServer.Core.Exceptions;

namespace Obrevik.DataServer.Core.DataStorage.Sources
{
    /// <summary>
    /// Reads a file holding an array of objects; the fields are the union of their keys.
    /// </summary>
    public static class JsonSource
    {
        public static SourceTable Read(string path)
        {
            JsonDocument document;
            try
            {
                // Only JsonException is caught and reworded here.
                document = JsonDocument.Parse(SourceTable.ReadFile(path));
            }
            catch (JsonException ex)
            {
                throw new ObrevikServerApiException($"File {path} has a wrong format: it is not JSON", ex);
            }
            // The document is disposed once the rows are built; by then ToValue has copied every
            // value out of it.
            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Array)
                {
                    throw new ObrevikServerApiException($"File {path} has a wrong format: an array of objects is expected");
                }
                var table = new SourceTable();
                var fieldIndexes = new Dictionary<string, int>();
                var records = new List<Dictionary<int, object>>();
                foreach (var item in root.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        throw new ObrevikServerApiException($"File {path} has a wrong format: an array of objects is expected");
                    }
                    var record = new Dictionary<int, object>();
                    foreach (var property in item.EnumerateObject())
                    {
                        if (!fieldIndexes.TryGetValue(property.Name, out int index))
                        {
                            // For [{"a":1},{"b":2,"a":3}] the fields are a and b, and the rows are
                            // [1, null] and [3, 2].
                            index = fieldIndexes[property.Name] = table.Fields.Count;
                            table.Fields.Add(property.Name);
                        }
                        // A key repeated within one object keeps its last value.
                        record[index] = ToValue(property.Value);
                    }
                    records.Add(record);
                }
                foreach (var record in records)
                {
                    var row = new object[table.Fields.Count];
                    foreach (var cell in record)
                    {
                        row[cell.Key] = cell.Value;
                    }
                    table.Rows.Add(row);
                }
                return table;
            }
        }

        private static object ToValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Number:
                    return value.GetDouble();
                case JsonValueKind.String:
                    string text = value.GetString();
                    // An empty string becomes null, the same as an empty CSV cell.
                    return text == "" ? null : text;
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                default:
                    // Booleans, objects and arrays are kept as text; a nested object or array
                    // keeps its raw JSON.
                    return value.ToString();
            }
        }
    }
}
