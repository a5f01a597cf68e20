/*
 * Holds a contact record with name, phone, fax, email, EcCode, address, zip code and description,
 * plus UserId, SecId, Type and FPId ids and LRes, DRes and TRes values of int, double and string
 * type.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System;

namespace BaseServices.Models
{
    public class Leader : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name"), CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        [JsonProperty("PhoneNo"), CodePage(NeedsToConvert = true)]
        public string PhoneNo { get; set; }

        [JsonProperty("FaxNo"), CodePage(NeedsToConvert = true)]
        public string FaxNo { get; set; }

        /// <summary>
        /// Email and ZipCode set NeedsToConvert = false explicitly, while every other text field in
        /// this class sets it to true, so any handling keyed on the flag treats these two apart
        /// from the rest.
        /// </summary>
        [JsonProperty("Email"), CodePage(NeedsToConvert = false)]
        public string Email { get; set; }

        [JsonProperty("EcCode"), CodePage(NeedsToConvert = true)]
        public string EcCode { get; set; }

        [JsonProperty("Address"), CodePage(NeedsToConvert = true)]
        public string Address { get; set; }

        [JsonProperty("ZipCode"), CodePage(NeedsToConvert = false)]
        public string ZipCode { get; set; }

        [JsonProperty("LDesc"), CodePage(NeedsToConvert = true)]
        public string LDesc { get; set; }

        [JsonProperty("UserId")]
        public int UserId { get; set; }

        [JsonProperty("SecId")]
        public int SecId { get; set; }

        [JsonProperty("Type")]
        public int Type { get; set; }

        [JsonProperty("LRes")]
        public int LRes { get; set; }

        [JsonProperty("DRes")]
        public double DRes { get; set; }

        /// <summary>
        /// TRes is the only one of the three Res values that is text, and it alone among them
        /// carries the conversion flag.
        /// </summary>
        [JsonProperty("TRes"), CodePage(NeedsToConvert = true)]
        public string TRes { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
