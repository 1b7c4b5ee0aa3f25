/*
 * Defines a tracking entry whose flag, date text and parameter Json.NET reads and writes under the
 * keys Flag, Date and Param.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Essentials;


namespace VTA
{
    public class CTrackingObj
    {
        [JsonProperty("Flag")]
        public TrackingFlags Flag { get; set; }

        [JsonProperty("Date")]
        public string DateTime { get; set; }

        [JsonProperty("Param")]
        public string Param { get; set; }
    }
}
