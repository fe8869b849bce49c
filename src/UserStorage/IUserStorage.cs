/*
 * User storage by name: look up, add, remove, list all, and reload.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.UserStorage
{
    public interface IUserStorage
    {
        User GetUserByUsername(string username);
        void AddUser(User user);
        void RemoveUser(User user);
        List<User> GetAllUsers();
        Task UpdateUsers();
    }
}
