/*
 * Serializable row linking a string FullId to an integer PrjId within an FPId.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class AccVsPrj : BaseModel
    {
        [JsonProperty("FullId")]
        public string FullId { get; set; }

        [JsonProperty("PrjId")]
        public int PrjId { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
