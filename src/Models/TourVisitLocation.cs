/*
 * Records one latitude and longitude reading under a BTId, linked to a visit by TVId, with its
 * time normalized to one date-time format when set.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System;

namespace BaseServices.Models
{
    public class TourVisitLocation : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("BTId")]
        public int BTId { get; set; }

        private string _LocationTime;
        [CodePage(NeedsToConvert = false), JsonProperty("LocationTime")]
        public string LocationTime
        {
            get { return _LocationTime; }
            // Same normalization as the other time setters: Convert.ToDateTime, then
            // DATE_TIME_FORMATING; null gives the formatted DateTime.MinValue and unparseable text
            // throws FormatException.
            set { _LocationTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        [JsonProperty("Latitude")]
        public double Latitude { get; set; }

        [JsonProperty("Longitude")]
        public double Longitude { get; set; }

        [JsonProperty("TVId")]
        public int TVId { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
