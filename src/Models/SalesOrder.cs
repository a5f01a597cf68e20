/*
 * Holds one sales order header, keyed by Id and SONo, with account references, customer details,
 * totals, currency, verifier, approver and user. Date and time values are kept as strings. Each
 * date setter parses the incoming text with Convert.ToDateTime under the current culture and
 * stores it re-formatted with DateUtil.DATE_TIME_FORMATING. As a result, every assignment,
 * including one made during JSON deserialization, stores text in that single pattern. Text that
 * does not parse as a date makes the setter throw FormatException.
 */
using BaseServices.BaseModels;
using BaseServices.Util;
using Newtonsoft.Json;
using System;

namespace BaseServices.Models
{
    public class SalesOrder : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }
        [JsonProperty("SONo")]
        public int SONo { get; set; }
        /// <summary>
        /// The backing field stays null until the first assignment, so an order whose date was
        /// never set reads back null rather than a formatted date.
        /// </summary>
        private string _SODate;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("SODate")]
        public string SODate
        {
            get { return _SODate; }
            // A null value does not stay null: Convert.ToDateTime returns DateTime.MinValue for
            // it, and that value is what gets formatted and stored. An empty string throws
            // instead.
            set { _SODate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }
        [JsonProperty("Committed")]
        public int Committed { get; set; }
        [JsonProperty("SOReference")]
        public int SOReference { get; set; }
        /// <summary>
        /// AccId is a string, while FAccId, CCId and PrjId are ints. Its CodePage flag is false, so
        /// it is left unconverted.
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("AccId")]
        public string AccId { get; set; }
        [JsonProperty("FAccId")]
        public int FAccId { get; set; }
        [JsonProperty("CCId")]
        public int CCId { get; set; }
        [JsonProperty("PrjId")]
        public int PrjId { get; set; }
        [JsonProperty("CustomerId")]
        public int CustomerId { get; set; }
        [JsonProperty("Total")]
        public double Total { get; set; }
        [JsonProperty("Discount")]
        public double Discount { get; set; }
        [JsonProperty("Expense")]
        public double Expense { get; set; }
        /// <summary>
        /// شرح فاکتور فروش
        /// بایت تبدیل
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("SODesc")]
        public string SODesc { get; set; }
        /// <summary>
        /// بایت تبدیل
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("CustomerName")]
        public string CustomerName { get; set; }
        /// <summary>
        /// بایت تبدیل
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("CustomerPhoneNo")]
        public string CustomerPhoneNo { get; set; }
        /// <summary>
        /// بایت تبدیل
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("CustomerEcCode")]
        public string CustomerEcCode { get; set; }
        /// <summary>
        /// بایت تبدیل
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("CustomerAddress")]
        public string CustomerAddress { get; set; }
        [JsonProperty("CurrencyVal")]
        public double CurrencyVal { get; set; }
        [JsonProperty("CurrencyId")]
        public int CurrencyId { get; set; }
        [JsonProperty("VerifierId")]
        public int VerifierId { get; set; }
        /// <summary>
        /// بایت تبدیل
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("VerifierName")]
        public string VerifierName { get; set; }
        [JsonProperty("ApproverId")]
        public int ApproverId { get; set; }
        /// <summary>
        /// بایت تبدیل
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("ApproverName")]
        public string ApproverName { get; set; }
        [JsonProperty("UserId")]
        public int UserId { get; set; }
        /// <summary>
        /// ETime is formatted with the same date-time pattern as EDate. A time-only input such as
        /// "14:30" is parsed onto the current date before formatting.
        /// </summary>
        private string _ETime;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("ETime")]
        public string ETime
        {
            get { return _ETime; }
            set { _ETime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }
        private string _EDate;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("EDate")]
        public string EDate
        {
            get { return _EDate; }
            set { _EDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }
        [JsonProperty("FPId")]
        public int FPId { get; set; }
        private string _ReqDate;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("ReqDate")]
        public string ReqDate { get => _ReqDate; set => _ReqDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
    }
}
