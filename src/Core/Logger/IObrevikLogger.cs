/*
 * Logging contract with one message method each for information, warning and error.
 */
namespace Obrevik.DataServer.Core.Logger
{
    public interface IObrevikLogger<T>
    {
        void LogInformation(string message);
        void LogWarning(string message);
        void LogError(string message);
    }
}
