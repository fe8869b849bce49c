/*
 * Controls report sharing: the endpoint switch, the folder for saved reports, expiration time,
 * folder size limit, auto-deleting and the signing key. ReportExpirationCheckerService reads
 * PathToFolder and ReportExpirationTime, in minutes. An expiration time of 0 turns deletion off.
 */
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Options
{
    public class ReportSharingOptions
    {
        public bool EndpointEnabled { get; set; }
        public string PathToFolder { get; set; }
        public int ReportExpirationTime { get; set; }
        public int MaxSizeOfFolder { get; set; }
        public bool AutoDeletingEnabled { get; set; }
        /// <summary>
        /// The key of the HMAC that signs a saved report; with none set, /save refuses every report.
        /// </summary>
        public string ApiSecret { get; set; }

        public ReportSharingOptions()
        {
        }

        /// <summary>
        /// This constructor leaves ApiSecret null.
        /// </summary>
        public ReportSharingOptions(bool endpointEnabled, string pathToFolder, int reportExpirationTime = 0, int maxSizeOfFolder = 0, bool autoDeletingEnabled = false)
        {
            EndpointEnabled = endpointEnabled;
            PathToFolder = pathToFolder;
            ReportExpirationTime = reportExpirationTime;
            MaxSizeOfFolder = maxSizeOfFolder;
            AutoDeletingEnabled = autoDeletingEnabled;
        }
    }
}
