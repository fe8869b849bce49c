using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Options
{
    /// <summary>
    /// One index with the keys of its datasource.
    /// </summary>
    public class IndexDefinition
    {
        public string Type { get; set; }
        public string DatabaseType { get; set; }
        public string ConnectionString { get; set; }
        public string Path { get; set; }
        public char? Delimiter { get; set; }
        public char? DecimalSeparator { get; set; }
        public char? ThousandsSeparator { get; set; }
        public string Query { get; set; }
        public Status Status { get; set; }
        /// <summary>
        /// In minutes; null when the config has none.
        /// </summary>
        public int? RefreshTime { get; set; }
        public Dictionary<string, MappingObject> Mapping { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorMessageLink { get; set; }
    }
}
