/*
 * Links an integer SpId and an integer FPId to an AccId held as a string, using JSON keys that
 * match the property names exactly.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class AccSpAcc : BaseModel
    {
        [JsonProperty("SpId")]
        public int SpId { get; set; }

        [JsonProperty("AccId")]
        public string AccId { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
