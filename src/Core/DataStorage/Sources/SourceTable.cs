using System.Collections.Generic;
using Obrevik.DataServer.Core.Exceptions;

namespace Obrevik.DataServer.Core.DataStorage.Sources
{
    /// <summary>
    /// Fields and rows as a source gives them: each cell is null, a string, a double or a DateTime.
    /// </summary>
    public class SourceTable
    {
        public List<string> Fields { get; } = new List<string>();
        public List<object[]> Rows { get; } = new List<object[]>();

        internal static string ReadFile(string path)
        {
            if (!File.Exists(path))
            {
                throw new ObrevikServerApiException($"File {path} does not exist");
            }
            return File.ReadAllText(path);
        }
    }
}
