using Newtonsoft.Json;
using System;
using BaseServices.Util;

namespace BaseServices.Models
{
    /// <summary>
    /// BrokerName, TourName and CustomerName are flagged for code-page conversion, and LocationTime
    /// is not. Latitude and Longitude are plain doubles with no range check.
    /// </summary>
    public class BrokerTrack : BaseModel
    {
        /// <summary>
        /// شماره
        /// </summary>
        [JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// شماره تور بازاریاب
        /// </summary>
        [JsonProperty("BTId")]
        public int BTId { get; set; }

        /// <summary>
        /// شماره بازاریاب
        /// </summary>
        [JsonProperty("BrokerId")]
        public int BrokerId { get; set; }

        /// <summary>
        /// نام بازاریاب
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("BrokerName")]
        public string BrokerName { get; set; }

        /// <summary>
        /// شماره تور
        /// </summary>
        [JsonProperty("TourId")]
        public int TourId { get; set; }

        /// <summary>
        /// نام تور
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("TourName")]
        public string TourName { get; set; }

        /// <summary>
        /// شماره تفصیلی مشتری
        /// </summary>
        [JsonProperty("CustomerId")]
        public int CustomerId { get; set; }

        /// <summary>
        /// نام مشتری
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("CustomerName")]
        public string CustomerName { get; set; }

        /// <summary>
        /// زمان ثبت موقعیت
        /// </summary>
        private string _LocationTime;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("LocationTime")]
        public string LocationTime
        {
            get { return _LocationTime; }
            // The value is stored in DateUtil.DATE_TIME_FORMATING. Null becomes DateTime.MinValue,
            // and text that cannot be parsed throws FormatException.
            set { _LocationTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        /// <summary>
        /// عرض جغرافیاگی
        /// </summary>
        [JsonProperty("Latitude")]
        public double Latitude { get; set; }

        /// <summary>
        /// طول جغرافیاگی
        /// </summary>
        [JsonProperty("Longitude")]
        public double Longitude { get; set; }

        /// <summary>
        /// حواله تور
        /// </summary>
        [JsonProperty("DocType")]
        public int DocType { get; set; }

        /// <summary>
        /// حواله عامل تور
        /// </summary>
        [JsonProperty("DocId")]
        public int DocId { get; set; }

        /// <summary>
        /// حواله شماره تور
        /// </summary>
        [JsonProperty("DocNo")]
        public int DocNo { get; set; }

    }
}
