/*
 * Records an AccessType for a UgId against an account code and the FAccId, CCId, PrjId and FPId
 * ids; it does not derive from BaseModel, so it has none of that base class's members.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class GrpAccAccess
    {
        [JsonProperty("UgId")]
        public int UgId { get; set; }

        [JsonProperty("AccCode")]
        public string AccCode { get; set; }

        [JsonProperty("FAccId")]
        public int FAccId { get; set; }

        [JsonProperty("CCId")]
        public int CCId { get; set; }

        [JsonProperty("PrjId")]
        public int PrjId { get; set; }

        [JsonProperty("AccessType")]
        public int AccessType { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }

    }
}
