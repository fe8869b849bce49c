/*
 * Answers the pivot client's three request kinds from in-memory index data: the field list with
 * types and allowed aggregations, the distinct values of one field, and grouped aggregates. Each
 * request first resolves the index, refusing an unknown or disabled one, then loads its rows
 * through the data storage. Filters narrow the rows by include and exclude member lists before any
 * value is read. A select request builds groups for every combination of leading row fields and
 * leading column fields, grand total included.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Core.DataStorages;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Fields;
using Obrevik.DataServer.Core.Models.Members;
using Obrevik.DataServer.Core.Models.Select;
using Obrevik.DataServer.Core.Options;
using Obrevik.DataServer.Extensions;

namespace Obrevik.DataServer.Core
{
    /// <summary>
    /// Answers the pivot client's fields, members and select requests from the loaded indexes.
    /// </summary>
    public class ApiService : IApiService
    {
        /// <summary>
        /// Keys are the names TypeName gives a ColumnType. The whole table goes to the client, and
        /// each select value's func is checked against the list for its field's type.
        /// </summary>
        private static readonly Dictionary<string, string[]> _aggregations = new Dictionary<string, string[]>
        {
            { "string", new[] { "count", "distinctcount" } },
            { "number", new[] { "sum", "count", "distinctcount", "average", "min", "max" } },
            { "date", new[] { "count", "distinctcount", "min", "max" } }
        };

        private readonly IDataStorage _dataStorage;
        private readonly IOptionsMonitor<DatasourceOptions> _options;

        public ApiService(IDataStorage dataStorage, IOptionsMonitor<DatasourceOptions> options)
        {
            _dataStorage = dataStorage;
            _options = options;
        }

        public async Task<Schema> GetFieldsAsync(FieldsRequest request)
        {
            IndexData data = await GetIndexAsync(request.Index);
            return new Schema
            {
                Fields = data.Fields.Select(field => new FieldSchema { UniqueName = field, Type = TypeName(data.Types[field]) }).ToList(),
                Aggregations = _aggregations
            };
        }

        public async Task<MembersResponse> GetMembersAsync(MembersRequest request, Filter filter)
        {
            IndexData data = await GetIndexAsync(request.Index);
            int column = FieldIndex(data, request.Field?.UniqueName, request.Index);
            // The request's single filter may be null, because Filtered skips null filters. Null
            // cells are dropped and the distinct values are sorted with the default comparer
            // before dates are turned into Unix milliseconds.
            var members = Filtered(data, new[] { filter }, request.Index)
                .Select(row => row[column])
                .Where(value => value != null)
                .Distinct()
                .OrderBy(value => value)
                .Select(value => new Member { Value = Output(value) })
                .ToList();
            return new MembersResponse { Members = members };
        }

        public async Task<SelectResponse> GetAggregatedDataAsync(SelectRequest request, Filter filter)
        {
            IndexData data = await GetIndexAsync(request.Index);
            var query = request.Query ?? new Query();
            // The extra filter is appended to the query's own filters, so a row must pass all of
            // them.
            var rows = Filtered(data, (query.Filter ?? new List<Filter>()).Append(filter), request.Index).ToList();
            var rowFields = (query.Aggs?.By?.Rows ?? new List<FieldModel>()).Select(field => FieldIndex(data, field?.UniqueName, request.Index)).ToList();
            var colFields = (query.Aggs?.By?.Cols ?? new List<FieldModel>()).Select(field => FieldIndex(data, field?.UniqueName, request.Index)).ToList();
            var values = (query.Aggs?.Values ?? new List<ValueModel>()).Select(value =>
            {
                int column = FieldIndex(data, value.Field?.UniqueName, request.Index);
                string func = value.Func?.ToLowerInvariant();
                // Func is lower-cased, so "SUM" passes as "sum". A null func, or one not listed
                // for the field's type, throws ObrevikApiException before any grouping is done.
                if (!_aggregations[TypeName(data.Types[data.Fields[column]])].Contains(func))
                {
                    throw new ObrevikApiException($"Aggregation {value.Func} is not supported for field {data.Fields[column]}");
                }
                return (column, func);
            }).ToList();

            var aggs = new List<Aggregation>();
            // Both bounds are inclusive. With rows [A, B] and cols [C] this makes 3 × 2 = 6
            // levels: total, C, A, A+C, A+B and A+B+C. Every level regroups the full filtered row
            // list.
            for (int i = 0; i <= rowFields.Count; i++)
            {
                for (int j = 0; j <= colFields.Count; j++)
                {
                    var groupFields = rowFields.Take(i).Concat(colFields.Take(j)).ToList();
                    var groups = rows.GroupBy(row => string.Join("\u0001", groupFields.Select(column => row[column] is null ? "\u0002" : Convert.ToString(row[column], System.Globalization.CultureInfo.InvariantCulture))));
                    foreach (var group in groups)
                    {
                        var first = group.First();
                        aggs.Add(new Aggregation
                        {
                            Keys = groupFields.Count == 0 ? null : groupFields.Distinct().ToDictionary(column => data.Fields[column], column => Output(first[column])),
                            Values = Aggregate(data, group.ToList(), values)
                        });
                    }
                }
            }
            return new SelectResponse { Aggs = aggs };
        }

        private async Task<IndexData> GetIndexAsync(string indexName)
        {
            if (!_options.CurrentValue.Indexes.TryGetValue(indexName, out IndexDefinition index))
            {
                throw new ObrevikApiException($"Index {indexName} does not exist");
            }
            if (index.Status == Status.disabled)
            {
                throw new ObrevikApiException($"Index {indexName} is disabled");
            }
            return await _dataStorage.GetOrAddAsync(indexName);
        }

        private static int FieldIndex(IndexData data, string field, string indexName)
        {
            // A null field name is treated like an unknown one and throws the same exception.
            int column = field == null ? -1 : data.Fields.IndexOf(field);
            if (column < 0)
            {
                throw new ObrevikApiException($"Field {field} does not exist in index {indexName}");
            }
            return column;
        }

        /// <summary>
        /// Filters are chained lazily as Where clauses; the caller's enumeration runs them.
        /// </summary>
        private static IEnumerable<object[]> Filtered(IndexData data, IEnumerable<Filter> filters, string indexName)
        {
            IEnumerable<object[]> rows = data.Rows;
            foreach (var filter in filters.Where(filter => filter != null))
            {
                int column = FieldIndex(data, filter.Field?.UniqueName, indexName);
                if (filter.Include != null)
                {
                    // Include keeps a row when its cell, as Output renders it, equals a member.
                    // Exclude then removes matching rows; one filter may apply both.
                    var include = filter.Include.Select(member => MemberValue(member.Member)).ToHashSet();
                    rows = rows.Where(row => include.Contains(Output(row[column])));
                }
                if (filter.Exclude != null)
                {
                    var exclude = filter.Exclude.Select(member => MemberValue(member.Member)).ToHashSet();
                    rows = rows.Where(row => !exclude.Contains(Output(row[column])));
                }
            }
            return rows;
        }

        private static Dictionary<string, Dictionary<string, object>> Aggregate(IndexData data, List<object[]> rows, List<(int column, string func)> values)
        {
            var result = new Dictionary<string, Dictionary<string, object>>();
            foreach (var (column, func) in values)
            {
                string field = data.Fields[column];
                if (!result.TryGetValue(field, out var funcs))
                {
                    funcs = result[field] = new Dictionary<string, object>();
                }
                // Count and distinctcount use every non-null cell. Sum, average, min and max use
                // only the cells whose Output is a double, so text in the column is ignored by
                // them.
                var cells = rows.Select(row => row[column]).Where(value => value != null).ToList();
                var numbers = cells.Select(value => Output(value)).OfType<double>().ToList();
                // With no numeric cells, sum gives 0 and average, min and max give null. The last
                // arm serves max, the only func left after the _aggregations check.
                funcs[func] = func switch
                {
                    "count" => cells.Count,
                    "distinctcount" => cells.Distinct().Count(),
                    "sum" => numbers.Sum(),
                    "average" => numbers.Count == 0 ? null : numbers.Average(),
                    "min" => numbers.Count == 0 ? null : numbers.Min(),
                    _ => numbers.Count == 0 ? null : (object)numbers.Max()
                };
            }
            return result;
        }

        /// <summary>
        /// A date goes out as Unix milliseconds, a number as a number.
        /// </summary>
        private static object Output(object value)
        {
            return value is DateTime date ? date.ToUnixTimestamp() : value;
        }

        private static object MemberValue(JsonElement member)
        {
            // Numbers become double, the type both sources produce for numeric cells. Every other
            // kind, including true, false and null, becomes null.
            return member.ValueKind switch
            {
                JsonValueKind.Number => member.GetDouble(),
                JsonValueKind.String => member.GetString(),
                _ => null
            };
        }

        private static string TypeName(ColumnType type)
        {
            // ColumnType.String gives "string", which is a key of _aggregations.
            return type.ToString().ToLowerInvariant();
        }
    }
}
