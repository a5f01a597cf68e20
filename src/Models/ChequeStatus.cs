/*
 * Serializable row of per-account totals. CheckCount and the KolCheck total sit beside double
 * amounts such as NotVosoul, DarJaryan, Vosoul, Bargashti, BargashtiNaghd, Vagozari and Naghd.
 * Each amount has a float Darsad-prefixed counterpart. AccName, AccId and FAccName are marked for
 * code page conversion.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class ChequeStatus : BaseModel
    {
        /// <summary>
        /// An integer, while AccId below is a string marked for conversion.
        /// </summary>
        [JsonProperty("AccFullId")]
        public int AccFullId { get; set; }
        [JsonProperty("AccName")]
        [CodePage(NeedsToConvert = true)]
        public string AccName { get; set; }
        [JsonProperty("AccId")]
        [CodePage(NeedsToConvert = true)]
        public string AccId { get; set; }
        /// <summary>
        /// Has no CodePage attribute, unlike FAccName beside it.
        /// </summary>
        [JsonProperty("FAccCode")]
        public string FAccCode { get; set; }
        [JsonProperty("FAccName")]
        [CodePage(NeedsToConvert = true)]
        public string FAccName { get; set; }
        [JsonProperty("CheckCount")]
        public int CheckCount { get; set; }
        [JsonProperty("KolCheck")]
        public double KolCheck { get; set; }
        [JsonProperty("NotVosoul")]
        public double NotVosoul { get; set; }
        [JsonProperty("DarJaryan")]
        public double DarJaryan { get; set; }
        [JsonProperty("Vosoul")]
        public double Vosoul { get; set; }
        [JsonProperty("Bargashti")]
        public double Bargashti { get; set; }
        [JsonProperty("BargashtiNaghd")]
        public double BargashtiNaghd { get; set; }
        [JsonProperty("Vagozari")]
        public double Vagozari { get; set; }
        [JsonProperty("Naghd")]
        public double Naghd { get; set; }
        /// <summary>
        /// The Darsad fields are float, not double; nothing here computes them or checks them
        /// against the amounts.
        /// </summary>
        [JsonProperty("DarsadNotVosoul")]
        public float DarsadNotVosoul { get; set; }
        [JsonProperty("DarsadDarJaryan")]
        public float DarsadDarJaryan { get; set; }
        [JsonProperty("DarsadVosoul")]
        public float DarsadVosoul { get; set; }
        [JsonProperty("DarsadBargashti")]
        public float DarsadBargashti { get; set; }
        [JsonProperty("DarsadBargashtiNaghd")]
        public float DarsadBargashtiNaghd { get; set; }
        [JsonProperty("DarsadVagozari")]
        public float DarsadVagozari { get; set; }
        [JsonProperty("DarsadNaghd")]
        public float DarsadNaghd { get; set; }
        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
