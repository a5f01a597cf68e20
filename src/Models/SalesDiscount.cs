/*
 * Holds one discount value for a MerchId and an FPId, with an integer Type. Unlike most models
 * here it has no BaseModel base.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class SalesDiscount
    {
        [JsonProperty("MerchId")]
        public int MerchId { get; set; }
        [JsonProperty("Discount")]
        public double Discount { get; set; }
        [JsonProperty("Type")]
        public int Type { get; set; }
        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
