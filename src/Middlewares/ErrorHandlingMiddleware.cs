using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Logger;
using Obrevik.DataServer.UserStorage;
using Microsoft.AspNetCore.Http;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Obrevik.DataServer.Middlewares
{
    /// <summary>
    /// Catches whatever the rest of the pipeline throws and turns it into a JSON error response.
    /// </summary>
    public class ErrorHandlingMiddleware
    {
        private readonly IObrevikLogger<ErrorHandlingMiddleware> _logger;
        private readonly RequestDelegate _next;

        public ErrorHandlingMiddleware(IObrevikLogger<ErrorHandlingMiddleware> logger, RequestDelegate next)
        {
            _logger = logger;
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                // Once the response has started, status and content type can no longer be set, so
                // such an exception is left to the server.
                await _next(context);
            }
            catch (Exception ex) when (!context.Response.HasStarted)
            {
                await HandleExceptionAsync(context, ex);
            }
        }

        private Task HandleExceptionAsync(HttpContext context, Exception ex)
        {
            // The message is logged as an error and the stack trace separately as a warning.
            _logger.LogError(ex.Message);
            _logger.LogWarning(ex.StackTrace);

            var code = 500;
            string result;
            // Only ObrevikApiException maps to 400; server API and user setup errors keep 500 but
            // pass their message on.
            if(ex is ObrevikApiException)
            {
                code = 400;
                // Serializing the message gives a quoted JSON string.
                result = JsonSerializer.Serialize(ex.Message);
            }
            else if(ex is ObrevikServerApiException)
            {
                result = JsonSerializer.Serialize(ex.Message);
            }
            else if(ex is UserSetupException)
            {
                result = JsonSerializer.Serialize(ex.Message);
            }
            else
            {
                // Unknown errors send this fixed text so internal details stay hidden.
                result = JsonSerializer.Serialize("Internal server error");
            }

            context.Response.ContentType = "application/json";
            context.Response.StatusCode = code;

            return context.Response.WriteAsync(result);
        }
    }
}
