/*
 * Keeps one shared record of the server's version, startup error state and whether the application
 * has started. GetInstance builds it on the first call and fills Version from the entry assembly.
 */
using System;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Models
{
    public class GeneralInformationModel
    {
        static GeneralInformationModel instance;

        private GeneralInformationModel()
        {
        }

        public static GeneralInformationModel GetInstance()
        {
            if(instance == null)
            {
                instance = new GeneralInformationModel();

                var version = Assembly.GetEntryAssembly().GetName().Version;
                instance.Version = $"{version.Major}.{version.Minor}.{version.Build}";
            }

            return instance;
        }

        [JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; }

        [JsonPropertyName("isErrorOccuredOnStart")]
        public bool IsErrorOccuredOnStart { get; set; }

        /// <summary>
        /// JsonIgnore keeps ApplicationStarted out of the serialized output, unlike the other three
        /// properties.
        /// </summary>
        [JsonIgnore]
        public bool ApplicationStarted { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; internal set; }
    }
}
