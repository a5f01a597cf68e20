using Newtonsoft.Json;
using System;
using BaseServices.Util;

namespace BaseServices.Models
{
    /// <summary>
    /// Status and Active are plain ints, and their values are not checked here.
    /// </summary>
    public class BrokerTarget : BaseModel
    {
        /// <summary>
        /// شماره
        /// </summary>
        [JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// شناسه بازاریاب
        /// </summary>
        [JsonProperty("BrokerId")]
        public int BrokerId { get; set; }

        /// <summary>
        /// شماره هدف
        /// </summary>
        [JsonProperty("TargetId")]
        public int TargetId { get; set; }

        /// <summary>
        /// نام هدف
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("TargetName")]
        public string TargetName { get; set; }

        /// <summary>
        /// وضعیت
        /// </summary>
        [JsonProperty("Status")]
        public int Status { get; set; }

        /// <summary>
        /// فعال
        /// </summary>
        [JsonProperty("Active")]
        public int Active { get; set; }

        /// <summary>
        /// تاریخ تخصیص هدف
        /// </summary>
        private string _AssignTime;
        /// <summary>
        /// Each of the three time setters parses its input and stores it in
        /// DateUtil.DATE_TIME_FORMATING.
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("AssignTime")]
        public string AssignTime
        {
            get { return _AssignTime; }
            // A null value is stored as DateTime.MinValue in that format, and text that cannot be
            // parsed throws FormatException.
            set { _AssignTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        /// <summary>
        /// تاریخ شروع هدف
        /// </summary>
        private string _StartTime;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("StartTime")]
        public string StartTime
        {
            get { return _StartTime; }
            // Normalized like AssignTime. Nothing here checks that StartTime comes before EndTime.
            set { _StartTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        /// <summary>
        /// تاریخ پایان هدف
        /// </summary>
        private string _EndTime;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("EndTime")]
        public string EndTime
        {
            get { return _EndTime; }
            // Unparsable text throws here as well, which aborts deserialization of the whole
            // target.
            set { _EndTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        /// <summary>
        /// سقف هدف فروش مبلغی
        /// </summary>
        [JsonProperty("TargetAmountCeiling")]
        public double TargetAmountCeiling { get; set; }

        /// <summary>
        /// سقف هدف فروش قیمتی
        /// </summary>
        [JsonProperty("TargetPriceCeiling")]
        public double TargetPriceCeiling { get; set; }

        /// <summary>
        /// درصد سهم بازاریاب
        /// </summary>
        [JsonProperty("BrokerPercentageShare")]
        public double BrokerPercentageShare { get; set; }

        /// <summary>
        /// گزینه ذخیره شابلون
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("Options")]
        public string Options { get; set; }

        /// <summary>
        /// کاربر ثبت
        /// </summary>
        [JsonProperty("UserId")]
        public int UserId { get; set; }

        /// <summary>
        /// عامل ثبت 
        /// </summary>
        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
