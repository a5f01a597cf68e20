/*
 * Holds a named target with status, activity, user and FPId values, and normalizes CreateTime to
 * one date-time format whenever it is set.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System;

namespace BaseServices.Models
{
    public class Target : BaseModel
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
            // Convert.ToDateTime parses with the current culture and the result is re-rendered
            // with DATE_TIME_FORMATING; null becomes DateTime.MinValue and unparseable text throws
            // FormatException.
            set { _CreateTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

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
