/*
 * Storage tuning that defaults to three retry attempts and keeping data on refresh. The other
 * values start at 0, and CommandTimeout starts at null.
 */
namespace Obrevik.DataServer.Options
{
    public class DataStorageOptions
    {
        public int DataRefreshTime { get; set; }
        public int RetryAttempts { get; set; } = 3;
        public int CacheSizeLimit { get; set; }
        public bool KeepDataOnRefresh { get; set; } = true;
        public int? CommandTimeout { get; set; }
    }
}
