using Microsoft.Extensions.Logging;

namespace Obrevik.DataServer.Core.Logger
{
    /// <summary>
    /// Writes through ILogger&lt;T&gt;, so the category is T's full name.
    /// </summary>
    public class ObrevikLogger<T> : IObrevikLogger<T>
    {
        private readonly ILogger<T> _logger;

        public ObrevikLogger(ILogger<T> logger)
        {
            _logger = logger;
        }

        public void LogInformation(string message) => _logger.LogInformation(message);

        public void LogWarning(string message) => _logger.LogWarning(message);

        public void LogError(string message) => _logger.LogError(message);
    }
}
