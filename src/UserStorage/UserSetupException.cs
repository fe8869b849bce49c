/*
 * Exception for user setup failures, carrying only a message.
 */
namespace Obrevik.DataServer.UserStorage
{
    public class UserSetupException : Exception
    {
        public UserSetupException(string message) : base(message)
        {
        }
    }
}
