/*
 * Serializable broker record. CodePage attributes mark free-text fields such as Name, PhoneNo,
 * FaxNo, EcCode, Address, BDesc and TRes for conversion. Email, ZipCode and the string account ids
 * are marked NeedsToConvert false. Three account groups (the main one, Cost and Income) each pair
 * a string id with an integer F-prefixed id and a CCId and PrjId.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class Broker : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name")]
        [CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        [JsonProperty("PhoneNo")]
        [CodePage(NeedsToConvert = true)]
        public string PhoneNo { get; set; }

        [JsonProperty("FaxNo")]
        [CodePage(NeedsToConvert = true)]
        public string FaxNo { get; set; }

        /// <summary>
        /// Marked NeedsToConvert false, like ZipCode, so code page conversion leaves it as given.
        /// </summary>
        [JsonProperty("Email")]
        [CodePage(NeedsToConvert = false)]
        public string Email { get; set; }

        [JsonProperty("EcCode")]
        [CodePage(NeedsToConvert = true)]
        public string EcCode { get; set; }

        [JsonProperty("Address")]
        [CodePage(NeedsToConvert = true)]
        public string Address { get; set; }

        [JsonProperty("ZipCode")]
        [CodePage(NeedsToConvert = false)]
        public string ZipCode { get; set; }

        [JsonProperty("BDesc")]
        [CodePage(NeedsToConvert = true)]
        public string BDesc { get; set; }

        /// <summary>
        /// A string marked not to convert; the matching FAccId is an integer.
        /// </summary>
        [JsonProperty("AccId")]
        [CodePage(NeedsToConvert = false)]
        public string AccId { get; set; }

        [JsonProperty("FAccId")]
        public int FAccId { get; set; }

        /// <summary>
        /// CostAccId and IncomeAccId mirror AccId as unconverted strings, each with its own integer
        /// F-prefixed id.
        /// </summary>
        [JsonProperty("CostAccId")]
        [CodePage(NeedsToConvert = false)]
        public string CostAccId { get; set; }

        [JsonProperty("CostFAccId")]
        public int CostFAccId { get; set; }

        [JsonProperty("IncomeAccId")]
        [CodePage(NeedsToConvert = false)]
        public string IncomeAccId { get; set; }

        [JsonProperty("IncomeFAccId")]
        public int IncomeFAccId { get; set; }

        /// <summary>
        /// CommissionPercent and CommissionAmount are stored independently; nothing here derives
        /// one from the other.
        /// </summary>
        [JsonProperty("CommissionPercent")]
        public double CommissionPercent { get; set; }

        [JsonProperty("CommissionAmount")]
        public double CommissionAmount { get; set; }

        /// <summary>
        /// CurrencyVal and CurrencyId are separate fields; no conversion between currencies happens
        /// in this class.
        /// </summary>
        [JsonProperty("CurrencyVal")]
        public double CurrencyVal { get; set; }

        [JsonProperty("CurrencyId")]
        public int CurrencyId { get; set; }

        [JsonProperty("InitBal")]
        public double InitBal { get; set; }

        [JsonProperty("UserId")]
        public int UserId { get; set; }

        [JsonProperty("SecId")]
        public int SecId { get; set; }

        [JsonProperty("Type")]
        public int Type { get; set; }

        /// <summary>
        /// LRes, DRes and TRes form an int, double and string trio, also seen in Cabinet; only TRes
        /// is marked for conversion.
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

        /// <summary>
        /// CCId and PrjId belong to the main account; the Cost and Income pairs below follow the
        /// same pattern.
        /// </summary>
        [JsonProperty("CCId")]
        public int CCId { get; set; }

        [JsonProperty("PrjId")]
        public int PrjId { get; set; }

        [JsonProperty("CostCCId")]
        public int CostCCId { get; set; }

        [JsonProperty("CostPrjId")]
        public int CostPrjId { get; set; }

        [JsonProperty("IncomeCCId")]
        public int IncomeCCId { get; set; }

        [JsonProperty("IncomePrjId")]
        public int IncomePrjId { get; set; }
    }
}
