using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Sales line that adds the item's Name and Code to SPArticle. Name is flagged for code-page
    /// conversion and Code is not.
    /// </summary>
    public class SalesArticleInfo : SPArticle
    {
        /// <summary>
        /// نام کالا
        /// اگر از کلاینت خواسته شود حتما تبدیل به بایت شود
        /// </summary>
        [CodePage(NeedsToConvert = true)]
        [JsonProperty("Name")]
        public string Name { get; set; }
        /// <summary>
        /// کد کالا
        /// </summary>
        [CodePage(NeedsToConvert = false)]
        [JsonProperty("Code")]
        public string Code { get; set; }
    }
}
