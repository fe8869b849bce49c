namespace Obrevik.DataServer.Core.Exceptions
{
    /// <summary>
    /// A bad request: answered with 400 and the message.
    /// </summary>
    public class ObrevikApiException : Exception
    {
        public ObrevikApiException(string message) : base(message)
        {
        }
    }
}
