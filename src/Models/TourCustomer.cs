/*
 * Links a customer to a tour by TourId and CustomerId, with an AccId string, FAccId, CCId, PrjId
 * and CGId ids, and Active and FPId values.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class TourCustomer : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("TourId")]
        public int TourId { get; set; }

        [JsonProperty("CustomerId")]
        public int CustomerId { get; set; }

        /// <summary>
        /// AccId is the only text field here and is flagged NeedsToConvert = false, so it is marked
        /// as needing no codepage conversion.
        /// </summary>
        [JsonProperty("AccId")]
        [CodePage(NeedsToConvert = false)]
        public string AccId { get; set; }

        [JsonProperty("FAccId")]
        public int FAccId { get; set; }

        [JsonProperty("CCId")]
        public int CCId { get; set; }

        [JsonProperty("PrjId")]
        public int PrjId { get; set; }

        [JsonProperty("CGId")]
        public int CGId { get; set; }

        [JsonProperty("Active")]
        public int Active { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }

    }
}
