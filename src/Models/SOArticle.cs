/*
 * Holds one row of a document. The row is keyed by Id, tied to its parent through SOId, and
 * carries merchandise, amount, unit and unit-price values, a free-text description and two
 * serial-number strings. The CodePage attribute marks which strings are flagged for conversion.
 */
using BaseServices.BaseModels;
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class SOArticle : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }
        [JsonProperty("SOId")]
        public int SOId { get; set; }
        [JsonProperty("MerchandiseId")]
        public int MerchandiseId { get; set; }
        [JsonProperty("Amount")]
        public double Amount { get; set; }
        [JsonProperty("UnitId")]
        public int UnitId { get; set; }
        [JsonProperty("UnitPrice")]
        public double UnitPrice { get; set; }
        /// <summary>
        /// شرح سطر فاکتور
        /// بایت تبدیل
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("SOADesc")]
        public string SOADesc { get; set; }
        [JsonProperty("Remainder")]
        public double Remainder { get; set; }
        [JsonProperty("FPId")]
        public int FPId { get; set; }
        [JsonProperty("Amount1")]
        public double Amount1 { get; set; }
        [JsonProperty("Amount2")]
        public double Amount2 { get; set; }
        /// <summary>
        /// Both serial numbers are flagged NeedsToConvert = false, unlike SOADesc, so code that
        /// reads the flag leaves them as they are.
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("SerialNo1")]
        public string SerialNo1 { get; set; }
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("SerialNo2")]
        public string SerialNo2 { get; set; }
    }
}
