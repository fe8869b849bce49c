/*
 * Builds and starts the data server's generic host from command line options, swapping in a
 * pending configuration file and rolling it back when startup fails. ConfigureServer registers the
 * options and an execute callback; the callback picks the run mode, ensures the program data
 * folder exists and calls BuildAndRunHost, which uses CreateHostBuilder to set up NLog, resolve
 * the configuration and configure Kestrel. The _pathManager and _defaultConfigFilename fields are
 * shared by all these steps. _pathManager is assigned only inside the callback, so
 * CreateHostBuilder and the backup and restore helpers can run only after it has been set.
 */
using System;
using Microsoft.AspNetCore;
using Microsoft.Extensions.CommandLineUtils;
using System.Diagnostics;
using Obrevik.DataServer.ConfigurationProviders;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System.IO;
using System.Collections.Generic;
using NLog;
using NLog.Targets.Wrappers;
using Obrevik.DataServer.HostedServices;
using NLog.Config;
using Obrevik.DataServer.Properties;
using Obrevik.DataServer.Options;
using Microsoft.Extensions.DependencyInjection;
using Obrevik.DataServer.UserStorage;
using Microsoft.Extensions.Options;
using Obrevik.DataServer.Admin;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using System.Text.Json;
using Obrevik.DataServer.Models;

namespace Obrevik.DataServer
{
    /// <summary>
    /// Main server class responsible for server setup and configuration.
    /// </summary>
    public class ServerCLI
    {
        /// <summary>
        /// Null until the execute callback picks exe or service mode. Every root, program data and
        /// log path in this class is taken from it.
        /// </summary>
        PathManager _pathManager;
        readonly CommandLineApplication app;
        /// <summary>
        /// Overwritten by the -s value in the execute callback, and again in CreateHostBuilder from
        /// the resolved "settings" key.
        /// </summary>
        string _defaultConfigFilename = "obrevik-config.json";
        readonly string _defaultTempConfigFilename = "obrevik-config.temp.json";

        // Settings mapping of CLI arguments and NET Core Kestrel configurations
        Dictionary<string, string> DEFAULTS = new ()
        {
            {
                "settings", "obrevik-config.json"
            },
            {
                "port", "9500"
            }
        };

        /// <summary>
        /// Translates the short switches that the execute callback forwards into configuration
        /// keys. Because AddCommandLine is added after the in-memory DEFAULTS, a value given here
        /// replaces the default. For example, "-p 8080" sets "port" to 8080 instead of 9500.
        /// </summary>
        readonly Dictionary<string, string> ARGS_MAPPING = new()
        {
            
            { "-s", "settings" },
            { "-p", "port" }
        };

        /// <param name="app">Parsed command line arguments.</param>
        public ServerCLI(CommandLineApplication app)
        {
            this.app = app;
        }

