/*
 * Serializable row linking a string FullId to an integer CCId within an FPId.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class AccVsCC : BaseModel
    {
        [JsonProperty("FullId")]
        public string FullId { get; set; }

        [JsonProperty("CCId")]
        public int CCId { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
