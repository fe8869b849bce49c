/*
 * Derives a password hash as bytes from password and salt bytes.
 */
namespace Obrevik.DataServer.UserStorage
{
    public interface IPasswordHashingService
    {
        byte[] HashPassword(byte[] password, byte[] salt);
    }
}
