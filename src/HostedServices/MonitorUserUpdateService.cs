/*
 * Watches the "security" entry in the program-data folder and reloads users from storage each time
 * it changes, until the application begins stopping. Watch starts the loop on a thread-pool task
 * and returns at once. Monitor waits on a one-shot change token, then calls TryUpdate. TryUpdate
 * waits a second and tries again for as long as UpdateUsers throws UserSetupException.
 */
using Obrevik.DataServer.Core.Logger;
using Obrevik.DataServer.UserStorage;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Obrevik.DataServer.HostedServices
{
    public class MonitorUserUpdateService
    {
        static readonly string _fileFilter = "security";

        private readonly ISerializationService _serializationService;
        private readonly IUserStorage _userStorage;
        private readonly IObrevikLogger<MonitorUserUpdateService> _logger;
        private CancellationToken _cancellationToken;
        private PhysicalFileProvider _fileProvider;

        public MonitorUserUpdateService(IObrevikLogger<MonitorUserUpdateService> logger, IHostApplicationLifetime applicationLifetime,
            ISerializationService serializationService, IUserStorage userStorage)
        {
            _serializationService = serializationService;
            _userStorage = userStorage;
            _logger = logger;
            // Only ApplicationStopping is kept. The loop checks it between changes, not while it
            // waits on a token, so stopping is seen only after the next change.
            _cancellationToken = applicationLifetime.ApplicationStopping;
        }

        public void Watch()
        {
            Task.Run(() =>
            {
                return Monitor();
            });
        }

        private async Task Monitor()
        {
            while (!_cancellationToken.IsCancellationRequested)
            {
                // Change tokens fire only once, so a new provider and token are made every time
                // round. The provider is kept in a field: its file watcher is held only weakly,
                // and a collected watcher raises no change.
                _fileProvider?.Dispose();
                _fileProvider = new PhysicalFileProvider(_serializationService.ProgramDataPath);
                IChangeToken changeToken = _fileProvider.Watch(_fileFilter);

                var tcs = new TaskCompletionSource<object>();
                // The callback completes the source, which turns the token's notification into a
                // task the loop can await. TrySetResult makes a second firing harmless.
                changeToken.RegisterChangeCallback(state => ((TaskCompletionSource<object>)state).TrySetResult(null), tcs);

                _logger.LogInformation("Monitor User Storage Service is running");

                await tcs.Task.ConfigureAwait(false);
                await TryUpdate();
            }
        }

        public async Task TryUpdate()
        {
            try
            {
                await _userStorage.UpdateUsers();
                _logger.LogInformation("User Storage was changed");
            }
            catch (UserSetupException)
            {
                // Only UserSetupException is retried. Any other exception leaves TryUpdate and,
                // when called from Monitor, ends the loop.
                await Task.Delay(1000);
                // There is no retry limit: this repeats every second until UpdateUsers succeeds.
                await TryUpdate();
            }
        }
    }
}
