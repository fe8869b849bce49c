/*
 * Lets several JSON input formatters, each with its own options, split the endpoints between them.
 * A formatter reads a request only when its endpoint carries JsonSettingsNameAttribute with the
 * formatter's own name.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Logging;
using Obrevik.DataServer.Attributes;

namespace Obrevik.DataServer.Extensions
{
    /// <summary>
    /// Reads the request bodies of endpoints marked [JsonSettingsName(name)] with the JsonOptions
    /// of that name.
    /// </summary>
    public class JsonSettingsInputFormatter : SystemTextJsonInputFormatter
    {
        private readonly string _settingsName;

        public JsonSettingsInputFormatter(string settingsName, JsonOptions options, ILogger<SystemTextJsonInputFormatter> logger)
            : base(options, logger)
        {
            _settingsName = settingsName;
        }

        public override bool CanRead(InputFormatterContext context)
        {
            var attribute = context.HttpContext.GetEndpoint()?.Metadata.GetMetadata<JsonSettingsNameAttribute>();
            // With no endpoint or no attribute, the name is null, which matches only a formatter
            // built with a null name.
            return attribute?.Name == _settingsName && base.CanRead(context);
        }
    }
}
