/*
 * Turns a SourceTable into typed rows. Create works column by column: Detect picks a type from the
 * non-null cells, and a non-null Mapping entry for the field overrides it. Both types are
 * recorded, and Convert then rewrites every cell of that column in place. Fields and Rows are the
 * table's own lists, so the SourceTable passed in is changed too.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Obrevik.DataServer.Core.DataStorage.Sources;
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Core.DataStorages
{
    /// <summary>
    /// A loaded index: its fields with their types and rows whose cells are null, a string, a
    /// double or a DateTime, as the field's type says.
    /// </summary>
    public class IndexData
    {
        /// <summary>
        /// Matches only year-month-day text, optionally followed by T or a space with hours and
        /// minutes, then optional seconds and a fraction, then an optional Z or numeric offset;
        /// slash-separated or named-month text never counts as a date.
        /// </summary>
        private static readonly Regex _isoDate = new Regex(@"^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2}(\.\d+)?)?)?(Z|[+-]\d{2}:?\d{2})?$");

        public List<string> Fields { get; private set; }
        /// <summary>
        /// The types found in the data, before Mapping.
        /// </summary>
        public Dictionary<string, ColumnType> DetectedTypes { get; } = new Dictionary<string, ColumnType>();
        public Dictionary<string, ColumnType> Types { get; } = new Dictionary<string, ColumnType>();
        public List<object[]> Rows { get; private set; }
        public DateTime LoadedAt { get; } = DateTime.Now;
        /// <summary>
        /// The index's Mapping object the data was typed with.
        /// </summary>
        public Dictionary<string, MappingObject> Mapping { get; private set; }

        public static IndexData Create(SourceTable table, Dictionary<string, MappingObject> mapping)
        {
            var data = new IndexData { Fields = table.Fields, Rows = table.Rows, Mapping = mapping };
            for (int i = 0; i < table.Fields.Count; i++)
            {
                string field = table.Fields[i];
                // The lambda reads the loop variable i; Detect enumerates it fully before i
                // changes, so each column reads its own cells.
                var detected = Detect(table.Rows.Select(row => row[i]));
                data.DetectedTypes[field] = detected;
                var type = mapping != null && mapping.TryGetValue(field, out var mapped) && mapped != null ? mapped.Type : detected;
                data.Types[field] = type;
                foreach (var row in table.Rows)
                {
                    row[i] = Convert(row[i], type);
                }
            }
            return data;
        }

        private static ColumnType Detect(IEnumerable<object> values)
        {
            bool any = false, numbers = true, dates = true;
            foreach (var value in values.Where(value => value != null))
            {
                any = true;
                // Number needs every non-null cell to already be a double, so text such as "12"
                // keeps the column from being Number.
                numbers &= value is double;
                dates &= value is DateTime || value is string text && TryParseDate(text, out _);
            }
            // Examples: 3.0, null, 4.5 gives Number; ISO-shaped date strings mixed with DateTime
            // values give Date; an empty or all-null column gives String.
            return !any ? ColumnType.String : numbers ? ColumnType.Number : dates ? ColumnType.Date : ColumnType.String;
        }

        private static object Convert(object value, ColumnType type)
        {
            switch (type)
            {
                case ColumnType.Number:
                    // Text is parsed with the invariant culture and without thousands separators:
                    // "1.5" becomes 1.5, while "1,5" or "abc" becomes null rather than failing the
                    // load.
                    return value is double ? value
                        : value is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : null;
                case ColumnType.Date:
                    return value is DateTime ? value : value is string dateText && TryParseDate(dateText, out DateTime date) ? date : null;
                default:
                    // A String column turns a double into invariant text, such as 1.5 into "1.5",
                    // and a DateTime into round-trip "o" text; strings and nulls pass through
                    // unchanged.
                    return value switch
                    {
                        double numberValue => numberValue.ToString(CultureInfo.InvariantCulture),
                        DateTime dateValue => dateValue.ToString("o", CultureInfo.InvariantCulture),
                        _ => value
                    };
            }
        }

        private static bool TryParseDate(string text, out DateTime date)
        {
            date = default;
            // The pattern runs first, so only ISO-shaped text reaches DateTime.TryParse. Text
            // without an offset is taken as UTC, and text with one is converted to UTC, so
            // 10:00+02:00 becomes 08:00.
            return _isoDate.IsMatch(text)
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date);
        }
    }
}
