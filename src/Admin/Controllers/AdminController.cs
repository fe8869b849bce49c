/*
 * Serves GET /admin: it deletes the old config file and the fatal log file under the program data
 * path when each exists, then returns the shared GeneralInformationModel instance as JSON. Each
 * request runs through the filter resolved from dependency injection.
 */
using Obrevik.DataServer.Attributes;
using Obrevik.DataServer.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.IO;

namespace Obrevik.DataServer.Admin.Controllers
{
    [ServiceFilter(typeof(ClientIpCheckActionFilter))]
    [Route("admin")]
    [JsonSettingsName("admin")]
    [ApiController]
    public class AdminController : ControllerBase
    {
        private readonly PathManager _pathManager;
        private readonly ILogger<AdminController> _logger;

        public AdminController(PathManager pathManager, ILogger<AdminController> logger)
        {
            _pathManager = pathManager;
            _logger = logger;
        }

        [Route("")]
        [HttpGet]
        public IActionResult Index()
        {
            _logger.LogDebug("/admin request called");

            string oldConfigPath = Path.Combine(_pathManager.ProgramDataPath, "obrevik-config.old");

            // The Exists check lets a missing file be skipped without the debug message. The two
            // deletions are independent of each other.
            if (System.IO.File.Exists(oldConfigPath))
            {
                System.IO.File.Delete(oldConfigPath);
                _logger.LogDebug("Old config deleted");
            }

            string fatalLogsPath = Path.Combine(_pathManager.ProgramDataPath, "logs/fmlogfatal.log");

            if (System.IO.File.Exists(fatalLogsPath))
            {
                System.IO.File.Delete(fatalLogsPath);
                _logger.LogDebug("Fatal logs file deleted");
            }

            // The same instance is returned on every call, so the response shows its current
            // state.
            return new JsonResult(GeneralInformationModel.GetInstance());
        }
    }
}
