/*
 * User account operations keyed by username: authenticate, create, change password, delete,
 * compare a password, check existence, and list all names.
 */
using System.Collections.Generic;
using Obrevik.DataServer.Models;

namespace Obrevik.DataServer
{
    public interface IUserService
    {
        ClientUser Authenticate(string username, string password);
        void CreateUser(string username, string password);
        void UpdateUser(string username, string newPassword);
        void DeleteUser(string username);
        bool ComparePassword(string username, string userPassword);
        bool UserExists(string username);
        List<string> GetAllUsernames();
    }
}
