using BaseServices.BaseModels;
using BaseServices.Util;
using Newtonsoft.Json;
using System;

namespace BaseServices.Models
{
    /// <summary>
    /// Payment balance of one document. With no parameterless constructor, Newtonsoft.Json has to
    /// deserialize through the constructor below.
    /// </summary>
    public class SPBalance : BaseModel
    {
        public SPBalance(int spId, int fpId, DateTime currentDateTime)
        {
            SPId = spId;
            FPId = fpId;
            // The placeholder for ExpDate and DeliveryDate is 1900-01-01, not DateTime.MinValue.
            // The date is built in the Gregorian calendar, whatever the current culture.
            ExpDate = new DateTime(1900, 1, 1);
            DeliveryDate = new DateTime(1900, 1, 1);
            // ExtDate takes the time passed in by the caller, not the clock.
            ExtDate = currentDateTime;
            // The reserves start as the text "0" or "0.0" instead of null. Cash, Check1 and the
            // Pre amounts are left at 0.
            LRes1 = "0";
            LRes2 = "0";
            DRes1 = "0.0";
            DRes2 = "0.0";
            TRes = "0";
            TRes2 = "0.0";
            TRes3 = "0.0";
            TRes4 = "0.0";
            TRes5 = "0.0";
            TRes6 = "0.0";
        }
        /// <summary>
        /// شماره سند
        /// </summary>
        public int SPId { get; set; }
        /// <summary>
        /// میزان نقد
        /// </summary>
        public double Cash { get; set; }
        /// <summary>
        /// میزان چک
        /// </summary>
        public double Check1 { get; set; }
        /// <summary>
        /// شماره سند معوق
        /// </summary>
        public int PreSPId { get; set; }
        /// <summary>
        /// میزان نقد
        /// </summary>
        public double PreCash { get; set; }
        /// <summary>
        /// میزان چک
        /// </summary>
        public double PreCheck { get; set; }
        /// <summary>
        /// تاریخ سررسید مانده
        /// </summary>
        public DateTime ExpDate { get; set; }
        /// <summary>
        /// تاریخ حمل مانده
        /// </summary>
        public DateTime DeliveryDate { get; set; }
        /// <summary>
        /// تاریخ آخرین مانده
        /// </summary>
        public DateTime ExtDate { get; set; }
        /// <summary>
        /// ماندع ریالی
        /// </summary>
        public string LRes1 { get; set; }
        /// <summary>
        /// مانده ارزی
        /// </summary>
        public string LRes2 { get; set; }
        /// <summary>
        /// مانده ریالی
        /// </summary>
        public string DRes1 { get; set; }
        /// <summary>
        /// مانده ارزی
        /// </summary>
        public string DRes2 { get; set; }
        /// <summary>
        /// شماره چک
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("TRes")]
        public string TRes { get; set; }
        /// <summary>
        /// سال مالی
        /// </summary>
        public int FPId { get; set; }
        /// <summary>
        /// Only TRes carries a JsonProperty, so these keep their C# names in JSON.
        /// </summary>
        public string TRes2 { get; set; }
        public string TRes3 { get; set; }
        public string TRes4 { get; set; }
        public string TRes5 { get; set; }
        public string TRes6 { get; set; }
    }
}
