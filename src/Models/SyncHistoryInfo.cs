/*
 * A JSON model recording one sync event: device and software identity strings, the moment of the
 * sync, and three integer keys. Its only logic is the date setter, which parses and reformats the
 * timestamp.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System;
namespace BaseServices.Models
{
    public class SyncHistoryInfo : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Model")]
        public string Model { get; set; }

        [JsonProperty("Brand")]
        public string Brand { get; set; }

        [JsonProperty("SoftwareId")]
        public string SoftwareId { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Stays null until assigned; the getter returns the reformatted string.
        /// </summary>
        private string _SyncDateTime;
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("SyncDateTime")]
        public string SyncDateTime
        {
            get { return _SyncDateTime; }
            set
            {
                // Convert.ToDateTime turns null into DateTime.MinValue and throws FormatException
                // on unparsable text, so a bad value also aborts deserialization.
                _SyncDateTime = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING);
            }
        }

        [JsonProperty("AuId")]
        public int AuId { get; set; }

        [JsonProperty("WsId")]
        public int WsId { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