        /// <summary>
        /// Configures and builds WebHost.
        /// </summary>
        public void ConfigureServer()
        {
            // These options are only declared here; their values are read later, when
            // CommandLineApplication runs the OnExecute callback. ConfigureServer therefore has to
            // be called before the application is executed.
            CommandOption settings = app.Option("-s|--settings <settings>", "Path to configuration file", CommandOptionType.SingleValue);
            CommandOption port = app.Option("-p|--port <port>", "Port on which server will run", CommandOptionType.SingleValue);
            CommandOption runType = app.Option("--service", "Specify if app is running as service", CommandOptionType.NoValue);

            app.OnExecute(() =>
             {
                 try
                 {
                     // The parsed options are turned back into short-form pairs for
                     // AddCommandLine. For example, "--port 8080" becomes ["-p", "8080"].
                     // --service is not forwarded; it only selects the run mode.
                     var args = new List<string>();
                     if (settings.HasValue())
                     {
                         args.Add("-s");
                         args.Add(settings.Value());
                         // The field is set here so that BackUpCurrentConfig, which runs before
                         // CreateHostBuilder, already works with the chosen file name.
                         _defaultConfigFilename = settings.Value();
                     }
                     if (port.HasValue())
                     {
                         args.Add("-p");
                         args.Add(port.Value());
                     }
                     if (runType.HasValue())
                     {
                         _pathManager = new PathManager(RunMode.service);
                     }
                     else
                     {
                         _pathManager = new PathManager(RunMode.exe);
                     }
                     // The temp configuration, the backups and the log files are all placed under
                     // this folder.
                     DirectoryInfo programData = new(_pathManager.ProgramDataPath);
                     if (!programData.Exists)
                     {
                         programData.Create();
                     }
                     
                     // A temp configuration in program data is a pending change. It is moved into
                     // place before the first start and rolled back if that start fails.
                     var tempConfigPath = System.IO.Path.Combine(_pathManager.ProgramDataPath, _defaultTempConfigFilename);
                     if (File.Exists(tempConfigPath))
                     {
                         BackUpCurrentConfig();
                         try
                         {
                             BuildAndRunHost(args);
                         }
                         catch (Exception ex)
                         {
                             // ApplicationStarted separates a failure during startup from one
                             // after the host was running. Only a startup failure triggers the
                             // rollback. A later failure is rethrown to the outer handler, which
                             // logs it and ends the callback.
                             GeneralInformationModel model = GeneralInformationModel.GetInstance();
                             if (model.ApplicationStarted)
                             {
                                 throw;
                             }
                             model.ErrorMessage = ex.Message;
                             model.IsErrorOccuredOnStart = true;
                             NLog.ILogger logger = LogManager.GetLogger("Obrevik.DataServer.Program");
                             logger.Fatal($"{ex.Message} {Environment.NewLine} {Environment.NewLine} {ex.StackTrace}");

                             // The previous configuration is put back and the host is built a
                             // second time with the same args. If this retry throws, the outer
                             // catch logs the exception instead of retrying again.
                             RestoreConfig();
                             BuildAndRunHost(args);
                         }                        
                     }
                     else
                     {
                        BuildAndRunHost(args);
                     }
                 }
                 catch (JsonException ex)
                 {
                     NLog.ILogger logger = LogManager.GetLogger("Obrevik.DataServer.Program");
                     logger.Fatal($"Error occured during parsing config at {Path.GetFullPath(_defaultConfigFilename)}. Details: {ex.Message} {Environment.NewLine} {Environment.NewLine} {ex.StackTrace}");
                 }
                 catch (Exception ex)
                 {
                     NLog.ILogger logger = LogManager.GetLogger("Obrevik.DataServer.Program");
                     logger.Fatal($"{ex.Message} {Environment.NewLine} {Environment.NewLine} {ex.StackTrace}");
                 }
                 
                 // The callback returns 0 in every case, including after an error was logged.
                 return 0;
             });
        }

        /// <summary>
        /// GetRequiredService throws if either service is not registered. Watch and Run are called
        /// before host.Run, which blocks until the host shuts down.
        /// </summary>
        private void BuildAndRunHost(List<string> args)
        {
            IHost host = CreateHostBuilder(args.ToArray()).Build();
            MonitorUserUpdateService monitorUserService = host.Services.GetRequiredService<MonitorUserUpdateService>();
            monitorUserService.Watch();
            ReportExpirationCheckerService expirationService = host.Services.GetRequiredService<ReportExpirationCheckerService>();
            expirationService.Run();
            host.Run();            
        }

        /// <summary>
        /// Runs only when the live configuration exists in the root directory. If it does not,
        /// nothing is moved and the temp file stays where it is. The order matters: the history
        /// copy is made first, then the live file becomes obrevik-config.old, which RestoreConfig
        /// later uses, and only then does the temp file take its place.
        /// </summary>
        private void BackUpCurrentConfig()
        {
            var configPath = System.IO.Path.Combine(_pathManager.GetRootDirectoryPath(), _defaultConfigFilename);
            if (File.Exists(configPath)) 
            {
                BackupOldConfig(configPath);
                File.Move(configPath, 
                    System.IO.Path.Combine(_pathManager.ProgramDataPath, "obrevik-config.old"), true);
                File.Move(Path.Combine(_pathManager.ProgramDataPath, _defaultTempConfigFilename), 
                    configPath, true);
            }
        }

