/*
 * Holds a login name and password, serialized as "username" and "password". The constructors set
 * neither, the name only, or both.
 */
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Models
{
    public class ClientUser
    {
        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        public ClientUser()
        {

        }

        public ClientUser(string username)
        {
            Username = username;
        }

        public ClientUser(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }
}
