/*
 * Admin endpoints under admin/users list, create, update and delete users through the injected
 * user service. The client IP check filter runs before each action. Listing builds a ClientUser
 * from each stored username and serializes it with null properties left out. The add, update and
 * delete actions pass the username, and the password where it applies, straight to the service.
 * They return 200 without inspecting anything the service returns.
 */
#nullable enable
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Models;
using Obrevik.DataServer.Utils;
using Obrevik.DataServer.Core.DataStorage.Sources;
using Obrevik.DataServer.Core.DataStorage;
using Obrevik.DataServer.Core.Logger;
using Obrevik.DataServer.Attributes;
using Microsoft.Extensions.Primitives;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace Obrevik.DataServer.Admin.Controllers
{
    [ServiceFilter(typeof(ClientIpCheckActionFilter))]
    [Route("admin/[controller]")]
    [JsonSettingsName("admin")]
    [ApiController]
    public class UsersController : ControllerBase
    {
        private readonly IUserService _userService;
        /// <summary>
        /// WhenWritingNull drops null properties from each listed ClientUser in the JSON.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;

        public UsersController(IUserService userService)
        {
            this._userService = userService;

            this._jsonSerializerOptions = new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
        }

        [Route("")]
        [HttpGet]
        public IActionResult GetConfig()
        {
            // The list is built from usernames alone, so only what the username constructor sets
            // appears in the response.
            List<string> usernames = _userService.GetAllUsernames();
            List<ClientUser> users = new List<ClientUser>();
            foreach(var username in usernames) {
                users.Add(new ClientUser(username));
            }
            return new JsonResult(users, _jsonSerializerOptions);
        }

        [Route("add")]
        [HttpPost]
        public IActionResult AddUser(ClientUser user)
        {
            _userService.CreateUser(user.Username, user.Password);
            return new OkResult();
        }

        [Route("update")]
        [HttpPut]
        public IActionResult UpdateUser(ClientUser user) 
        {
            _userService.UpdateUser(user.Username, user.Password);
            return new OkResult();
        }

        [Route("delete")]
        [HttpDelete]
        public IActionResult DeleteUser(ClientUser user)
        {
            // Only the username from the request body is used to pick the user to delete.
            _userService.DeleteUser(user.Username);
            return new OkResult();
        }
    }
}
