/*
 * Maps a posted customer record: ids, counters, two code-page-flagged text fields and three date
 * strings. Each date setter keeps null as null. Any other value is parsed by Convert.ToDateTime
 * under the current culture and stored in the DATE_TIME_FORMATING form, so an empty or unparsable
 * string throws FormatException before the field changes. DateConvertion parses that stored form
 * back into a DateTime. The static IsValidDate tests a string against a format the caller
 * supplies, without throwing.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System.Globalization;

namespace BaseServices.Models
{
    public class PostedCustomerInfo : BaseModel
    {
        /// <summary>
        /// Id
        /// </summary>
        /// 
        [JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// Name
        /// </summary>
        /// 
        [JsonProperty("Name")]
        [CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        /// <summary>
        /// SubscriptionNo
        /// </summary>
        /// 
        [JsonProperty("SubscriptionNo")]
        [CodePage(NeedsToConvert = true)]
        public string SubscriptionNo { get; set; }

        /// <summary>
        /// UserId
        /// </summary>
        /// 
        [JsonProperty("UserId")]
        public int UserId { get; set; }

        /// <summary>
        /// FPId
        /// </summary>
        /// 
        [JsonProperty("FPId")]
        public int FPId { get; set; }

        /// <summary>
        /// Status
        /// </summary>
        /// 
        [JsonProperty("Status")]
        public int Status { get; set; }

        /// <summary>
        /// Check
        /// </summary>
        /// 
        [JsonProperty("Check")]
        public int Check { get; set; }

        /// <summary>
        /// NumberOfRequest
        /// </summary>
        /// 
        [JsonProperty("NumberOfRequest")]
        public int NumberOfRequest { get; set; }


        /// <summary>
        /// Unlike the LoginInfo date setters, these setters keep null as null instead of turning it
        /// into DateTime.MinValue.
        /// </summary>
        private string _PostDate;
        /// <summary>
        /// PostDate
        /// </summary>
        /// 
        [JsonProperty("PostDate")]
        [CodePage(NeedsToConvert = false)]
        public string PostDate { get { return _PostDate; } set { _PostDate = value == null ? null : Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        private string _CheckDate;
        /// <summary>
        /// CheckDate
        /// </summary>
        /// 
        [JsonProperty("CheckDate")]
        [CodePage(NeedsToConvert = false)]
        public string CheckDate { get { return _CheckDate; } set { _CheckDate = value == null ? null : Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        /// <summary>
        /// Returns true only when value matches dateFormats exactly under the invariant culture. A
        /// null value yields false, and the parsed date is discarded.
        /// </summary>
        public static bool IsValidDate(string? value, string? dateFormats)
        {
            return DateTime.TryParseExact(value, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);                  
        }

        /// <summary>
        /// RequestOfCheck
        /// </summary>
        /// 
        [JsonProperty("RequestOfCheck")]
        public int RequestOfCheck { get; set; }

        private string _LatestTimeForRequestOfCheck;
        /// <summary>
        /// LatestTimeForRequestOfCheck
        /// </summary>
        /// 
        [JsonProperty("LatestTimeForRequestOfCheck")]
        [CodePage(NeedsToConvert = false)]
        public string LatestTimeForRequestOfCheck { get { return _LatestTimeForRequestOfCheck; } set { _LatestTimeForRequestOfCheck = value == null ? null : Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        /// <summary>
        /// Works as the inverse of the date setters, so a string they stored, such as PostDate,
        /// parses back. Input in any other layout throws FormatException, and a null argument
        /// throws ArgumentNullException.
        /// </summary>
        public DateTime DateConvertion(string Input)
        {
            return DateTime.ParseExact(Input, DateUtil.DATE_TIME_FORMATING, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NeedSync
        /// </summary>
        /// 
        [JsonProperty("NeedSync")]
        public int NeedSync { get; set; }
    }
}
