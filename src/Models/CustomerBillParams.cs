using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Filter for a customer statement. A numeric field missing from the JSON stays 0, which looks
    /// the same as an explicit 0. Unlike CustomerBill.Date, StartDate and EndDate are kept as sent,
    /// with no parsing or reformatting.
    /// </summary>
    public class CustomerBillParams : BaseModel
    {
        /// <summary>
        /// آیدی تفصیلی مشتری
        /// </summary>
        [JsonProperty("CustomerId")]
        public int CustomerId { get; set; }

        /// <summary>
        /// کد حساب
        /// </summary>
        [JsonProperty("AccId")]
        public string AccId { get; set; }

        /// <summary>
        /// آیدی ارز 
        /// </summary>
        [JsonProperty("FAccId")]
        public int FAccId { get; set; }

        /// <summary>
        /// آیدی مرکز هزینه
        /// </summary>
        [JsonProperty("CCId")]
        public int CCId { get; set; }

        /// <summary>
        /// آیدی پروژه
        /// </summary>
        [JsonProperty("PrjId")]
        public int PrjId { get; set; }

        /// <summary>
        /// عامل
        /// </summary>
        [JsonProperty("FPId")]
        public int FPId { get; set; }

        /// <summary>
        /// آدرس تاریخ شروع بازه
        /// </summary>
        [JsonProperty("StartDate")]
        public string StartDate { get; set; }

        /// <summary>
        /// تاریخ پایان بازه
        /// </summary>
        [JsonProperty("EndDate")]
        public string EndDate { get; set; }

        /// <summary>
        /// شناسه کاربر
        /// </summary>
        [JsonProperty("UserId")]
        public int UserId { get; set; }

        /// <summary>
        /// شماره سند یا قرارداد
        /// </summary>
        [JsonProperty("FactorNo")]
        public int FactorNo { get; set; }

        /// <summary>
        /// نوع سند یا قرارداد
        /// </summary>
        [JsonProperty("FactorType")]
        public int FactorType { get; set; }
    }
}
