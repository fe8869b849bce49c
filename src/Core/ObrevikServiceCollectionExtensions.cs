/*
 * Registers the server's options and core services. ConfigureObrevikOptions binds
 * DataStorageOptions from its section and flattens every datasource's Indexes into one map by
 * index name. AddObrevikApi adds the generic logger, the shared data cache and the per-request API
 * service. AddReportSharing adds the report store with a fallback folder.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Core.DataStorages;
using Obrevik.DataServer.Core.Logger;
using Obrevik.DataServer.Core.Options;
using Obrevik.DataServer.Options;

namespace Obrevik.DataServer.Core
{
    public static class ObrevikServiceCollectionExtensions
    {
        /// <summary>
        /// Builds the runtime indexes from the config's DataSources. The options are configured
        /// by an action, so IOptionsMonitor keeps one instance that the admin API changes in place.
        /// </summary>
        public static IServiceCollection ConfigureObrevikOptions(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<DataStorages.DataStorageOptions>(configuration.GetSection("DataStorageOptions"));
            services.Configure<DatasourceOptions>(options =>
            {
                foreach (var dataSource in configuration.GetSection("DataSources").GetChildren())
                {
                    foreach (var indexSection in dataSource.GetSection("Indexes").GetChildren())
                    {
                        var index = indexSection.Get<IndexDefinition>() ?? new IndexDefinition();
                        // The datasource's Type, DatabaseType and ConnectionString overwrite any
                        // values of the same keys inside the index section.
                        index.Type = dataSource["Type"];
                        index.DatabaseType = dataSource["DatabaseType"];
                        index.ConnectionString = dataSource["ConnectionString"];
                        // Names share one map across all datasources: if two datasources both
                        // define "sales", the one enumerated later replaces the other.
                        options.Indexes[indexSection.Key] = index;
                    }
                }
            });
            return services;
        }

        public static IServiceCollection AddObrevikApi(this IServiceCollection services)
        {
            services.AddSingleton(typeof(IObrevikLogger<>), typeof(ObrevikLogger<>));
            // A singleton, so one cache and one load lock serve every request, while ApiService is
            // created once per request scope.
            services.AddSingleton<IDataStorage, DataStorages.DataStorage>();
            services.AddScoped<IApiService, ApiService>();
            return services;
        }

        public static IServiceCollection AddReportSharing(this IServiceCollection services, string folder)
        {
            // Uses a factory because the folder is a plain string, not a registered service.
            return services.AddSingleton<IReportSharingService>(serviceProvider =>
                new ReportSharingService(folder, serviceProvider.GetRequiredService<IOptionsMonitor<OptionsConfig>>()));
        }
    }
}
