/*
 * Registers the data server's services and builds its HTTP request pipeline for the ASP.NET Core
 * host. ConfigureServices runs first: it picks the run mode from the command line, then registers
 * CORS, HSTS, the bound options object, controllers, logging, session, user storage, action
 * filters and background services. Configure then orders the middleware (HSTS, routing, CORS,
 * authentication, authorization, session, error handling, custom headers, endpoints), hooks
 * startup and shutdown logging, and finally triggers cache prepopulation. Both methods test the
 * same HSTS condition, so the two checks must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Text.Json.Serialization;
using Obrevik.DataServer.ActionFilters;
using Obrevik.DataServer.Admin;
using Obrevik.DataServer.Attributes;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Extensions;
using Obrevik.DataServer.HostedServices;
using Obrevik.DataServer.Middlewares;
using Obrevik.DataServer.Models;
using Obrevik.DataServer.Options;
using Obrevik.DataServer.UserStorage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace Obrevik.DataServer
{
    public class Startup
    {
        /// <summary>
        /// Set at the top of ConfigureServices before anything reads it. The PathManager factory
        /// reads it later, when the singleton is first resolved, while the report-sharing path
        /// reads it at once.
        /// </summary>
        private RunMode _runMode;
        /// <summary>
        /// The policy name passed to AddPolicy and to UseCors; the two must match for the policy to
        /// apply.
        /// </summary>
        private readonly string _myAllowSpecificOrigins = "MyAllowSpecificOrigins";

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // The arguments include the program path. "--service" anywhere in them selects service
            // mode, and any other command line gives exe mode.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Contains("--service"))
            {
                _runMode = RunMode.service;
            }
            else
            {
                _runMode = RunMode.exe;
            }

            // The factory lambda captures _runMode, so it sees the value chosen above.
            services.AddSingleton<PathManager>(serviceProvider => new PathManager(_runMode));
            // CORS config
            services.AddCors(options =>
            {
                options.AddPolicy(
                  name: _myAllowSpecificOrigins,
                  builder =>
                  {
                      builder
                          .AllowAnyHeader()
                          .AllowAnyMethod();
                      // With no AllowOrigin key the policy falls back to "*". That wildcard cannot
                      // be combined with AllowCredentials, so credentials are allowed only for
                      // explicit origins.
                      if (Configuration.GetSection("Security:CORS:AllowOrigin").Exists())
                      {
                          string configValue = Configuration.GetSection("Security:CORS:AllowOrigin").Get<String>();
                          // Splitting into array -> Local config could provide a comma-separated list of local origins.
                          builder.WithOrigins(configValue.Split(','));
                      }
                      else
                      {
                          builder.WithOrigins("*");
                      }

                      // A missing Enabled key binds as false, so credentials need both
                      // authorization switched on and an explicit origin list.
                      if (Configuration.GetSection("Security:Authorization:Enabled").Get<bool>()
                          && Configuration.GetSection("Security:CORS:AllowOrigin").Exists())
                      {
                          builder.AllowCredentials();
                      }
                  });
            });

            // HSTS Middleware
            if (Configuration.GetSection("HTTPS:Enabled").Get<Boolean>() && Configuration.GetSection("Security:HSTS").Exists())
            {
                // HSTS is registered only when HTTPS is enabled and a Security:HSTS section
                // exists; Configure repeats the same test before calling UseHsts.
                services.AddHsts(options =>
                {
                    options.Preload = Configuration.GetSection("Security:HSTS:Preload").Get<Boolean>();
                    options.IncludeSubDomains = Configuration.GetSection("Security:HSTS:IncludeSubDomains").Get<Boolean>();
                    if (Configuration.GetSection("Security:HSTS:MaxAge").Exists())
                    {
                        // MaxAge is read as milliseconds, e.g. 31536000000 gives 365 days. Without
                        // the key the HSTS default max age applies.
                        long ms = Configuration.GetSection("Security:HSTS:MaxAge").Get<long>();
                        options.MaxAge = TimeSpan.FromMilliseconds(ms);
                    }
                });
            }

            //options
            services.Configure<OptionsConfig>(options =>
            {
                // This lambda runs when the options are first requested. Each property is
                // overwritten with whatever its section binds to.
                options.DataStorageOptions = Configuration.GetSection("DataStorageOptions").Get<DataStorageOptions>();
                options.HTTPS = Configuration.GetSection("HTTPS").Get<HTTPSOptions>();
                options.Security = Configuration.GetSection("Security").Get<SecurityOptions>();
                options.ReportSharingOptions = Configuration.GetSection("ReportSharingOptions").Get<ReportSharingOptions>();
                options.AdminSafeList = Configuration.GetSection("AdminSafeList").Get<String>();
                options.Port = Configuration.GetSection("Port").Get<Int32>();
                options.LoggerMinLevel = Configuration.GetSection("LoggerMinLevel").Get<string>();
                // The list is rebuilt from scratch, so sources never accumulate across runs of
                // this lambda.
                options.DataSources = new List<DatasourceTypeOptions>();
                // Each child's Type string picks the concrete options class, so type-specific
                // fields get bound. For example, Type "csv" binds CsvDatasourceTypeOptions. The
                // match is case-sensitive: "CSV" or a missing Type falls through to the base
                // class, which binds only the base fields.
                var dataSources = Configuration.GetSection("DataSources").GetChildren();
                foreach (var dataSource in dataSources)
                {
                    if (dataSource.GetSection("Type").Get<String>() == "json")
                    {
                        JsonDatasourceTypeOptions optionsForSource = dataSource.Get<JsonDatasourceTypeOptions>();
                        options.DataSources.Add(optionsForSource);
                    }
                    else if (dataSource.GetSection("Type").Get<String>() == "csv")
                    {
                        CsvDatasourceTypeOptions optionsForSource = dataSource.Get<CsvDatasourceTypeOptions>();
                        options.DataSources.Add(optionsForSource);
                    }
                    else if (dataSource.GetSection("Type").Get<String>() == "database")
                    {
                        DatabaseDatasourceTypeOptions optionsForSource = dataSource.Get<DatabaseDatasourceTypeOptions>();
                        options.DataSources.Add(optionsForSource);
                    }
                    else
                    {
                        DatasourceTypeOptions optionsForSource = dataSource.Get<DatasourceTypeOptions>();
                        options.DataSources.Add(optionsForSource);
                    }
                }
            });

            services.AddScoped<IConfigSerializationService, ConfigSerializationService>();

            services.ConfigureObrevikOptions(Configuration);
            services.AddObrevikApi();
            // Reports live in a "reports" folder under ProgramDataPath for the current run mode. A
            // separate PathManager is built here because the container's singleton cannot be
            // resolved while services are still being registered.
            services.AddReportSharing(System.IO.Path.Combine(new PathManager(_runMode).ProgramDataPath, "reports"));
            services.AddSingleton<IBackgroundTaskQueue, BackgroundTaskQueue>();

            services.AddScoped<IPrepopulatingService, ObrevikPrepopulatingCacheService>();

            // The default JSON options omit null properties. The named "admin" options write enums
            // as camelCase strings and still accept integer enum values on input.
            services.AddControllers().AddJsonOptions(options =>
            {
                options.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            }).AddJsonOptions("admin", options =>
            {
                options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase, true));
            });

            //Action filters
            services.AddScoped<CubeActionFilter>();
            services.AddScoped<ReportActionFilter>();

            // Logging configuration
            services.AddLogging(loggingBuilder =>
            {
                // Removing the default providers leaves NLog as the only log output.
                loggingBuilder.ClearProviders();
                loggingBuilder.AddNLog();
            });

            // CookieSession Configuration
            services.AddDistributedMemoryCache();
            // Session data is held in the in-process distributed memory cache, so it is lost on
            // restart.
            services.AddSession(options =>
            {
                // A session expires after 10 seconds without a request.
                options.IdleTimeout = TimeSpan.FromSeconds(10);
                options.Cookie.HttpOnly = true;
                options.Cookie.IsEssential = true;
            });

            // User storage config
            services.AddScoped<IUserService, UserService>();
            services.AddUserStorage();

            services.AddSingleton<MonitorUserUpdateService>();

            //Report expiration checker 
            services.AddSingleton<ReportExpirationCheckerService>();
            services.AddSingleton<ISessionRequestPoolProvider, SessionRequestPoolProvider>();

            // Attribute filter services
            services.AddScoped(container =>
            {
                var loggerFactory = container.GetRequiredService<ILoggerFactory>();
                var logger = loggerFactory.CreateLogger<ClientIpCheckActionFilter>();
                // Falls back to the loopback list when the key is absent, the same value as the
                // OptionsConfig default.
                string adminSafeList = Configuration["AdminSafeList"] ?? "127.0.0.1;::1";
                return new ClientIpCheckActionFilter(adminSafeList, logger);
            });

            services.AddScoped(container =>
            {
                var loggerFactory = container.GetRequiredService<ILoggerFactory>();
                var logger = loggerFactory.CreateLogger<HashSumCheckActionFilter>();
                return new HashSumCheckActionFilter(logger);
            });

            //Admin Panel related services
            services.AddObrevikAdminServices();

            // The hosted service starts with the host and runs alongside request handling.
            services.AddHostedService<BackgroundIndexLoadingService>();
        }

        /// <summary>
        /// The host calls this after ConfigureServices and resolves the extra parameters from the
        /// container.
        /// </summary>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env,
            IHostApplicationLifetime applicationLifetime,
            IPrepopulatingService prepopulatingService,
            Obrevik.DataServer.Core.Logger.IObrevikLogger<Startup> logger)
        {
            if (Configuration.GetSection("HTTPS:Enabled").Get<Boolean>() && Configuration.GetSection("Security:HSTS").Exists())
            {
                app.UseHsts();
            }

            // UseCors sits after UseRouting and before authentication, authorization and
            // endpoints, so that preflight requests are answered by the named policy before any
            // auth check.
            app.UseRouting();
            // Assiging CORS policy for all services.
            app.UseCors(_myAllowSpecificOrigins);
            app.UseAuthentication();
            app.UseAuthorization();

            // Runs once the server is listening. It logs the version and the first bound address,
            // then sets the shared ApplicationStarted flag.
            applicationLifetime.ApplicationStarted.Register(() =>
            {
                var version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
                logger.LogInformation($"Obrevik Data Server v. {version.Major}.{version.Minor}.{version.Build}");
                // First() throws if the server reports no addresses.
                var serverAddress = app.ServerFeatures.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>().Addresses.First();
                serverAddress = System.Text.RegularExpressions.Regex.Replace(serverAddress, @"\[::\]", "localhost");
                logger.LogInformation($"Obrevik Data Server is now listening on: {serverAddress}");
                logger.LogInformation($"Application started. Press Ctrl+C to shut down");
                logger.LogInformation($"Hosting environment: {env.EnvironmentName}");
                logger.LogInformation($"Content root path: {env.ContentRootPath}");
                GeneralInformationModel infoModel = GeneralInformationModel.GetInstance();
                infoModel.ApplicationStarted = true;
            });

            // Flushing lets buffered NLog messages reach their targets before the process exits.
            applicationLifetime.ApplicationStopped.Register(() =>
            {
                NLog.LogManager.GetLogger("Obrevik.DataServer.Program").Debug("Application is shutting down");
                NLog.LogManager.Flush();
            });

            // Cookie session configuration
            app.UseSession();
            //When app doesn't find route, this middleware processes it
            app.UseMiddleware<ErrorHandlingMiddleware>();

            // The existence check runs once at startup, while the middleware re-reads the section
            // on every request.
            if (Configuration.GetSection("Security:Headers").Exists())
            {
                app.Use(async (context, next) =>
                {
                    Dictionary<string, string> headers = Configuration.GetSection("Security:Headers").Get<Dictionary<string, string>>();
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        // The headers are added before the next middleware runs, while the
                        // response has not started.
                        context.Response.Headers.Add(header.Key, header.Value);
                    }
                    await next.Invoke();
                });
            }
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
            // Runs synchronously at the end of pipeline setup, before ApplicationStarted fires.
            prepopulatingService.Prepopulate();
        }
    }
}