        /// <summary>
        /// Keeps a history of at most 10 copies in the configs folder. With 10 files present, the
        /// one with the earliest CreationTime is deleted before the new copy is added, so the count
        /// goes 10 → 9 → 10. Only one file is removed per call, so a folder that already holds more
        /// than 10 does not shrink.
        /// </summary>
        private void BackupOldConfig(string path)
        {
            var configsPath = new DirectoryInfo(Path.Combine(_pathManager.ProgramDataPath, "configs"));
            if (!configsPath.Exists)
            {
                configsPath.Create();
            }
            var files = configsPath.GetFiles();
            if (files.Length >= 10)
            {
                var minFile = files[0];
                for (var i = 0; i < files.Length; i++)
                {
                    // The comparison is strict, so on equal creation times the earlier file in the
                    // array stays the candidate.
                    if (DateTime.Compare(minFile.CreationTime, files[i].CreationTime) > 0)
                    {
                        minFile = files[i];
                    }
                }
                minFile.Delete();
            }
            // A new GUID gives each history copy a distinct name, so earlier copies are never
            // overwritten.
            var filename = Guid.NewGuid();
            File.Copy(path, 
                Path.Combine(_pathManager.ProgramDataPath, $"configs/obrevik-config.{filename}.old"), true);
        }

        /// <summary>
        /// Does nothing when no obrevik-config.old exists, which leaves the current live file in
        /// place. Otherwise the backup replaces the live configuration in the root directory.
        /// </summary>
        private void RestoreConfig()
        {
            var backup = Path.Combine(_pathManager.ProgramDataPath, "obrevik-config.old");
            if (File.Exists(backup))
            {
                File.Delete(Path.Combine(_pathManager.GetRootDirectoryPath(), _defaultConfigFilename));
                File.Move(backup,
                    Path.Combine(_pathManager.GetRootDirectoryPath(), _defaultConfigFilename), true);
            }
        }

