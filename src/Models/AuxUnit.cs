namespace BaseServices.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// An auxiliary unit for one MerchId with a numeric Factor, scoped by FPId.
    /// </summary>
    public class AuxUnit : BaseModel
    {
        private string _TRes;

        [JsonProperty("MerchId")]
        public int MerchId { get; set; }

        [JsonProperty("UnitId")]
        public int UnitId { get; set; }

        [JsonProperty("Factor")]
        public double Factor { get; set; }

        [JsonProperty("LRes")]
        public int LRes { get; set; }

        [JsonProperty("DRes")]
        public double DRes { get; set; }

        /// <summary>
        /// Writes store the toLanlafen form and reads return the fromLanlafen form, so the backing
        /// field never holds the text as given.
        /// </summary>
        [JsonProperty("TRes")]
        public string TRes
        {
            get { return _codepageService.fromLanlafen(_TRes); }
            set { _TRes = _codepageService.toLanlafen(value); }
        }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
