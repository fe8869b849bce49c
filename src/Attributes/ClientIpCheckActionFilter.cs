/*
 * Lets an action run only for callers whose remote address equals an entry in a configured list.
 * Entries are compared as parsed IP addresses rather than as strings.
 */
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace Obrevik.DataServer.Attributes
{
    /// <summary>
    /// Refuses with 403 a request whose remote address is not in the ';'-separated safe list.
    /// </summary>
    public class ClientIpCheckActionFilter : ActionFilterAttribute
    {
        private readonly ILogger _logger;
        private readonly string _safeList;

        public ClientIpCheckActionFilter(string adminSafeList, ILogger logger)
        {
            _safeList = adminSafeList;
            _logger = logger;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            IPAddress remoteIp = context.HttpContext.Connection.RemoteIpAddress;
            // An IPv4 client on a dual-stack socket shows up as ::ffff:a.b.c.d; mapping it back
            // lets it match a plain IPv4 entry such as 10.0.0.1.
            if (remoteIp != null && remoteIp.IsIPv4MappedToIPv6)
            {
                remoteIp = remoteIp.MapToIPv4();
            }
            // Entries that fail to parse are skipped, and an unknown (null) remote address is
            // refused. Matching is by exact address equality, with no ranges or masks.
            bool allowed = remoteIp != null && _safeList.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(address => IPAddress.TryParse(address, out IPAddress safe) && safe.Equals(remoteIp));
            if (!allowed)
            {
                _logger.LogWarning($"Forbidden request from remote IP address: {remoteIp}");
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
                return;
            }
            base.OnActionExecuting(context);
        }
    }
}
