/*
 * Keeps the user list in memory behind one lock and writes the whole list through the
 * serialization service after each add or remove. Lookups read memory only. UpdateUsers swaps in
 * whatever the service reads at that moment. The list is loaded in the constructor, so a read
 * failure there stops construction.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obrevik.DataServer.UserStorage
{
    /// <summary>
    /// Users held in memory and written to the security file on every change.
    /// </summary>
    public class FileUserStorage : IUserStorage
    {
        private readonly ISerializationService _serializationService;
        private readonly object _lock = new object();
        private List<User> _users;

        public FileUserStorage(ISerializationService serializationService)
        {
            _serializationService = serializationService;
            _users = serializationService.ReadUsers();
        }

        public User GetUserByUsername(string username)
        {
            lock (_lock)
            {
                // An exact, case-sensitive name match; returns null when there is none.
                return _users.FirstOrDefault(user => user.Username == username);
            }
        }

        public void AddUser(User user)
        {
            lock (_lock)
            {
                if (_users.Any(existing => existing.Username == user.Username))
                {
                    // A duplicate name is refused before anything is changed or written.
                    throw new UserSetupException($"User with '{user.Username}' user name already exists.");
                }
                _users.Add(user);
                _serializationService.WriteUsers(_users);
            }
        }

        public void RemoveUser(User user)
        {
            lock (_lock)
            {
                // Removes by name, not by reference; an unknown user removes nothing, but the file
                // is still rewritten.
                _users.RemoveAll(existing => existing.Username == user.Username);
                _serializationService.WriteUsers(_users);
            }
        }

        public List<User> GetAllUsers()
        {
            lock (_lock)
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                return _users.ToList();
            }
        }

        public Task UpdateUsers()
        {
            // The file is read outside the lock; only the swap of the list is locked.
            var users = _serializationService.ReadUsers();
            lock (_lock)
            {
                _users = users;
            }
            return Task.CompletedTask;
        }
    }
}
