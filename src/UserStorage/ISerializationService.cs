/*
 * Reads and writes the full user list and exposes the program data folder path.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.UserStorage
{
    public interface ISerializationService
    {
        string ProgramDataPath { get; }
        List<User> ReadUsers();
        void WriteUsers(IEnumerable<User> users);
    }
}
