/*
 * Settings for one database index: the query, its status and a refresh time that is 0 unless
 * given. Unlike the CSV and JSON indexes, it does not derive from IndexOptions, so it has no
 * Mapping.
 */
using Obrevik.DataServer.Core;

namespace Obrevik.DataServer.Options
{
    public class DatabaseIndexOptions
    {
        public string Query { get; set; }
        public Status Status { get; set; }
        public int RefreshTime { get; set; }

        public DatabaseIndexOptions()
        {
        }

        public DatabaseIndexOptions(string query, int refreshTime = 0)
        {
            Query = query;
            RefreshTime = refreshTime;
        }
    }
}
