using Obrevik.DataServer.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Obrevik.DataServer.Extensions
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Changes the given object in place and returns the same object.
        /// </summary>
        public static ClientUser WithoutPassword(this ClientUser user)
        {
            user.Password = null;
            return user;
        }

        /// <summary>
        /// Sets up JsonOptions under a named options instance rather than the default one, and an
        /// input formatter that reads with it the bodies of endpoints marked with that settingsName.
        /// </summary>
        public static IMvcBuilder AddJsonOptions(this IMvcBuilder builder, string settingsName, Action<JsonOptions> configure)
        {
            ArgumentNullException.ThrowIfNull(builder, nameof(builder));
            ArgumentNullException.ThrowIfNull(configure, nameof(configure));
            builder.Services.Configure(settingsName, configure);
            builder.Services.AddOptions<MvcOptions>().Configure<IOptionsMonitor<JsonOptions>, ILoggerFactory>((mvcOptions, jsonOptions, loggerFactory) =>
                mvcOptions.InputFormatters.Insert(0, new JsonSettingsInputFormatter(settingsName, jsonOptions.Get(settingsName),
                    loggerFactory.CreateLogger<SystemTextJsonInputFormatter>())));
            return builder;
        }
    }
}
