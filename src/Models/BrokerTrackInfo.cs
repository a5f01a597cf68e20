/*
 * Holds three BrokerTrack views, LastGeolocation, LastOperation and the BrokerTracking list, in
 * one JSON object.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class BrokerTrackInfo : BaseModel
    {
        /// <summary>
        /// Since this is the only constructor, Newtonsoft.Json calls it when deserializing and
        /// matches parameter names to the JSON keys without regard to case.
        /// </summary>
        public BrokerTrackInfo(BrokerTrack lastGeolocation, BrokerTrack lastOperation, List<BrokerTrack> brokerTracking)
        {
            this.LastGeolocation = lastGeolocation;
            this.LastOperation = lastOperation;
            this.BrokerTracking = brokerTracking;
        }

        [JsonProperty("LastGeolocation")]
        public BrokerTrack LastGeolocation { get; set; }

        [JsonProperty("LastOperation")]
        public BrokerTrack LastOperation { get; set; }

        [JsonProperty("BrokerTracking")]
        public List<BrokerTrack> BrokerTracking { get; set; }
    }
}
