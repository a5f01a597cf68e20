/*
 * Request filter with camelCase keys: PageNumber and PageSize for paging, a raw StartDate and
 * EndDate string range (not normalized, unlike BookSalesOrder), and integer Committed, Status,
 * UserId and IsAppSO filters.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class BookSalesOrderFilterParams
    {
        [JsonProperty("pageNumber")]
        public int PageNumber { get; set; }

        [JsonProperty("pageSize")]
        public int PageSize { get; set; }

        [JsonProperty("startDate")]
        public string StartDate { get; set; }

        [JsonProperty("endDate")]
        public string EndDate { get; set; }

        [JsonProperty("committed")]
        public int Committed { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("userId")]
        public int UserId { get; set; }

        [JsonProperty("isAppSO")]
        public int IsAppSO { get; set; }
    }
}
