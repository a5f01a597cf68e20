/*
 * Serializable sales order row with camelCase JSON keys. CodePage attributes mark which string
 * properties need code page conversion (NeedsToConvert true) and which do not. SODate and ReqDate
 * are parsed and reformatted on set, so they always hold DateUtil.DATE_TIME_FORMATING text.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System;

namespace BaseServices.Models
{
    public class BookSalesOrder : BaseModel
    {
        [JsonProperty("soNo")]
        public int SONo { get; set; }

        /// <summary>
        /// Backing store for SODate; the getter returns it unchanged.
        /// </summary>
        private string _SODate;

        /// <summary>
        /// Marked NeedsToConvert false; the setter throws FormatException on unparsable input and
        /// turns null into DateTime.MinValue.
        /// </summary>
        [JsonProperty("soDate")]
        [CodePage(NeedsToConvert = false)]
        public string SODate { get { return _SODate; } set { _SODate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        [JsonProperty("soReference")]
        public int SOReference { get; set; }

        private string _ReqDate;

        /// <summary>
        /// Normalized the same way as SODate, with the same failure on unparsable input.
        /// </summary>
        [JsonProperty("reqDate")]
        [CodePage(NeedsToConvert = false)]
        public string ReqDate { get { return _ReqDate; } set { _ReqDate = Convert.ToDateTime(value).ToString(DateUtil.DATE_TIME_FORMATING); } }

        [JsonProperty("customerName")]
        [CodePage(NeedsToConvert = true)]
        public string CustomerName { get; set; }

        [JsonProperty("accId")]
        public int ACCId { get; set; }

        [JsonProperty("accName")]
        [CodePage(NeedsToConvert = true)]
        public string ACCName { get; set; }

        [JsonProperty("detailAccName")]
        [CodePage(NeedsToConvert = true)]
        public string DetAccName { get; set; }

        [JsonProperty("ccName")]
        [CodePage(NeedsToConvert = true)]
        public string CCName { get; set; }

        [JsonProperty("prjName")]
        [CodePage(NeedsToConvert = true)]
        public string PrjName { get; set; }

        [JsonProperty("soDesc")]
        [CodePage(NeedsToConvert = true)]
        public string SODesc { get; set; }

        [JsonProperty("status")]
        [CodePage(NeedsToConvert = true)]
        public string Status { get; set; }

        /// <summary>
        /// An integer flag kept separately from the string Status, which is marked for conversion.
        /// </summary>
        [JsonProperty("statusFlag")]
        public int StatusFlag { get; set; }

        [JsonProperty("exporterUser")]
        [CodePage(NeedsToConvert = true)]
        public string ExporterUser { get; set; }

        [JsonProperty("userId")]
        public int UserId { get; set; }

        /// <summary>
        /// SOId and AppSOId are two separate integer ids; nothing here links one to the other.
        /// </summary>
        [JsonProperty("soId")]
        public int SOId { get; set; }

        [JsonProperty("appSOId")]
        public int AppSOId { get; set; }
    }
}
