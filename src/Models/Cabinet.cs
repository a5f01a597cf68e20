/*
 * Serializable cabinet record with an Id, integer Code, StockRoomId and FPId. The text fields
 * Name, CDesc and TRes are marked for code page conversion.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class Cabinet : BaseModel
    {

        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Code")]
        public int Code { get; set; }


        [JsonProperty("Name")]
        [CodePage(NeedsToConvert = true)]
        public string Name { get; set; }


        /// <summary>
        /// An integer link to a stock room; this class does not check it.
        /// </summary>
        [JsonProperty("StockRoomId")]
        public int StockRoomId { get; set; }


        [JsonProperty("CDesc")]
        [CodePage(NeedsToConvert = true)]
        public string CDesc { get; set; }


        /// <summary>
        /// Part of the LRes, DRes and TRes trio; only the string member carries a CodePage mark.
        /// </summary>
        [JsonProperty("LRes")]
        public int LRes { get; set; }


        [JsonProperty("DRes")]
        public double DRes { get; set; }


        [JsonProperty("TRes")]
        [CodePage(NeedsToConvert = true)]
        public string TRes { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }

    }
}
