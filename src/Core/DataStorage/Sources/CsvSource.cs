/*
 * Turns a delimited text file into a SourceTable. Parse splits the whole text into records of
 * cells, and the first record becomes the field names. Every later cell goes through ToValue
 * unless the Mapping keeps it as text. ToValue strips the thousands separator, swaps the decimal
 * separator for a dot and tries an invariant double parse, falling back to the original text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Core.DataStorage.Sources
{
    /// <summary>
    /// Reads a CSV file whose first line names the fields. A value in double quotes may hold the
    /// delimiter and line breaks; "" inside it is a quote. A field that the Mapping makes a string
    /// keeps its text as written.
    /// </summary>
    public static class CsvSource
    {
        public static SourceTable Read(string path, char? delimiter, char? decimalSeparator, char? thousandsSeparator, Dictionary<string, MappingObject> mapping)
        {
            var records = Parse(SourceTable.ReadFile(path), delimiter ?? ',');
            var table = new SourceTable();
            // An empty file, or one holding only blank lines, gives a table with no fields and no
            // rows.
            if (records.Count == 0)
            {
                return table;
            }
            table.Fields.AddRange(records[0]);
            // keepText[j] is true only for a field the Mapping types as String; mapping itself may
            // be null.
            var keepText = table.Fields.Select(field => mapping != null && mapping.TryGetValue(field, out var mapped) && mapped?.Type == ColumnType.String).ToArray();
            for (int i = 1; i < records.Count; i++)
            {
                var row = new object[table.Fields.Count];
                // Cells missing from a short record stay null, and cells past the header's count
                // are dropped.
                for (int j = 0; j < row.Length && j < records[i].Count; j++)
                {
                    // An empty cell still goes to ToValue, so it becomes null even in a text
                    // field.
                    row[j] = keepText[j] && records[i][j] != "" ? records[i][j] : ToValue(records[i][j], decimalSeparator ?? '.', thousandsSeparator);
                }
                table.Rows.Add(row);
            }
            return table;
        }

        private static object ToValue(string text, char decimalSeparator, char? thousandsSeparator)
        {
            if (text == "")
            {
                return null;
            }
            // With thousands '.' and decimal ',', "1.234,5" becomes "1234,5", then "1234.5", which
            // parses as 1234.5.
            string number = thousandsSeparator.HasValue ? text.Replace(thousandsSeparator.Value.ToString(), "") : text;
            number = number.Replace(decimalSeparator, '.');
            if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                return value;
            }
            // The original text is returned, not the stripped one, so a value that fails to parse
            // keeps its separators.
            return text;
        }

        private static List<List<string>> Parse(string text, char delimiter)
        {
            var records = new List<List<string>>();
            var record = new List<string>();
            var cell = new StringBuilder();
            // While quoted is true, delimiters and line breaks are part of the cell text.
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        cell.Append(c);
                    }
                }
                else if (c == '"')
                {
                    // A quote starts quoting even in the middle of a cell, so ab"c,d"e reads as
                    // the single cell abc,de.
                    quoted = true;
                }
                else if (c == delimiter)
                {
                    record.Add(cell.ToString());
                    cell.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    // A \r\n pair counts as one line break, and a lone \r or \n also ends the
                    // record.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    record.Add(cell.ToString());
                    cell.Clear();
                    AddRecord(records, record);
                    record = new List<string>();
                }
                else
                {
                    cell.Append(c);
                }
            }
            // Text after the last line break is the final record; a trailing newline leaves one
            // empty cell here, which AddRecord then drops.
            record.Add(cell.ToString());
            AddRecord(records, record);
            return records;
        }

        private static void AddRecord(List<List<string>> records, List<string> record)
        {
            // A blank line holds one empty cell and is skipped.
            if (record.Count > 1 || record[0] != "")
            {
                records.Add(record);
            }
        }
    }
}
