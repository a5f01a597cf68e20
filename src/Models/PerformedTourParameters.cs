/*
 * Maps a list of token strings together with a tour id and name and a broker id and name.
 */
using BaseServices.Controllers;
using BaseServices.Util;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace BaseServices.Models
{
    public class PerformedTourParameters: BaseModel
    {
        [JsonProperty("Tokens")]
        public List<string> Tokens { get; set; }

        [JsonProperty("TourId")]
        public int TourId { get; set; }

        private string _TourName;
        /// <summary>
        /// TourName and BrokerName store the assigned text unchanged and pass it through the
        /// inherited _codepageService.fromTadbir on every read. LoginInfo, by contrast, also
        /// converts on write.
        /// </summary>
        [JsonProperty("TourName")]
        public string TourName { get { return _codepageService.fromTadbir(_TourName); } set { _TourName = value; } }

        [JsonProperty("BrokerId")]
        public int BrokerId { get; set; }

        private string _BrokerName;
        [JsonProperty("BrokerName")]
        public string BrokerName { get { return _codepageService.fromTadbir(_BrokerName); } set { _BrokerName = value; } }
    }
}
