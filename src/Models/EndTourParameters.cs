/*
 * Bundles a list of token strings with a tour, a broker and a broker-tour record into one JSON
 * object, keyed by the property names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class EndTourParameters : BaseModel
    {
        [JsonProperty("Tokens")]
        public List<string> Tokens { get; set; }
        [JsonProperty("Tour")]
        public Tour Tour { get; set; }
        [JsonProperty("Broker")]
        public Broker Broker { get; set; }
        [JsonProperty("BrokerTour")]
        public BrokerTour BrokerTour { get; set; }
    }
}
