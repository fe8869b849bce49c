namespace Obrevik.DataServer.Core.Exceptions
{
    /// <summary>
    /// A server-side failure: answered with 500 and the message.
    /// </summary>
    public class ObrevikServerApiException : Exception
    {
        public ObrevikServerApiException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
