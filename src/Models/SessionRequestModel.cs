/*
 * Records one request: the client IP, request type, time, duration and index. The type is written
 * as "type" and the time as "timestamp". The only constructor sets all five values at once.
 */
using System;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Models
{
    public class SessionRequestModel
    {
        public SessionRequestModel(string ip, string requestType, double time, double duration, string index)
        {
            Ip = ip;
            RequestType = requestType;
            Time = time;
            Duration = duration;
            Index = index;
        }

        [JsonPropertyName("ip")]
        public string Ip { get; set; }

        [JsonPropertyName("type")]
        public string RequestType { get; set; }

        [JsonPropertyName("timestamp")]
        public double Time { get; set; }

        [JsonPropertyName("duration")]
        public double Duration { get; set; }

        [JsonPropertyName("index")]
        public string Index { get; set; }
    }
}
