using Microsoft.AspNetCore.Mvc.Filters;

namespace Obrevik.DataServer.ActionFilters
{
    /// <summary>
    /// Named by the data controllers; it adds no rule of its own.
    /// </summary>
    public class CubeActionFilter : ActionFilterAttribute
    {
    }
}
