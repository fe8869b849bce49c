/*
 * Base of the CSV and JSON index options, holding a name-to-MappingObject map that stays null
 * unless set.
 */
using Obrevik.DataServer.Core.Options;
using System.Collections.Generic;

namespace Obrevik.DataServer.Options
{
    public class IndexOptions
    {
        public Dictionary<string, MappingObject> Mapping { get; set; }
    }
}
