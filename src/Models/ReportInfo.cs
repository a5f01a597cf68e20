/*
 * Carries column metadata and access settings for a report, with ColumnMetaInfo aliased to the
 * MinoTo type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ColumnMetaInfo = MinoTo.LanlafenColumnMetaInfo;

namespace BaseServices.Models
{
    public class ReportInfo
    {
        public ReportInfo()
        {
        }

        /// <summary>
        /// Every parameter is optional, yet a call to new ReportInfo() still binds to the
        /// parameterless constructor, which C# prefers. Both constructors leave the list and
        /// AccessRight null unless they are given.
        /// </summary>
        public ReportInfo(
            List<ColumnMetaInfo> columnMetaInfoList = null,
            string accessRight = null,
            bool inventoryAccess = false,
            bool salesPurchaseAccess = false)
        {
            this.ColumnMetaInfoList = columnMetaInfoList;
            this.AccessRight = accessRight;
            this.InventoryAccess = inventoryAccess;
            this.SalesPurchaseAccess = salesPurchaseAccess;
        }

        /// <summary>
        /// Serialized under the JSON name ColumnMetaInfo, not ColumnMetaInfoList.
        /// </summary>
        [JsonProperty("ColumnMetaInfo")]
        public List<ColumnMetaInfo> ColumnMetaInfoList { get; set; }

        [JsonProperty("AccessRight")]
        public string AccessRight { get; set; }

        [JsonProperty("InventoryAccess")]
        public bool InventoryAccess { get; set; }

        [JsonProperty("SalesPurchaseAccess")]
        public bool SalesPurchaseAccess { get; set; }
    }
}
