/*
 * Builds a dependency injection container with NLog as the logging provider and the server and
 * user-setup command-line parts registered. It then takes the shared CommandLineApplication, sets
 * its name, description and help flags, and runs it with the process arguments.
 */
using Obrevik.DataServer;
using Obrevik.DataServer.Core.Logger;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace Obrevik.DataServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var services = new ServiceCollection()
                .AddLogging(loggingBuilder =>
                {
                    // Removes the default logging providers before adding NLog.
                    loggingBuilder.ClearProviders();
                    loggingBuilder.AddNLog();
                })
                .AddSingleton<CommandLineApplication>()
                .AddServerCLI()
                .AddUsersSetupCLI()
                .BuildServiceProvider()
                .ConfigureCLI();

            var app = services.GetService<CommandLineApplication>();
            app.Name = "obrevik-data-server";
            app.Description = "Obrevik Data Server";
            app.HelpOption("-?|-h|--help");
            // Parses the arguments and runs the matching command that was registered while
            // configuring the CLI.
            app.Execute(args);
        }
    }
}
