/*
 * Joins a CustomerGeoLocation link row with a Customer and a GeoLocation; with no constructor
 * declared, every member starts null.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class CustomerGeolocationInfo : BaseModel
    {
        [JsonProperty("CustomerGeoLocation")]
        public CustomerGeoLocation CustomerGeoLocation { get; set; }

        [JsonProperty("Customer")]
        public Customer Customer { get; set; }

        [JsonProperty("GeoLocation")]
        public GeoLocation GeoLocation { get; set; }
    }
}
