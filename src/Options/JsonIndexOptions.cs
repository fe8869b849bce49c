/*
 * Settings for one JSON index: the file path, status and refresh time, plus the inherited Mapping.
 * The path constructor leaves the refresh time at 0 unless one is given.
 */
using Obrevik.DataServer.Core;

namespace Obrevik.DataServer.Options
{
    public class JsonIndexOptions : IndexOptions
    {
        public string Path { get; set; }
        public Status Status { get; set; }
        public int RefreshTime { get; set; }

        public JsonIndexOptions() 
        {
        }

        public JsonIndexOptions(string path, int refreshTime = 0)
        {
            Path = path;
            RefreshTime = refreshTime;
        }
    }
}
