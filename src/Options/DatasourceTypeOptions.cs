/*
 * Base of the datasource options, holding the Type string that DatasourceTypeConverter switches
 * on. The attribute routes serialization of this type through that converter.
 */
using Obrevik.DataServer.Converters;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Options
{
    [JsonConverter(typeof(DatasourceTypeConverter))]
    public class DatasourceTypeOptions
    {
        public string Type { get; set; }

        public DatasourceTypeOptions(string type)
        {
            Type = type;
        }
    }
}
