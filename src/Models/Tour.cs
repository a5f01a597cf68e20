/*
 * Describes a tour by name, start and end tags with their SGId and EGId ids, status, activity,
 * user and FPId, and normalizes CreateTime to one date-time format when it is set.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System;

namespace BaseServices.Models
{
    public class Tour : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name"), CodePage(NeedsToConvert = true)]
        public string Name { get; set; }


        private string _CreateTime;
        [CodePage(NeedsToConvert = false), JsonProperty("CreateTime")]
        public string CreateTime
        {
            get { return _CreateTime; }
            // The value is parsed by Convert.ToDateTime under the current culture and stored
            // re-formatted, so once set the getter returns DATE_TIME_FORMATING text; null stores
            // the formatted DateTime.MinValue and unparseable text throws FormatException.
            set { _CreateTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        [JsonProperty("StartTag"), CodePage(NeedsToConvert = true)]
        public string StartTag { get; set; }

        [JsonProperty("SGId")]
        public int SGId { get; set; }

        [JsonProperty("EndTag"), CodePage(NeedsToConvert = true)]
        public string EndTag { get; set; }

        [JsonProperty("EGId")]
        public int EGId { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }

        [JsonProperty("Active")]
        public int Active { get; set; }

        [JsonProperty("UserId")]
        public int UserId { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
