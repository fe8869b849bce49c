using System.Security.Cryptography;

namespace Obrevik.DataServer.UserStorage
{
    /// <summary>
    /// PBKDF2 with SHA-256 and a fixed iteration count.
    /// </summary>
    public class PasswordHashingService : IPasswordHashingService
    {
        private const int ITERATIONS = 100000;
        private const int HASH_SIZE = 32;

        public byte[] HashPassword(byte[] password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, ITERATIONS, HashAlgorithmName.SHA256, HASH_SIZE);
        }
    }
}
