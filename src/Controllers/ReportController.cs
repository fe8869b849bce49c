/*
 * Saves and loads shared reports through IReportSharingService. /save accepts a report only when
 * the x-obrevik header matches a signature of the report's JSON, then returns the id that Save
 * produces. /load returns the report stored under the posted string, or throws ObrevikApiException
 * when Load gives null. The secret used for checking signatures is read once when the controller
 * is built.
 */
using System;
using System.Text.Encodings.Web;
using System.Text;
using System.Text.Json;
using Obrevik.DataServer.ActionFilters;
using Obrevik.DataServer.Attributes;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Obrevik.DataServer.Options;
using System.Security.Cryptography;

namespace Obrevik.DataServer.Controllers;

[ServiceFilter(typeof(CubeActionFilter))]
[ServiceFilter(typeof(ReportActionFilter))]
[SwitchableBasicAuth]
[ApiController]
public class ReportController : ControllerBase
{ 
    private readonly IReportSharingService _reportSharingService;
    /// <summary>
    /// Taken from CurrentValue in the constructor, so this instance does not see later option
    /// changes. It is null when ReportSharingOptions is absent.
    /// </summary>
    private string api_secret;

    public ReportController(IReportSharingService reportSharingService, IOptionsMonitor<OptionsConfig> options)
    {
        _reportSharingService = reportSharingService;
        api_secret = options.CurrentValue.ReportSharingOptions?.ApiSecret;
    }

    [Route("/save")]
    [HttpPost]
    public IActionResult SaveReport([FromBody] JsonElement report)
    {        
        // A missing header leaves signature empty, which the count check below turns into 400, as
        // does a server with no ApiSecret set.
        HttpContext.Request.Headers.TryGetValue("x-obrevik", out StringValues signature);

        if (signature.Count == 0 || String.IsNullOrEmpty(api_secret))
        {
            HttpContext.Response.StatusCode = 400;
            return new BadRequestResult();
        }

        // The signature is a Base64 HMAC-SHA1 of the report's JSON, keyed with
        // ReportSharingOptions.ApiSecret as UTF-8.
        using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(api_secret)))
        {
            String jsonString = JsonSerializer.Serialize(report, new JsonSerializerOptions() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

            Byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(jsonString));
            String encodedHash = Convert.ToBase64String(hash);

            // StringValues.ToString joins several header values with commas, so a request that
            // sends x-obrevik twice fails this match.
            if (encodedHash != signature.ToString())
            {
                return new BadRequestResult();
            }
        }

        var reportId = _reportSharingService.Save(report);

        return new JsonResult(reportId);
    }

    [Route("/load")]
    [HttpPost]
    public IActionResult LoadReport([FromBody] string hash)
    {
        // The body must be a JSON string, e.g. "abc123". A null result from Load means no report
        // is stored under that key.
        var report = _reportSharingService.Load(hash);

        if (report != null)
        {
            return new JsonResult(report);
        }

        throw new ObrevikApiException("Report was not found");
    }
}
