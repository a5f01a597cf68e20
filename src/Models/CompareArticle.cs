/*
 * Serializable result of comparing a posted article with a registered one: a Status, both ids, and
 * amount, merchandise and unit price changes. MerchandiseName is marked for code page conversion.
 * A copy constructor clones these fields.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class CompareArticle : BaseModel
    {
        /// <summary>
        /// Json.NET uses this public parameterless constructor when it deserializes.
        /// </summary>
        public CompareArticle() { }

        /// <summary>
        /// Copies all seven declared properties one by one, so any property added later must be
        /// added here too. A null argument throws NullReferenceException.
        /// </summary>
        public CompareArticle(CompareArticle compareArticle)
        {
            Status = compareArticle.Status;
            PostedArticleId = compareArticle.PostedArticleId;
            RegisteredArticleId = compareArticle.RegisteredArticleId;
            AmountValueChanged = compareArticle.AmountValueChanged;
            MerchandiseValueChanged = compareArticle.MerchandiseValueChanged;
            UnitPriceValueChange = compareArticle.UnitPriceValueChange;
            MerchandiseName = compareArticle.MerchandiseName;
        }

        [JsonProperty("Status")]
        public int Status { get; set; }

        [JsonProperty("PostedArticleId")]
        public int PostedArticleId { get; set; }

        [JsonProperty("RegisteredArticleId")]
        public int RegisteredArticleId { get; set; }

        [JsonProperty("AmountValueChanged")]
        public double AmountValueChanged { get; set; }

        /// <summary>
        /// An int, while AmountValueChanged and UnitPriceValueChange are doubles.
        /// </summary>
        [JsonProperty("MerchandiseValueChanged")]
        public int MerchandiseValueChanged { get; set; }

        [JsonProperty("UnitPriceValueChange")]
        public double UnitPriceValueChange { get; set; }

        [JsonProperty("MerchandiseName")]
        [CodePage(NeedsToConvert = true)]
        public string MerchandiseName { get; set; }
    }
}
