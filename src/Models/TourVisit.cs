/*
 * Records a visit to a customer under a BTId, with a status, its time and description, a linked
 * document by type and two ids, and an FPId value.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System;

namespace BaseServices.Models
{
    public class TourVisit : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("BTId")]
        public int BTId { get; set; }

        [JsonProperty("CustomerId")]
        public int CustomerId { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }

        private string _StatusTime;
        [CodePage(NeedsToConvert = false), JsonProperty("StatusTime")]
        public string StatusTime
        {
            get { return _StatusTime; }
            // Parsed with Convert.ToDateTime and stored re-formatted with DATE_TIME_FORMATING, so
            // after any set the getter returns that format, and before one it returns null; a null
            // value stores the formatted DateTime.MinValue and unparseable text throws
            // FormatException.
            set { _StatusTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }

        [JsonProperty("StatusDesc"), CodePage(NeedsToConvert = true)]
        public string StatusDesc { get; set; }

        [JsonProperty("DocType")]
        public int DocType { get; set; }

        [JsonProperty("DocId")]
        public int DocId { get; set; }

        [JsonProperty("AppDocId")]
        public int AppDocId { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
