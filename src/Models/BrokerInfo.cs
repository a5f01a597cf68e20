/*
 * Groups a Broker, its BrokerTour and the Tour into one JSON payload, with the tour leader's name
 * and a Time value carried alongside.
 */
using Newtonsoft.Json;
using BaseServices.Util;


namespace BaseServices.Models
{
    public class BrokerInfo : BaseModel
    {
        public BrokerInfo() { }

        /// <summary>
        /// Stores the three references as passed, with no null check; LeaderName and Time keep
        /// their defaults of null and 0 until set separately.
        /// </summary>
        public BrokerInfo(Broker broker, BrokerTour brokerTour, Tour tour)
        {
            this.Broker = broker;
            this.BrokerTour = brokerTour;
            this.Tour = tour;
        }

        [JsonProperty("Broker")]
        public Broker Broker { get; set; }

        [JsonProperty("BrokerTour")]
        public BrokerTour BrokerTour { get; set; }

        [JsonProperty("Tour")]
        public Tour Tour { get; set; }

        /// <summary>
        /// نام سرپرست تور
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("LeaderName")]
        public string LeaderName { get; set; }

        [JsonProperty("Time")]
        public long Time { get; set; }
    }
}
