/*
 * Serves the admin route admin/session, which returns the session request pool as JSON. The client
 * IP check filter runs before the action. The action serializes the queue it gets from the
 * injected pool provider without copying or filtering it.
 */
#nullable enable
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Models;
using Obrevik.DataServer.Utils;
using Obrevik.DataServer.Core.DataStorage.Sources;
using Obrevik.DataServer.Core.DataStorage;
using Obrevik.DataServer.Core.Logger;
using Obrevik.DataServer.Attributes;
using Microsoft.Extensions.Primitives;

namespace Obrevik.DataServer.Admin.Controllers
{
    [ServiceFilter(typeof(ClientIpCheckActionFilter))]
    [Route("admin/[controller]")]
    [JsonSettingsName("admin")]
    [ApiController]
    public class SessionController : ControllerBase
    {
        private readonly ISessionRequestPoolProvider _sessionRequstPool;

        public SessionController(ISessionRequestPoolProvider sessionRequstPool)
        {
            this._sessionRequstPool = sessionRequstPool;
        }

        [Route("")]
        [HttpGet]
        public IActionResult GetPool()
        {
            // The pool is a live concurrent queue, so the response lists whatever requests are
            // queued while it is being serialized.
            ConcurrentQueue<SessionRequestModel> pool = _sessionRequstPool.SessionPool;
            return new JsonResult(pool);
        }
    }
}
