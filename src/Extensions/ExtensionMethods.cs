using Obrevik.DataServer.Models;
using Microsoft.AspNetCore.Mvc;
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
        /// Sets up JsonOptions under a named options instance rather than the default one, so only
        /// code that asks for settingsName sees it.
        /// </summary>
        public static IMvcBuilder AddJsonOptions(this IMvcBuilder builder, string settingsName, Action<JsonOptions> configure)
        {
            ArgumentNullException.ThrowIfNull(builder, nameof(builder));
            ArgumentNullException.ThrowIfNull(configure, nameof(configure));
            builder.Services.Configure(settingsName, configure);
            return builder;
        }
    }
}
