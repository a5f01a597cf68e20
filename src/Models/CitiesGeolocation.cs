using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Uses snake-case JSON names (is_capital, lat, lng), unlike the other models. Renaming a
    /// JsonProperty changes the wire format.
    /// </summary>
    public class CitiesGeolocation : BaseModel
    {
        /// <summary>
        /// شهر
        /// </summary>
        [JsonProperty("city")]
        public string City { get; set; }

        /// <summary>
        /// استان
        /// </summary>
        [JsonProperty("province")]
        public string Province { get; set; }

        /// <summary>
        /// کشور
        /// </summary>
        [JsonProperty("country")]
        public string Country { get; set; }

        /// <summary>
        /// آیا مرکز است
        /// </summary>
        [JsonProperty("is_capital")]
        public bool IsCapital { get; set; }

        /// <summary>
        /// عرض جغرافیایی
        /// </summary>
        [JsonProperty("lat")]
        public double Latitude { get; set; }

        /// <summary>
        /// طول جغرافیایی
        /// </summary>
        [JsonProperty("lng")]
        public double Longitude { get; set; }

    }
}
