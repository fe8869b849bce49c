/*
 * Registers the command line entry points with dependency injection. ConfigureCLI resolves both of
 * them and calls their setup methods, server first and then users setup. Both must have been
 * registered beforehand, because GetService returns null for a missing service and the call on it
 * would then throw.
 */
using Obrevik.DataServer.UserStorage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Obrevik.DataServer
{
    public static class ServiceCollectionExtenisons
    {
        public static IServiceCollection AddServerCLI(this IServiceCollection services) 
        {
            return services.AddSingleton<ServerCLI>();
        }

        public static IServiceCollection AddUsersSetupCLI(this IServiceCollection services) 
        {
            // The users setup registration also brings in user storage and a scoped IUserService.
            return services.AddSingleton<UsersSetupCLI>()
                .AddUserStorage()
                .AddScoped<IUserService, UserService>();
        }

        public static ServiceProvider ConfigureCLI(this ServiceProvider serviceProvider) {
            serviceProvider.GetService<ServerCLI>().ConfigureServer();
            serviceProvider.GetService<UsersSetupCLI>().ConfigureUsersSetup();
            return serviceProvider;
        }
    }
}
