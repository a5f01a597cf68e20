using Newtonsoft.Json;
using System;
using BaseServices.Util;

namespace BaseServices.Models
{
    /// <summary>
    /// Assignment of a tour to a broker. Status and DocType are plain ints, and their values are
    /// not checked here.
    /// </summary>
    public class BrokerTour : BaseModel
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
        /// شماره تور
        /// </summary>
        [JsonProperty("TourId")]
        public int TourId { get; set; }

        /// <summary>
        /// وضعیت
        /// </summary>
        [JsonProperty("Status")]
        public int Status { get; set; }

        /// <summary>
        /// تاریخ تخصیص تور
        /// </summary>
        private string _AssignTime;
        /// <summary>
        /// Like the other time setters, this reformats on every set.
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("AssignTime")]
        public string AssignTime
        {
            get { return _AssignTime; }
            // A null value is stored as DateTime.MinValue in that format. Text that cannot be
            // parsed throws FormatException.
            set { _AssignTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        /// <summary>
        /// تاریخ شروع تور
        /// </summary>
        private string _StartTime;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("StartTime")]
        public string StartTime
        {
            get { return _StartTime; }
            set { _StartTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        /// <summary>
        /// تاریخ پایان تور
        /// </summary>
        private string _EndTime;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("EndTime")]
        public string EndTime
        {
            get { return _EndTime; }
            // Normalized the same way. Nothing here checks EndTime against StartTime.
            set { _EndTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        /// <summary>
        /// حواله تور پیشفرض
        /// </summary>
        [JsonProperty("DocType")]
        public int DocType { get; set; }

        /// <summary>
        /// گزینه ذخیره شابلون
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("Options")]
        public string Options { get; set; }

        /// <summary>
        /// کاربر ثبت نما
        /// </summary>
        [JsonProperty("UserId")]
        public int UserId { get; set; }

        /// <summary>
        /// عامل ثبت نما
        /// </summary>
        [JsonProperty("FPId")]
        public int FPId { get; set; }

    }

}
