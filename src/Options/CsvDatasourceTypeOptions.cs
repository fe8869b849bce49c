/*
 * A datasource of type "csv" whose Indexes map each name to its CSV settings. The map starts empty
 * rather than null.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Options
{
    public class CsvDatasourceTypeOptions : DatasourceTypeOptions
    {
        public Dictionary<string, CsvIndexOptions> Indexes { get; set; } = new Dictionary<string, CsvIndexOptions>();

        public CsvDatasourceTypeOptions() : base("csv")
        {
        }
    }
}
