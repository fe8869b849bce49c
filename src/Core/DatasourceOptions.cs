using System.Collections.Generic;
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Core
{
    /// <summary>
    /// The runtime indexes by name, built from the config's DataSources.
    /// </summary>
    public class DatasourceOptions
    {
        public Dictionary<string, IndexDefinition> Indexes { get; set; } = new Dictionary<string, IndexDefinition>();
    }
}
