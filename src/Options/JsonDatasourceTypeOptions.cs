/*
 * A datasource of type "json" whose Indexes map each name to its JSON settings, starting empty
 * rather than null.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Options
{
    public class JsonDatasourceTypeOptions : DatasourceTypeOptions
    {
        public Dictionary<string, JsonIndexOptions> Indexes { get; set; } = new Dictionary<string, JsonIndexOptions>();

        public JsonDatasourceTypeOptions() : base("json")
        {
        }
    }
}
