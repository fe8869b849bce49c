/*
 * JSON models of the data API's answers. A schema lists each field's name and type name, plus a
 * map of string arrays. A members answer is a list of values, and a select answer is a list of
 * groups, each holding keys and nested value maps.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Fields
{
    public class Schema
    {
        public List<FieldSchema> Fields { get; set; }
        public Dictionary<string, string[]> Aggregations { get; set; }
    }

    public class FieldSchema
    {
        public string UniqueName { get; set; }
        public string Type { get; set; }
    }
}

namespace Obrevik.DataServer.Core.Models.Members
{
    public class MembersResponse
    {
        public List<Member> Members { get; set; }
    }

    public class Member
    {
        /// <summary>
        /// Declared as object, so the serializer writes whatever runtime type the value holds.
        /// </summary>
        public object Value { get; set; }
    }
}

namespace Obrevik.DataServer.Core.Models.Select
{
    public class SelectResponse
    {
        public List<Aggregation> Aggs { get; set; }
    }

    /// <summary>
    /// One group: its field values (none for the grand total) and field → func → result.
    /// </summary>
    public class Aggregation
    {
        public Dictionary<string, object> Keys { get; set; }
        public Dictionary<string, Dictionary<string, object>> Values { get; set; }
    }
}
