/*
 * An immutable user record of name, password hash and salt. Its constructor parameters match the
 * properties, so JsonSerializer can fill it through the constructor.
 */
namespace Obrevik.DataServer.UserStorage
{
    public class User
    {
        public User(string username, string hashedPassword, string salt)
        {
            Username = username;
            HashedPassword = hashedPassword;
            Salt = salt;
        }

        public string Username { get; }
        public string HashedPassword { get; }
        public string Salt { get; }
    }
}
