/*
 * Gates its actions behind a runtime switch. Before each action it reads ReportSharingOptions from
 * the options monitor's current value, so a configuration change applies to the next request
 * without a restart.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Options;

namespace Obrevik.DataServer.ActionFilters
{
    /// <summary>
    /// The report endpoints answer 404 unless ReportSharingOptions.EndpointEnabled is true.
    /// </summary>
    public class ReportActionFilter : ActionFilterAttribute
    {
        private readonly IOptionsMonitor<OptionsConfig> _options;

        public ReportActionFilter(IOptionsMonitor<OptionsConfig> options)
        {
            _options = options;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // A missing ReportSharingOptions section counts as off, and so does a null flag.
            if (_options.CurrentValue.ReportSharingOptions?.EndpointEnabled != true)
            {
                // Setting Result ends the pipeline here, so the action method never runs.
                context.Result = new NotFoundResult();
                return;
            }
            base.OnActionExecuting(context);
        }
    }
}
