using BaseServices.Util;
using Newtonsoft.Json;
using System;

namespace BaseServices.Models
{
    public class CustomerBill : BaseModel
    {
        /// <summary>
        /// ردیف
        /// </summary>
        [JsonProperty("Row")]
        public int Row { get; set; }

        /// <summary>
        /// تاریخ سند
        /// </summary>

        private string _Date;
        /// <summary>
        /// The setter parses the incoming text and stores it in DateUtil.DATE_TIME_FORMATING, so
        /// once set, Date never returns the caller's original text.
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("Date")]
        public string Date
        {
            get { return _Date; }
            // A null value is stored as DateTime.MinValue in that format. Text that
            // Convert.ToDateTime cannot parse under the current culture throws FormatException,
            // which fails deserialization of the whole bill.
            set { _Date = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        /// <summary>
        /// شرح آرتیکل
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("Desc")]
        public string Desc { get; set; }

        /// <summary>
        /// میزان بدهکار
        /// </summary>
        [JsonProperty("Debit")]
        public double Debit { get; set; }

        /// <summary>
        /// میزان بستانکار
        /// </summary>
        [JsonProperty("Credit")]
        public double Credit { get; set; }

        /// <summary>
        /// مانده در ستون آرتیکل ها
        /// </summary>
        [JsonProperty("Balance")]
        public double Balance { get; set; }

        /// <summary>
        /// شماره ثبت
        /// </summary>
        [JsonProperty("SanadNo")]
        public int SanadNo { get; set; }

        /// <summary>
        /// آیدی آرتیکل
        /// </summary>
        [JsonProperty("ArticleId")]
        public int ArticleId { get; set; }

        /// <summary>
        /// عامل
        /// </summary>
        [JsonProperty("FPId")]
        public int FPId { get; set; }

    }
}
