/*
 * Manages user accounts kept in an IUserStorage, storing each password as a Base64 hash computed
 * with a random per-user salt. CreateUser generates a salt, hashes the UTF-8 password through
 * IPasswordHashingService and stores the hash and salt as Base64 strings. Authenticate and
 * ComparePassword rehash the given password with the stored salt and compare the results. Changing
 * a password deletes the user and then creates it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Obrevik.DataServer.Extensions;
using Obrevik.DataServer.Models;
using Obrevik.DataServer.UserStorage;

namespace Obrevik.DataServer
{

    public class UserService : IUserService
    {
        private IUserStorage _userStorage;
        public readonly IPasswordHashingService _passwordHashingService;

        /// <summary>
        /// 24 bytes of salt encode to 32 Base64 characters.
        /// </summary>
        public const int SALT_SIZE = 24;

        public UserService(IPasswordHashingService passwordHashingService, IUserStorage userStorage)
        {
            _userStorage = userStorage;
            _passwordHashingService = passwordHashingService;

        }

        /// <summary>
        /// Returns null both for an unknown user and for a wrong password; unlike ComparePassword,
        /// an unknown user does not throw.
        /// </summary>
        public ClientUser Authenticate(string username, string password)
        {
            User userFromMemory = _userStorage.GetUserByUsername(username);

            bool isPasswordMatch = ComparePasswordInternal(userFromMemory, password);

            if (!isPasswordMatch)
            {
                return null;
            }

            ClientUser user = new ClientUser(username, password);

            // The returned user carries no password.
            return user.WithoutPassword();

        }

        private byte[] GenerateSalt()
        {
            byte[] salt = new byte[SALT_SIZE];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            return salt;
        }

        public void CreateUser(string username, string password)
        {
            var salt = GenerateSalt();
            var user = new User(username, Convert.ToBase64String(_passwordHashingService.HashPassword(Encoding.UTF8.GetBytes(password), salt)), Convert.ToBase64String(salt));

            _userStorage.AddUser(user);
        }

        /// <summary>
        /// If the user is missing, DeleteUser throws before CreateUser runs, so nothing is added.
        /// </summary>
        public void UpdateUser(string username, string newPassword)
        {
            // Deletes the old user and adds a new one.
            DeleteUser(username);
            CreateUser(username, newPassword);
        }

        public void DeleteUser(string username)
        {
            User user = _userStorage.GetUserByUsername(username);
            if (user == null)
            {
                throw new UserSetupException($"No user with '{username}' username");
            }

            _userStorage.RemoveUser(user);
        }

        public bool ComparePassword(string username, string userPassword)
        {
            User user = _userStorage.GetUserByUsername(username);

            if (user == null)
            {
                throw new UserSetupException($"No user with '{username}' username");
            }

            return ComparePasswordInternal(user, userPassword);
        }

        public bool UserExists(string username)
        {
            User user = _userStorage.GetUserByUsername(username);
            if (user == null)
            {
                return false;
            }
            return true;
        }

        public List<string> GetAllUsernames()
        {
            List<string> usernames = _userStorage.GetAllUsers().Select(user => user.Username).ToList();
            return usernames;
        }

        /// <summary>
        /// The hash must use the same service, salt and UTF-8 encoding as CreateUser, or stored
        /// hashes never match.
        /// </summary>
        private bool ComparePasswordInternal(User user, string password)
        {
            if (user == null)
                return false;

            var salt = Convert.FromBase64String(user.Salt);

            var hashedPassword = Convert.ToBase64String(_passwordHashingService.HashPassword(Encoding.UTF8.GetBytes(password), salt));

            return user.HashedPassword == hashedPassword;
        }

    }
}