        /// <summary>
        /// Configures and builds Generic Host.
        /// </summary>
        /// <returns>Generic Host builder</returns>
        public IHostBuilder CreateHostBuilder(string[] args) {
            // The whole NLog setup is built in code and assigned to LogManager.Configuration,
            // replacing any earlier configuration.
            LoggingConfiguration loggingConfiguration = new LoggingConfiguration();
            var logconsole = new NLog.Targets.ColoredConsoleTarget("logconsole");

            string logFilePath = Path.Combine(_pathManager.ProgramDataPath, @"logs/fmlog.log");

            // Rolls over at 2 * 1024 * 1024 = 2,097,152 bytes and keeps at most 20 archives.
            var logErrfile = new NLog.Targets.FileTarget("logfile")
            {
                FileName = logFilePath,
                MaxArchiveFiles = 20,
                ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.DateAndSequence,
                ArchiveAboveSize = 2 * 1024 * 1024
            };

            // Entries for the main log file pass through this wrapper, which collects them in
            // memory and writes them in batches.
            var bufferingTargetWrapper = new BufferingTargetWrapper();
            bufferingTargetWrapper.WrappedTarget = logErrfile;

            // Same 2 MiB rollover as the main log, but only one archive is kept.
            var logAdminfile = new NLog.Targets.FileTarget("logAdminfile")
            {
                FileName = Path.Combine(_pathManager.ProgramDataPath, @"logs/adminfmlog.log"),
                MaxArchiveFiles = 1,
                ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.DateAndSequence,
                ArchiveAboveSize = 2 * 1024 * 1024,
                
            };

            // Sends Fatal entries from every logger to fmlogfatal.log, which is deleted at startup
            // so it only holds entries from the current run. The rule is not Final and is added
            // first, so fatal entries still reach the rules after it.
            LoggingRule LogFatalRule = new LoggingRule("appDataFatal");
            var fileTarget = new NLog.Targets.FileTarget("logfileFatal");
            fileTarget.FileName = Path.Combine(_pathManager.ProgramDataPath, @"logs/fmlogfatal.log");
            fileTarget.DeleteOldFileOnStartup = true;
            LogFatalRule.Targets.Add(fileTarget);

            LogFatalRule.EnableLoggingForLevel(NLog.LogLevel.Fatal);
            LogFatalRule.LoggerNamePattern = "*";
            loggingConfiguration.LoggingRules.Add(LogFatalRule);

            LoggingRule logStartRuleLogs = new LoggingRule("logStartLogs");
            // EnableLoggingForLevels enables the whole range, Info through Fatal.
            logStartRuleLogs.EnableLoggingForLevels(LogLevel.Info, LogLevel.Fatal);
            logStartRuleLogs.LoggerNamePattern = "Obrevik.DataServer.Admin.*";
            // Admin loggers match the broader Obrevik.DataServer.* pattern too. Marking this rule
            // Final keeps their entries out of the main log, which is why it is added first.
            logStartRuleLogs.Final = true;
            logStartRuleLogs.Targets.Add(logAdminfile);
            logStartRuleLogs.Targets.Add(logconsole);

            // Added after the admin rule, so it receives the remaining Obrevik.DataServer.*
            // loggers. Being Final, it stops their entries from reaching errorAspNetLogs.
            LoggingRule logRuleLogs = new LoggingRule("logPivotLogs");
            logRuleLogs.Targets.Add(bufferingTargetWrapper);
            logRuleLogs.Targets.Add(logconsole);
            logRuleLogs.Final = true;
            logRuleLogs.EnableLoggingForLevels(LogLevel.Info, LogLevel.Fatal);
            logRuleLogs.LoggerNamePattern = "Obrevik.DataServer.*";

            // Because it comes after both Final rules, this rule in practice only sees loggers
            // outside the Obrevik.DataServer namespace. It keeps only their Error and Fatal
            // entries.
            LoggingRule logApiErrorsLogs = new LoggingRule("errorAspNetLogs");
            logApiErrorsLogs.EnableLoggingForLevels(LogLevel.Error, LogLevel.Fatal);
            logApiErrorsLogs.LoggerNamePattern = "*";
            logApiErrorsLogs.Targets.Add(logconsole);
            logApiErrorsLogs.Targets.Add(bufferingTargetWrapper);
            // The recent log lines that the admin API shows are collected before the final rules.
            loggingConfiguration.LoggingRules.Add(new LoggingRule("Obrevik.DataServer.*", LogLevel.Info, Obrevik.DataServer.Utils.RecentLogManager.Target));
            loggingConfiguration.LoggingRules.Add(logStartRuleLogs);
            loggingConfiguration.LoggingRules.Add(logRuleLogs);
            loggingConfiguration.LoggingRules.Add(logApiErrorsLogs);
            LogManager.Configuration = loggingConfiguration;

            // This first build reads only the defaults and the command line. It is used to resolve
            // the settings file name, and to seed a configuration in service mode, before the file
            // itself is read.
            var configBuilder = new ConfigurationBuilder()
                .SetBasePath(_pathManager.GetRootDirectoryPath())
                .AddInMemoryCollection(DEFAULTS)
                .AddCommandLine(args, ARGS_MAPPING);
            var config = configBuilder.Build();

            // With -s missing, this falls back to "obrevik-config.json". The field is then reused
            // for the backup and restore paths.
            _defaultConfigFilename = config.GetValue<string>("settings");

            // In service mode, a missing configuration file is replaced by a minimal one with a
            // single CSV index, "sample-index". That index points at data.csv, which is written
            // from the embedded resource only if it does not already exist.
            if (_pathManager.RunMode == RunMode.service)
            {
                if (!File.Exists(Path.Combine(_pathManager.GetRootDirectoryPath(), _defaultConfigFilename)))
                {
                    if (!File.Exists(Path.Combine(_pathManager.GetRootDirectoryPath(), "data.csv")))
                    {
                        File.WriteAllText(Path.Combine(_pathManager.GetRootDirectoryPath(), "data.csv"), Resources.Data);
                    }

                    OptionsConfig options = new()
                    {
                        DataSources = new List<DatasourceTypeOptions>()
                        {
                            new CsvDatasourceTypeOptions()
                            {
                                Indexes = new Dictionary<string, CsvIndexOptions>()
                                {
                                    {
                                        "sample-index",
                                        new CsvIndexOptions()
                                        {
                                            Path = Path.Combine(_pathManager.GetRootDirectoryPath(), "data.csv")
                                        }
                                    }
                                }
                            }
                        }
                    };
                    ConfigSerializationService serializer = new(_pathManager, config);
                    // Wait blocks until the file is written, so the configuration provider added
                    // below can read it.
                    serializer.SerializeConfig(options).Wait();
                }                
            }            

            // The sources are rebuilt in the same order with the configuration file added last. As
            // a result, a key set in the file, such as "port", overrides both the command line and
            // DEFAULTS.
            configBuilder.Sources.Clear();
            configBuilder
                .AddInMemoryCollection(DEFAULTS)
                .AddCommandLine(args, ARGS_MAPPING)
                .AddObrevikConfig(_defaultConfigFilename);
            config = configBuilder.Build();

            // A LoggerMinLevel other than "Info" replaces the main rule in its place, also Final.
            // The value must be Warn, Error or Fatal, or the dictionary lookup throws. The new rule
            // writes straight to the file target, without the buffering wrapper.
            if (config.GetSection("LoggerMinLevel").Exists() && config.GetSection("LoggerMinLevel").Value != "Info")
            {
                // The index is read before Remove, so the replacement goes back between the admin
                // rule and errorAspNetLogs.
                int ruleIndex = loggingConfiguration.LoggingRules.IndexOf(logRuleLogs);
                loggingConfiguration.LoggingRules.Remove(logRuleLogs);

                LoggingRule customLogRuleLogs = new LoggingRule("logPivotLogs");
                customLogRuleLogs.Targets.Add(logErrfile);
                customLogRuleLogs.Targets.Add(logconsole);
                customLogRuleLogs.Final = true;
                // For example, "Warn" enables Warn, Error and Fatal, while "Error" enables only
                // Error and Fatal.
                customLogRuleLogs.EnableLoggingForLevels(_logLevels[config.GetSection("LoggerMinLevel").Value], LogLevel.Fatal);
                customLogRuleLogs.LoggerNamePattern = "Obrevik.DataServer.*";
                loggingConfiguration.LoggingRules.Insert(ruleIndex, customLogRuleLogs);

                // The configuration is assigned again so that NLog applies the changed rule list.
                LogManager.Configuration = loggingConfiguration;
            }

            var host = Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((hostingContext, appConfigBuilder) => {
                // The merged configuration is added after the default host sources, so its values
                // take precedence over them.
                appConfigBuilder.AddConfiguration(config);
            }).ConfigureWebHostDefaults(webBuilder => {
                // UseUrls is called with no URLs, so the listeners come from the ConfigureKestrel
                // calls below.
                webBuilder.UseUrls()
                .ConfigureKestrel(serverOptions => {
                    // Set properties and call methods on options
                    serverOptions.ListenAnyIP(config.GetValue<int>("port"), listenOptions => {
                        // The port comes from configuration, 9500 by default. HTTPS is applied
                        // only when HTTPS:Enabled is true; a missing section reads as false.
                        if (config.GetSection("HTTPS:Enabled").Get<bool>())
                        {
                            try
                            {
                                listenOptions.UseHttps(httpsOptions =>
                                {
                                    // Without an HTTPS:Certificate section, no certificate is
                                    // assigned in this callback. A Path selects a file, and
                                    // without a Path the certificate is looked up in a certificate
                                    // store.
                                    if (config.GetSection("HTTPS:Certificate").Exists())
                                    {
                                        if (config.GetSection("HTTPS:Certificate:Path").Exists())
                                        {
                                            var certificatePath = config.GetSection("HTTPS:Certificate:Path").Get<string>();
                                            // The extension check is a substring search at a
                                            // position greater than 0. For example,
                                            // "certs/server.pfx" matches, while a path that
                                            // contains neither ".pfx" nor ".pem" leaves the
                                            // certificate unset.
                                            if (certificatePath.IndexOf(".pfx") > 0)
                                            {
                                                if (config.GetSection("HTTPS:Certificate:Password").Exists())
                                                {

                                                    var password = config.GetSection("HTTPS:Certificate:Password").Get<string>();
                                                    // An empty or missing password loads the PFX file
                                                    // without a password.
                                                    if (!string.IsNullOrEmpty(password))
                                                    {
                                                        httpsOptions.ServerCertificate = new X509Certificate2(certificatePath, password);
                                                    }
                                                    else
                                                    {
                                                        httpsOptions.ServerCertificate = new X509Certificate2(certificatePath);
                                                    }
                                                }
                                                else
                                                {
                                                    httpsOptions.ServerCertificate = new X509Certificate2(certificatePath);
                                                }
                                            }
                                            else if (certificatePath.IndexOf(".pem") > 0)
                                            {
                                                string certificateText = File.ReadAllText(certificatePath);

                                                // KeyPath names a separate PEM file for the private
                                                // key. Without it, only the certificate text is
                                                // passed.
                                                if (config.GetSection("HTTPS:Certificate:KeyPath").Exists())
                                                {
                                                    string privateKeyText = File.ReadAllText(config.GetSection("HTTPS:Certificate:KeyPath").Get<string>());
                                                    httpsOptions.ServerCertificate = X509Certificate2.CreateFromPem(certificateText, privateKeyText);
                                                }
                                                else
                                                {
                                                    httpsOptions.ServerCertificate = X509Certificate2.CreateFromPem(certificateText);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Looks the certificate up by subject in the named
                                            // store. AllowInvalid reads as false when missing. A
                                            // Location that is missing or does not parse as a
                                            // StoreLocation falls back to CurrentUser.
                                            var subject = config.GetSection("HTTPS:Certificate:Subject").Get<string>();
                                            var store = config.GetSection("HTTPS:Certificate:Store").Get<string>();
                                            var location = config.GetSection("HTTPS:Certificate:Location").Get<string>();
                                            var allowInvalid = config.GetSection("HTTPS:Certificate:AllowInvalid").Get<bool>();
                                            if (Enum.TryParse(location, out StoreLocation locationEnum))
                                            {
                                                X509Certificate2 cert = CertificateLoader.LoadFromStoreCert(
                                                    subject, store, locationEnum, allowInvalid);
                                                httpsOptions.ServerCertificate = cert;
                                                
                                            }
                                            else
                                            {
                                                X509Certificate2 cert = CertificateLoader.LoadFromStoreCert(
                                                    subject, store, StoreLocation.CurrentUser, allowInvalid);
                                                httpsOptions.ServerCertificate = cert;
                                            }
                                        }
                                    }
                                });

                            }
                            catch (Exception ex)
                            {
                                // The failure is rethrown with an "Https configuration failed"
                                // prefix, and the original exception is kept as the inner
                                // exception.
                                throw new Exception("Https configuration failed. Details: " + ex.Message, ex);
                            }                                                        
                            
                            // The value must be an HttpProtocols name, for example
                            // "Http1AndHttp2". A missing or unparseable value leaves the
                            // listener's protocols unchanged.
                            string protocolsJson = config.GetSection("HTTPS:Protocols").Get<string>();
                            if (Enum.TryParse(protocolsJson, out HttpProtocols protocols))
                            {
                                listenOptions.Protocols = protocols;
                            }                            
                        }
                    });
                    if (_pathManager.RunMode == RunMode.service)
                    {
                        // Service mode adds a second listener on localhost port 9555, next to the
                        // configured port.
                        serverOptions.ListenLocalhost(9555);
                    }
                }).UseStartup<Startup>();
            })
            .UseSystemd()
            .UseWindowsService();
            // The builder is returned without being built; BuildAndRunHost builds and runs it.
            return host;
        }

        /// <summary>
        /// Holds only the three levels above Info. Any other LoggerMinLevel value except "Info"
        /// fails the lookup in CreateHostBuilder.
        /// </summary>
        static readonly Dictionary<string, LogLevel> _logLevels = new Dictionary<string, LogLevel>
        {
            { "Warn", LogLevel.Warn},
            { "Error", LogLevel.Error},
            { "Fatal", LogLevel.Fatal}
        };
    }
}
