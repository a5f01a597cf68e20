/*
 * Pairs an ItemIdName with a TargetArticle in one JSON object.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class MerchandiseTargetArticle : BaseModel
    {
        /// <summary>
        /// The empty constructor lets a deserializer create the object and fill both properties
        /// afterwards; the other stores the two references as given.
        /// </summary>
        public MerchandiseTargetArticle()
        {

        }
        public MerchandiseTargetArticle(ItemIdName itemIdName, TargetArticle targetArticle)
        {
            ItemIdName = itemIdName;
            TargetArticle = targetArticle;
        }

        [JsonProperty("ItemIdName")]
        public ItemIdName ItemIdName { get; set; }

        [JsonProperty("TargetArticle")]
        public TargetArticle TargetArticle { get; set; }
    }
}
