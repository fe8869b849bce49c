/*
 * Exposes the data-server HTTP endpoints. GET / returns a plain-text status line and POST
 * /handshake returns the fixed API version. POST /fields, /members and /select check that the
 * body's Type matches the route and that Index is set, then hand the request to IApiService. Every
 * POST records itself in the session request pool with the client's IPv4 string, the route, the
 * start time as a Unix timestamp, the elapsed milliseconds and the index. A validation failure or
 * a throwing service call leaves the method before AddRequest, so such requests are never
 * recorded.
 */
using Obrevik.DataServer.ActionFilters;
using Obrevik.DataServer.Attributes;
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Obrevik.DataServer.Core.Models.Members;
using Obrevik.DataServer.Core.Models.Select;
using Obrevik.DataServer.Models;
using System.Reflection;
using Obrevik.DataServer.Extensions;

namespace Obrevik.DataServer.Controllers
{
    [ServiceFilter(typeof(CubeActionFilter))]
    [SwitchableBasicAuth]
    [ApiController]
    public class CubeController : ControllerBase
    {
        /// <summary>
        /// Sent verbatim by /handshake. It does not depend on the assembly version that GET /
        /// prints.
        /// </summary>
        private const string API_VERSION = "2.8.22";
        private readonly IApiService _apiService;
        private readonly ISessionRequestPoolProvider _sessionRequestPool;
        private readonly ILogger<CubeController> _logger;

        public CubeController(ILogger<CubeController> logger, IApiService apiService, 
            ISessionRequestPoolProvider sessionRequestPool)
        {
            _apiService = apiService;
            _sessionRequestPool = sessionRequestPool;
            _logger = logger;
        }

        [Route("/")]
        [HttpGet]
        public string Index()
        {
            Version? assemblyVersion = Assembly.GetEntryAssembly()!.GetName().Version!;

            string result = $"Obrevik Data Server (v. {assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}) is up and running\r\n\r\n";
            result += $"URL: {this.HttpContext.Request.Scheme}://{this.HttpContext.Request.Host}";

            return result;
        }

        [Route("/handshake")]
        [HttpPost]
        public IActionResult Handshake([FromBody] object request)
        {
            // Timing starts after model binding and ends before serialization, so the recorded
            // span covers only building the anonymous object.
            DateTime initialTime = DateTime.Now;

            var response = new { Version = API_VERSION };

            double timeSpan = (DateTime.Now - initialTime).TotalMilliseconds;
            _sessionRequestPool.AddRequest(new SessionRequestModel(
                HttpContext.Connection.RemoteIpAddress!.MapToIPv4().ToString(),
                "/handshake",
                initialTime.ToUnixTimestamp(),
                timeSpan,
                null));

            return new JsonResult(response);
        }

        [Route("/fields")]
        [HttpPost]
        public async Task<IActionResult> PostFields([FromBody] FieldsRequest request)
        {
            DateTime initialTime = DateTime.Now;

            // Type must match the endpoint, so a members or select body posted to /fields is
            // rejected before the service is called.
            if (request.Type != RequestType.fields)
            {
                throw new Core.Exceptions.ObrevikApiException("Incorrect request for this endpoint.");
            }

            if (request.Index is null)
            {
                throw new Core.Exceptions.ObrevikApiException("Index property is missing.");
            }

            Core.Models.Fields.Schema response = await _apiService.GetFieldsAsync(request);

            // Measured after the awaited service call, so the duration includes the time spent
            // fetching the schema.
            double timeSpan = (DateTime.Now - initialTime).TotalMilliseconds;
            _sessionRequestPool.AddRequest(new SessionRequestModel(
                HttpContext.Connection.RemoteIpAddress!.MapToIPv4().ToString(),
                "/fields",
                initialTime.ToUnixTimestamp(),
                timeSpan,
                request.Index));

            return new JsonResult(response);
        }

        [Route("/members")]
        [HttpPost]
        public async Task<IActionResult> PostMembers([FromBody] MembersRequest request)
        {
            DateTime initialTime = DateTime.Now;

            if (request.Type != RequestType.members)
            {
                throw new Core.Exceptions.ObrevikApiException("Incorrect request for this endpoint.");
            }

            if (request.Index is null)
            {
                throw new Core.Exceptions.ObrevikApiException("Index property is missing.");
            }

            // Called with null as the second argument, as /select also does.
            MembersResponse response = await _apiService.GetMembersAsync(request, null);

            double timeSpan = (DateTime.Now - initialTime).TotalMilliseconds;
            _sessionRequestPool.AddRequest(new SessionRequestModel(
                HttpContext.Connection.RemoteIpAddress!.MapToIPv4().ToString(),
                "/members",
                initialTime.ToUnixTimestamp(),
                timeSpan,
                request.Index));

            return new JsonResult(response);
        }

        [Route("/select")]
        [HttpPost]
        public async Task<IActionResult> PostSelect([FromBody] SelectRequest request)
        {
            DateTime initialTime = DateTime.Now;

            if (request.Type != RequestType.select)
            {
                throw new Core.Exceptions.ObrevikApiException("Incorrect request for this endpoint.");
            }

            if (request.Index is null)
            {
                throw new Core.Exceptions.ObrevikApiException("Index property is missing.");
            }

            SelectResponse response = await _apiService.GetAggregatedDataAsync(request, null);

            // Covers the whole aggregation call. If that call throws, this line and the pool entry
            // are skipped.
            double timeSpan = (DateTime.Now - initialTime).TotalMilliseconds;
            _sessionRequestPool.AddRequest(new SessionRequestModel(
                HttpContext.Connection.RemoteIpAddress!.MapToIPv4().ToString(),
                "/select",
                initialTime.ToUnixTimestamp(),
                timeSpan,
                request.Index));

            return new JsonResult(response);
        }
    }
}
