/*
 * Describes a point by latitude and longitude together with its province, city, address text and
 * three integer zone values, for JSON exchange.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class GeoLocation : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Latitude")]
        public double Latitude { get; set; }

        [JsonProperty("Longitude")]
        public double Longitude { get; set; }

        /// <summary>
        /// The four text fields carry CodePage(NeedsToConvert = true), metadata that code reading
        /// the attribute can use to pick them out for conversion; the numeric fields carry no such
        /// flag.
        /// </summary>
        [JsonProperty("Province"), Util.CodePage(NeedsToConvert = true)]
        public string Province { get; set; }

        [JsonProperty("City"), Util.CodePage(NeedsToConvert = true)]
        public string City { get; set; }

        [JsonProperty("Address"), Util.CodePage(NeedsToConvert = true)]
        public string Address { get; set; }

        [JsonProperty("AccurateAddress"), Util.CodePage(NeedsToConvert = true)]
        public string AccurateAddress { get; set; }

        [JsonProperty("MunicipalityZone")]
        public int MunicipalityZone { get; set; }

        [JsonProperty("InTrafficZone")]
        public int InTrafficZone { get; set; }

        [JsonProperty("InOddEvenZone")]
        public int InOddEvenZone { get; set; }
    }
}
