/*
 * Holds the server settings as one object; Startup fills each property from the configuration
 * section of the same name.
 */
using System;
using System.Collections.Generic;

namespace Obrevik.DataServer.Options
{
    public class OptionsConfig
    {
        public List<DatasourceTypeOptions> DataSources { get; set; }
        public SecurityOptions Security { get; set; }
        public HTTPSOptions HTTPS { get; set; }
        public DataStorageOptions DataStorageOptions { get; set; }
        public ReportSharingOptions ReportSharingOptions { get; set; }
        /// <summary>
        /// A semicolon-separated list, here the IPv4 and IPv6 loopback addresses.
        /// </summary>
        public string AdminSafeList { get; set; } = "127.0.0.1;::1";
        public Int32 Port { get; set; } = 9500;
        public string LoggerMinLevel { get; set; } = "Info";
    }
}
