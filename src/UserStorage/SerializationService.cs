/*
 * Persists the user list as JSON in one file. A missing file reads as no users, and JSON null
 * reads as an empty list. Unreadable or malformed content becomes a UserSetupException. Writing
 * creates the folder first and replaces the whole file.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Obrevik.DataServer.UserStorage
{
    /// <summary>
    /// Keeps the users as a JSON list in the file "security" in the program data folder.
    /// </summary>
    public class SerializationService : ISerializationService
    {
        private const string FILE_NAME = "security";

        /// <summary>
        /// Always resolved for RunMode.exe, once per instance.
        /// </summary>
        public string ProgramDataPath { get; } = new PathManager(RunMode.exe).ProgramDataPath;

        private string FilePath => Path.Combine(ProgramDataPath, FILE_NAME);

        public List<User> ReadUsers()
        {
            if (!File.Exists(FilePath))
            {
                return new List<User>();
            }
            try
            {
                return JsonSerializer.Deserialize<List<User>>(File.ReadAllText(FilePath)) ?? new List<User>();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                // Only the cause's message is kept; the cause is not attached as the inner
                // exception.
                throw new UserSetupException($"Users cannot be read from {FilePath}. Details: {ex.Message}");
            }
        }

        public void WriteUsers(IEnumerable<User> users)
        {
            Directory.CreateDirectory(ProgramDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(users));
        }
    }
}
