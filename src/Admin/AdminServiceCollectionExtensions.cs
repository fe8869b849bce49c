/*
 * Registers the admin services as singletons, so every consumer shares one IndexService and one
 * RecentLogManager for the life of the process.
 */
using Microsoft.Extensions.DependencyInjection;
using Obrevik.DataServer.Admin.IndexServices;
using Obrevik.DataServer.Utils;

namespace Obrevik.DataServer.Admin
{
    public static class AdminServiceCollectionExtensions
    {
        public static IServiceCollection AddObrevikAdminServices(this IServiceCollection services)
        {
            services.AddSingleton<IndexService>();
            services.AddSingleton<RecentLogManager>();
            return services;
        }
    }
}
