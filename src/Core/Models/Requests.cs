/*
 * JSON models of the data API's request bodies. Every request names a Type and an Index. Members
 * requests add a field, and select requests add a Query of row and column fields, value fields
 * with a function name, and filters. Filter members stay raw JsonElement values.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.Models
{
    /// <summary>
    /// Enum values are read and written as their names, so the wire text is "fields", "members" or
    /// "select", in the case shown.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RequestType
    {
        fields,
        members,
        select
    }

    public class Request
    {
        public RequestType Type { get; set; }
        public string Index { get; set; }
    }

    public class FieldsRequest : Request
    {
    }

    public class MembersRequest : Request
    {
        public FieldModel Field { get; set; }
    }

    public class SelectRequest : Request
    {
        public Query Query { get; set; }
    }

    public class FieldModel
    {
        public string UniqueName { get; set; }
    }

    public class Query
    {
        public Aggs Aggs { get; set; }
        public List<Filter> Filter { get; set; }
    }

    public class Aggs
    {
        public By By { get; set; }
        public List<ValueModel> Values { get; set; }
    }

    public class By
    {
        public List<FieldModel> Rows { get; set; }
        public List<FieldModel> Cols { get; set; }
    }

    public class ValueModel
    {
        public FieldModel Field { get; set; }
        public string Func { get; set; }
    }

    /// <summary>
    /// Keeps the rows whose value is among Include, or drops those among Exclude.
    /// </summary>
    public class Filter
    {
        public FieldModel Field { get; set; }
        public List<FilterMember> Include { get; set; }
        public List<FilterMember> Exclude { get; set; }
    }

    public class FilterMember
    {
        /// <summary>
        /// Kept as a JsonElement, so a member arrives as the JSON value it was, whether string,
        /// number or another kind, without conversion.
        /// </summary>
        public JsonElement Member { get; set; }
    }
}
