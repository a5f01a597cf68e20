/*
 * Combines a tour, its broker-tour record and a leader with a Time number and a ServerTime string
 * in one JSON object.
 */
using System;
using BaseServices.Util;
using Newtonsoft.Json;
namespace BaseServices.Models
{
    public class TourBrokerInfo : BaseModel
    {
        public TourBrokerInfo()
        {

        }
        /// <summary>
        /// This constructor leaves Leader null and Time at zero.
        /// </summary>
        public TourBrokerInfo(Tour tour, BrokerTour brokerTour)
        {
            this.Tour = tour;
            this.BrokerTour = brokerTour;
        }

        [JsonProperty("Tour")]
        public Tour Tour { get; set; }

        [JsonProperty("BrokerTour")]
        public BrokerTour BrokerTour { get; set; }

        [JsonProperty("Leader")]
        public Leader Leader { get; set; }

        [JsonProperty("Time")]
        public long Time { get; set; }
        /// <summary>
        /// Filled from the local clock at construction; during deserialization an incoming
        /// ServerTime replaces it, and if the key is absent the construction time stays.
        /// </summary>
        private string serverTime = DateTime.Now.ToString(DateUtil.DATE_TIME_FORMATING);
        [JsonProperty("ServerTime")]
        public string ServerTime { get { return serverTime; } set { serverTime = value; } }
    }
}
