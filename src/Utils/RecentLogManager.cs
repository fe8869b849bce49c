using System.Collections.Concurrent;
using System.Collections.Generic;
using NLog.Targets;

namespace Obrevik.DataServer.Utils
{
    /// <summary>
    /// The latest log lines of the program's own loggers, collected by an NLog target that
    /// ServerCLI adds to its logging configuration.
    /// </summary>
    public class RecentLogManager
    {
        private const int MAX_LOGS = 1000;
        private static readonly ConcurrentQueue<string> _logs = new ConcurrentQueue<string>();

        public static Target Target { get; } = new MethodCallTarget("recentLogs", (logEvent, parameters) =>
        {
            _logs.Enqueue($"{logEvent.TimeStamp:yyyy-MM-dd HH:mm:ss.ffff}|{logEvent.Level.Name.ToUpperInvariant()}|{logEvent.LoggerName}|{logEvent.FormattedMessage}");
            while (_logs.Count > MAX_LOGS)
            {
                _logs.TryDequeue(out _);
            }
        });

        public IEnumerable<string> RecentLogs => _logs;
    }
}
