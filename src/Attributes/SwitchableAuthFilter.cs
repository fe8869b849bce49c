/*
 * Basic authentication filter that is active only when Security:Authorization:Enabled is true in
 * configuration. The attribute wrapper lets the filter be created through dependency injection.
 * The filter decodes the Basic header and checks the credentials with the user service. On failure
 * it answers with a 401 challenge.
 */
using System;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Obrevik.DataServer.Attributes
{
    public class SwitchableBasicAuthAttribute : TypeFilterAttribute
    {
        /// <summary>
        /// TypeFilterAttribute builds a SwitchableAuthFilter from the request's services, passing
        /// no extra constructor arguments.
        /// </summary>
        public SwitchableBasicAuthAttribute() : base(typeof(SwitchableAuthFilter))
        {
            Arguments = new object[] { };
        }
    }

    public class SwitchableAuthFilter : IAuthorizationFilter
    {
        public SwitchableAuthFilter()
        {
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var configuration = context.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
            // The flag is read from configuration on every request. A missing key binds to false,
            // and then every request passes without credentials.
            if (!configuration.GetSection("Security:Authorization:Enabled").Get<Boolean>()) {
                return;
            }
            
            try {
                string authHeader = context.HttpContext.Request.Headers["Authorization"];
                if (authHeader != null) {
                    var authHeaderVal = AuthenticationHeaderValue.Parse(authHeader);
                    if (authHeaderVal.Scheme.Equals(AuthenticationSchemes.Basic.ToString(), StringComparison.OrdinalIgnoreCase)) {
                        // The Base64 parameter decodes to "user:password". It is split at the
                        // first colon only, so "alice:a:b" yields user "alice" with password
                        // "a:b". A value with no colon fails the length check below.
                        var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authHeaderVal.Parameter ?? string.Empty)).Split(':', 2);
                        if (credentials.Length == 2 && IsAuthorized(context, credentials[0], credentials[1])) {
                            return;
                        }
                    }
                }
                // Reached for a missing header, a non-Basic scheme or rejected credentials.
                ReturnUnauthorizedResult(context);
            }
            catch (FormatException) {
                // Invalid Base64 or an unparsable header raises FormatException, which also
                // results in a 401.
                ReturnUnauthorizedResult(context);
            }
        }

        public bool IsAuthorized(AuthorizationFilterContext context, string username, string password)
        {
            var userService = context.HttpContext.RequestServices.GetRequiredService<IUserService>();
            // A null result from Authenticate means the username and password were rejected.
            if (userService.Authenticate(username, password) == null) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Setting context.Result ends the request at this filter. The WWW-Authenticate header
        /// tells the client to retry with Basic credentials.
        /// </summary>
        private void ReturnUnauthorizedResult(AuthorizationFilterContext context)
        {
            context.HttpContext.Response.ContentType = "application/json";
            context.HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.HttpContext.Response.Headers.Add("WWW-Authenticate", "Basic");
            context.Result = new JsonResult("Unauthorized access. Please verify login credentials.");
        }
    }
}
