/*
 * Maps a JSON record that ties a MerchId and an FPId to a double PValue, an integer PType and the
 * LRes, DRes and TRes fields. DRes and TRes carry CodePage(NeedsToConvert = true), the same flag
 * Merchandise puts on its text fields. Unlike Merchandise, this class does not derive from
 * BaseModel, and none of its accessors converts anything itself.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace BaseServices.Models
{
    /// <summary>
    /// PValue is stored exactly as given, and nothing here ties its range to PType.
    /// </summary>
    public class MerchPercent
    {
        /// <summary>
        /// Id
        /// </summary>
        /// 
        [JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// MerchId
        /// </summary>
        /// 
        [JsonProperty("MerchId")]
        public int MerchId { get; set; }

        /// <summary>
        /// PValue
        /// </summary>
        /// 
        [JsonProperty("PValue")]
        public double PValue { get; set; }

        /// <summary>
        /// PType
        /// </summary>
        /// 
        [JsonProperty("PType")]
        public int PType { get; set; }

        /// <summary>
        /// LRes
        /// </summary>
        /// 
        [JsonProperty("LRes")]
        public int LRes { get; set; }

        /// <summary>
        /// DRes
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("DRes")]
        public string DRes { get; set; }

        /// <summary>
        /// TRes
        /// </summary>
        /// 
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("TRes")]
        public string TRes { get; set; }

        /// <summary>
        /// FPId
        /// </summary>
        /// 
        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
