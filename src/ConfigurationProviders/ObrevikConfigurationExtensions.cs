using System;
using Microsoft.Extensions.Configuration;

namespace Obrevik.DataServer.ConfigurationProviders
{
    /// <summary>
    /// Extension method that adds an ObrevikConfigurationSource for the given file to a
    /// configuration builder. It throws if the builder is null or the path is null or empty.
    /// </summary>
    public static class ObrevikConfigurationExtensions
    {
        public static IConfigurationBuilder AddObrevikConfig(this IConfigurationBuilder builder, string filePath)
        {
            if (builder == null) {
                throw new ArgumentNullException("builder");
            }

            if (String.IsNullOrEmpty(filePath)) {
                throw new ArgumentNullException("filePath");
            }

            return builder.Add(new ObrevikConfigurationSource(filePath));
        }
    }
}
