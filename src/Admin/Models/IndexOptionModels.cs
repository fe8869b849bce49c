/*
 * Request models for creating or updating an index, one for each source type; all share a name and
 * a refresh time. A null CSV separator means the reader's default: a comma delimiter, a dot as
 * decimal separator, and no thousands separator.
 */
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Admin.Models
{
    public class IndexOptionModel
    {
        public string IndexName { get; set; }
        /// <summary>
        /// Zero or a negative value means no refresh time.
        /// </summary>
        public int RefreshTime { get; set; }
    }

    public class JsonIndexOptionModel : IndexOptionModel
    {
        public string Path { get; set; }
    }

    public class CsvIndexOptionModel : IndexOptionModel
    {
        public string Path { get; set; }
        public char? Delimiter { get; set; }
        public char? DecimalSeparator { get; set; }
        public char? ThousandsSeparator { get; set; }
    }

    public class DatabaseOptionModel : IndexOptionModel
    {
        public string DatabaseType { get; set; }
        public string ConnectionString { get; set; }
        public string Query { get; set; }
    }

    public class MappingObjectModel
    {
        public ColumnType Type { get; set; }
    }
}
