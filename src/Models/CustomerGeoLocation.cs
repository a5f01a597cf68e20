using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Links a customer to one geolocation. Default and Active are ints, not bools, and their
    /// values are not checked here.
    /// </summary>
    public class CustomerGeoLocation : BaseModel
    {

        /// <summary>
        /// شماره
        /// </summary>
        [JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// شماره تفصیلی مشتری
        /// </summary>
        [JsonProperty("CustomerId")]
        public int CustomerId { get; set; }
        /// <summary>
        /// شماره موقعیت جغرافیایی مشتری
        /// </summary>
        [JsonProperty("GeoLocationId")]
        public int GeoLocationId { get; set; }

        /// <summary>
        /// مکان جغرافیایی انتخابی
        /// </summary>
        [JsonProperty("Default")]
        public int Default { get; set; }

        /// <summary>
        /// فعال
        /// </summary>
        [JsonProperty("Active")]
        public int Active { get; set; }

        /// <summary>
        /// کاربر ثبت نما
        /// </summary>
        [JsonProperty("UserId")]
        public int UserId { get; set; }

        /// <summary>
        /// عامل ثبت نما
        /// </summary>
        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
