/*
 * Pairs a BrokerTour with a TourCustomerInfo so both serialize as one JSON object under the keys
 * BrokerTour and TourCustomerInfo.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class BrokerTourInfo : BaseModel
    {
        public BrokerTourInfo() { }

        /// <summary>
        /// Keeps the given references as they are, so null arguments pass straight through.
        /// </summary>
        public BrokerTourInfo(BrokerTour brokerTour, TourCustomerInfo tourCustomerInfo)
        {
            this.BrokerTour = brokerTour;
            this.TourCustomerInfo = tourCustomerInfo;
        }

        [JsonProperty("BrokerTour")]
        public BrokerTour BrokerTour { get; set; }

        [JsonProperty("TourCustomerInfo")]
        public TourCustomerInfo TourCustomerInfo { get; set; }
    }
}
