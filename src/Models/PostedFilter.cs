/*
 * Carries a date range, customer ids, a converted flag, sort options and paging under PascalCase
 * JSON keys, with no checks on any of them.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace BaseServices.Models
{
    public class PostedFilter:BaseModel
    {
        [JsonProperty("SDate")]
        public string SDate { get; set; }

        [JsonProperty("EDate")]
        public string EDate { get; set; }

        /// <summary>
        /// When the key is missing from the JSON, CustomerIdList stays null rather than becoming an
        /// empty list.
        /// </summary>
        [JsonProperty("CustomerIdList")]
        public List<int> CustomerIdList { get; set; }

        [JsonProperty("IsConverted")]
        public int IsConverted { get; set; }

        [JsonProperty("Sort")]
        public int Sort { get; set; }

        [JsonProperty("IsAsc")]
        public bool IsAsc { get; set; }

        [JsonProperty("PageNumber")]
        public int PageNumber { get; set; }

        [JsonProperty("PageSize")]
        public int PageSize { get; set; }
    }
}
