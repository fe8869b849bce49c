/*
 * Action filter that lets a request through only if its single ClientAdminHash header exactly
 * matches the contents of the admin/hashsum file next to the executable. Otherwise it sets a 403
 * result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Obrevik.DataServer.Attributes
{
    public class HashSumCheckActionFilter : ActionFilterAttribute
    {
        /// <summary>
        /// The path is resolved from the running executable's folder, not the working directory,
        /// and is computed when each filter instance is created.
        /// </summary>
        string HASH_SUM_FILE_PATH = Path.Combine(
            Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "admin/hashsum"
        );

        private readonly ILogger _logger;

        public HashSumCheckActionFilter(ILogger logger)
        {
            _logger = logger;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var headerValueFound = context.HttpContext.Request.Headers.TryGetValue(
                "ClientAdminHash", 
                out var headerValues
            );

            // A missing header and a header sent more than once are both rejected with 403.
            if (!headerValueFound || headerValues.Count > 1) {
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
                return;
            }
            
            string hashSumString = null;
            // The file is read on every request. The comparison is an exact string match, so any
            // trailing newline in the file must also be present in the header.
            using (StreamReader file = File.OpenText(HASH_SUM_FILE_PATH)) {
                hashSumString = file.ReadToEnd();
            }

            if (hashSumString != headerValues[0]) {
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
                return;
            }

            base.OnActionExecuting(context);
        }
    }
}
