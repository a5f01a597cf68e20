/*
 * Holds one extra broker's share on a sales order. It is linked by SOId and FPId and carries a
 * BrokerPercent, a BDesc text, a CommissionAmount and an integer Type. It has three account
 * groups: main, Cost and Income. In each group the account is a string id and the FAccId, CCId and
 * PrjId values are ints.
 */
using BaseServices.BaseModels;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class SalesOrderOtherBrokers : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }
        [JsonProperty("BrokerId")]
        public int BrokerId { get; set; }
        [JsonProperty("SOId")]
        public int SOId { get; set; }
        [JsonProperty("BrokerPercent")]
        public double BrokerPercent { get; set; }
        /// <summary>
        /// Unlike the flagged text fields in other models, BDesc carries no CodePage attribute.
        /// </summary>
        [JsonProperty("BDesc")]
        public string BDesc { get; set; }
        [JsonProperty("FPId")]
        public int FPId { get; set; }
        [JsonProperty("AccId")]
        public string AccId { get; set; }
        [JsonProperty("FAccId")]
        public int FAccId { get; set; }
        [JsonProperty("CCId")]
        public int CCId { get; set; }
        [JsonProperty("PrjId")]
        public int PrjId { get; set; }
        /// <summary>
        /// The Cost and Income groups repeat the four-field shape of the main group, so a change to
        /// one group's shape should be made to all three.
        /// </summary>
        [JsonProperty("CostAccId")]
        public string CostAccId { get; set; }
        [JsonProperty("CostFAccId")]
        public int CostFAccId { get; set; }
        [JsonProperty("CostCCId")]
        public int CostCCId { get; set; }
        [JsonProperty("CostPrjId")]
        public int CostPrjId { get; set; }
        [JsonProperty("IncomeAccId")]
        public string IncomeAccId { get; set; }
        [JsonProperty("IncomeFAccId")]
        public int IncomeFAccId { get; set; }
        [JsonProperty("IncomeCCId")]
        public int IncomeCCId { get; set; }
        [JsonProperty("IncomePrjId")]
        public int IncomePrjId { get; set; }
        [JsonProperty("CommissionAmount")]
        public double CommissionAmount { get; set; }
        [JsonProperty("Type")]
        public int Type { get; set; }
    }
}
