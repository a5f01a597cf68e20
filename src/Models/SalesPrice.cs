/*
 * Holds two price values, Val1 and Val2, for a MerchId and FPId, with an integer Type and LRes,
 * DRes and TRes values of int, double and string type. It has no base class, and TRes has no
 * CodePage flag.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class SalesPrice
    {
        [JsonProperty("MerchId")]
        public int MerchId { get; set; }
        [JsonProperty("Val1")]
        public double Val1 { get; set; }
        [JsonProperty("Val2")]
        public double Val2 { get; set; }
        [JsonProperty("Type")]
        public int Type { get; set; }
        [JsonProperty("LRes")]
        public int LRes { get; set; }
        [JsonProperty("DRes")]
        public double DRes { get; set; }
        [JsonProperty("TRes")]
        public string TRes { get; set; }
        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
