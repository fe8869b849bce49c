namespace Obrevik.DataServer.Core.DataStorages
{
    public class DataStorageOptions
    {
        public int RetryAttempts { get; set; } = 3;
        /// <summary>
        /// In minutes; 0 never reloads.
        /// </summary>
        public int DataRefreshTime { get; set; }
        /// <summary>
        /// In seconds; null leaves the driver's default.
        /// </summary>
        public int? CommandTimeout { get; set; }
    }
}
