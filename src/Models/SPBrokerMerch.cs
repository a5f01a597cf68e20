/*
 * Describes one merchandise line for a broker: the item and its stock room by id, code and name,
 * and the factor amount, unit price, discount, total price and description.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class SPBrokerMerch : BaseModel
    {
        [JsonProperty("MerchandiseId")]
        public int MerchandiseId { get; set; }

        /// <summary>
        /// The code is flagged NeedsToConvert = false, while the merchandise name, stock room name
        /// and factor description are flagged true.
        /// </summary>
        [JsonProperty("MerchandiseCode"), CodePage(NeedsToConvert = false)]
        public string MerchandiseCode { get; set; }

        [JsonProperty("MerchandiseName"), CodePage(NeedsToConvert = true)]
        public string MerchandiseName { get; set; }

        [JsonProperty("StockRoomId")]
        public int StockRoomId { get; set; }

        [JsonProperty("StockRoomName"), CodePage(NeedsToConvert = true)]
        public string StockRoomName { get; set; }

        [JsonProperty("FactorAmount")]
        public double FactorAmount { get; set; }

        [JsonProperty("FactorUnitPrice")]
        public double FactorUnitPrice { get; set; }

        [JsonProperty("FactorDiscount")]
        public double FactorDiscount { get; set; }

        /// <summary>
        /// FactorTotalPrice is stored as supplied, not computed from amount, unit price and
        /// discount, so nothing in this class keeps the four values consistent.
        /// </summary>
        [JsonProperty("FactorTotalPrice")]
        public double FactorTotalPrice { get; set; }

        [JsonProperty("FactorDescription"), CodePage(NeedsToConvert = true)]
        public string FactorDescription { get; set; }

        public SPBrokerMerch()
        {

        }
    }
}
