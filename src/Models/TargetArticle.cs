/*
 * Holds one line of a target: the owning target by TargetId, the merchandise by id and name, an
 * amount and a price, plus status, activity and FPId values.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class TargetArticle : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("TargetId")]
        public int TargetId { get; set; }

        [JsonProperty("MerchandiseId")]
        public int MerchandiseId { get; set; }

        [JsonProperty("MerchandiseName"), CodePage(NeedsToConvert = true)]
        public string MerchandiseName { get; set; }

        /// <summary>
        /// Amount and Price are kept as separate doubles; no line total is derived from them here.
        /// </summary>
        [JsonProperty("Amount")]
        public double Amount { get; set; }

        [JsonProperty("Price")]
        public double Price { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }

        [JsonProperty("Active")]
        public int Active { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
