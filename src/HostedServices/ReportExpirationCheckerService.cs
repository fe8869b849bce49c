/*
 * Deletes report files older than the configured expiration time, in minutes, and repeats the
 * check about once a minute until the application starts stopping. Run starts the loop only when
 * an expiration time is set and non-zero. Each pass of CheckExpirationTime scans the folder,
 * deletes the old files and then waits 60 seconds.
 */
using Obrevik.DataServer.Core.Logger;
using Obrevik.DataServer.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Obrevik.DataServer.HostedServices
{
    public class ReportExpirationCheckerService
    {
        private readonly OptionsConfig _options;
        private readonly IObrevikLogger<MonitorUserUpdateService> _logger;
        private CancellationToken _cancellationToken;
        private string _folderPath;

        public ReportExpirationCheckerService(IObrevikLogger<MonitorUserUpdateService> logger, IOptions<OptionsConfig> options, PathManager pathManager, IHostApplicationLifetime applicationLifetime)
        {
            _options = options.Value;
            _logger = logger;
            _cancellationToken = applicationLifetime.ApplicationStopping;

            // A null ReportSharingOptions and a null PathToFolder both fall back to "reports"
            // under the program-data path.
            if (_options.ReportSharingOptions?.PathToFolder != null)
            {
                _folderPath = _options.ReportSharingOptions?.PathToFolder;
            }
            else
            {
                _folderPath = Path.Combine(pathManager.ProgramDataPath, "reports");
            }
        }

        public void Run()
        {
            // With ReportSharingOptions null, both comparisons are lifted: null != 0 is true but
            // null != null is false, so no task starts. The same happens for an expiration time of
            // 0.
            if (_options.ReportSharingOptions?.ReportExpirationTime != 0 && _options.ReportSharingOptions?.ReportExpirationTime != null)
            {
                Task.Run(() =>
                {
                    return CheckExpiration();
                });
            }
        }

        private async Task CheckExpiration()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Report expiration service is running");
                await CheckExpirationTime();
            }
        }

        public async Task CheckExpirationTime()
        {
            var directory = new DirectoryInfo(_folderPath);
            // The folder is created when it is absent, so the first pass on a new folder finds no
            // files instead of throwing.
            if (!directory.Exists)
            {
                directory.Create();
            }
            var reportFiles = directory.GetFiles();
            foreach (FileInfo file in reportFiles)
            {
                // Age is measured from the creation time in local time, not from the last write. A
                // file created 90 minutes ago, with an expiration time of 60, gives 90 and is
                // deleted.
                double minutes = (DateTime.Now - file.CreationTime).TotalMinutes;
                if (minutes > _options.ReportSharingOptions?.ReportExpirationTime)
                {
                    // A file that is open or locked stays until a later pass, which keeps the
                    // check running.
                    try
                    {
                        file.Delete();
                        _logger.LogInformation($"Report {file.Name} expired(created {minutes} minutes ago) and was deleted");
                    }
                    catch (IOException ex)
                    {
                        _logger.LogError($"Expired report {file.Name} was not deleted. Details: {ex.Message}");
                    }
                }
            }
            // The delay comes at the end of each pass, so the first pass runs right after Run. It
            // ignores the stopping token, so the loop may notice stopping up to a minute late.
            await Task.Delay(60000);
        }
    }
}
