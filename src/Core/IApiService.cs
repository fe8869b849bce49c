/*
 * Contract for the three data requests: an index's field schema, the members of a field, and
 * aggregated data. Members and select requests also take a filter.
 */
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Fields;
using Obrevik.DataServer.Core.Models.Members;
using Obrevik.DataServer.Core.Models.Select;

namespace Obrevik.DataServer.Core
{
    public interface IApiService
    {
        Task<Schema> GetFieldsAsync(FieldsRequest request);
        Task<MembersResponse> GetMembersAsync(MembersRequest request, Filter filter);
        Task<SelectResponse> GetAggregatedDataAsync(SelectRequest request, Filter filter);
    }
}
