/*
 * Tracks the processing state of one sales order, identified by SOId and FPId. It holds integer
 * flags for approved, edited, errored and retrieved, with matching time strings, plus a post time,
 * a posting position and a BTId. Each time setter parses the value with Convert.ToDateTime and
 * stores it re-formatted with DateUtil.DATE_TIME_FORMATING, so unparsable text throws and null is
 * stored as DateTime.MinValue formatted.
 */
using BaseServices.BaseModels;
using BaseServices.Util;
using Newtonsoft.Json;
using System;

namespace BaseServices.Models
{
    public class SalesOrderInfo : BaseModel
    {
        [JsonProperty("SOId")]
        public int SOId { get; set; }
        [JsonProperty("FPId")]
        public int FPId { get; set; }
        [JsonProperty("Approved")]
        public int Approved { get; set; }
        /// <summary>
        /// The backing fields start null, so a step that never happened reads null until its time
        /// is assigned.
        /// </summary>
        private string _ApproveStartTime;
        [JsonProperty("ApproveStartTime")]
        public string ApproveStartTime
        {
            get { return _ApproveStartTime; }
            set { _ApproveStartTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }
        private string _ApproveEndTime;
        [JsonProperty("ApproveEndTime")]
        public string ApproveEndTime
        {
            get { return _ApproveEndTime; }
            set { _ApproveEndTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }
        [JsonProperty("Edited")]
        public int Edited { get; set; }
        private string _EditStartTime;
        [JsonProperty("EditStartTime")]
        public string EditStartTime
        {
            get { return _EditStartTime; }
            set { _EditStartTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }
        private string _EditEndTime;
        [JsonProperty("EditEndTime")]
        public string EditEndTime
        {
            get { return _EditEndTime; }
            set { _EditEndTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        }
        [JsonProperty("Errored")]
        public int Errored { get; set; }
        private string _ErrorTime;
        /// <summary>
        /// Same parse-and-format setter, written in expression-bodied form.
        /// </summary>
        [JsonProperty("ErrorTime")]
        public string ErrorTime { get => _ErrorTime; set => _ErrorTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        [JsonProperty("Retrieved")]
        public int Retrieved { get; set; }
        private string _RetrieveTime;
        [JsonProperty("RetrieveTime")]
        public string RetrieveTime { get => _RetrieveTime; set => _RetrieveTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        private string _PostTime;
        [JsonProperty("PostTime")]
        public string PostTime { get => _PostTime; set => _PostTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); }
        /// <summary>
        /// Latitude and longitude are plain doubles without a range check; an unset position reads
        /// 0 and 0.
        /// </summary>
        [JsonProperty("PostLatitude")]
        public double PostLatitude { get; set; }
        [JsonProperty("PostLongitude")]
        public double PostLongitude { get; set; }
        [JsonProperty("BTId")]
        public int BTId { get; set; }
    }
}
