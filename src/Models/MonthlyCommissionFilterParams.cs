/*
 * Carries paging and filter inputs under camelCase JSON keys, unlike the PascalCase keys of most
 * models here. StartDate and EndDate stay raw strings with no parsing, and no value is checked,
 * not even a PageSize of 0.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace BaseServices.Models
{
    public class MonthlyCommissionFilterParams
    {
        [JsonProperty("pageNumber")]
        public int PageNumber { get; set; }

        [JsonProperty("pageSize")]
        public int PageSize { get; set; }

        [JsonProperty("startDate")]
        public string StartDate { get; set; }

        [JsonProperty("endDate")]
        public string EndDate { get; set; }

        [JsonProperty("overdueCheck")]
        public double OverdueCheck { get; set; }

        [JsonProperty("overdueDebt")]
        public double OverdueDebt { get; set; }

        [JsonProperty("brokerId")]
        public int BrokerId { get; set; }
    }
}
