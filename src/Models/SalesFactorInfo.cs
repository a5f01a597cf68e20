/*
 * Groups the parts of one sales factor into a single JSON object: the SPFactor header, its article
 * rows, its SPTax rows, the Broker, and two integer option values.
 */
using BaseServices.BaseModels;
using BaseServices.Util;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class SalesFactorInfo : BaseModel
    {
        /// <summary>
        /// کوتاه نام 
        /// بایت تبدیل
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("SalesAccount")]
        public string SalesAccount { get; set; }
        [JsonProperty("SPFactor")]
        public SPFactor SPFactor { get; set; }
        /// <summary>
        /// SalesArticleInfo extends SPArticle with the merchandise Name and Code, so each row
        /// carries display text alongside its line values.
        /// </summary>
        [JsonProperty("Articles")]
        public List<SalesArticleInfo> Articles { get; set; }
        [JsonProperty("SPTax")]
        public List<SPTax> SPTax { get; set; }
        [JsonProperty("Broker")]
        public Broker Broker { get; set; }
        [JsonProperty("OPTMerchPercentType")]
        public int OPTMerchPercentType { get; set; }
        [JsonProperty("OPTEnableOPTApplyDiscountToComm")]
        public int OPTEnableOPTApplyDiscountToComm { get; set; }
    }
}
