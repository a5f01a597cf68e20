/*
 * Describes merchandise inventory rows, the filter lists that narrow them, and the request options
 * for fetching them, all serialized through Newtonsoft.Json under JSON names equal to the property
 * names. Each string property carries a CodePage flag that tags it as needing conversion or not,
 * and nothing in this file acts on that flag. MerchInventoryFilterInfo passes its column list to
 * BaseFilterInfo and keeps the stock room list itself, and MerchInventoryParams embeds a Filter.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using BaseServices.Util;

namespace BaseServices.Models
{
    public class MerchInventory
    {
        /// <summary>
        /// Only StockName and CabinetName start as empty strings; every other string property stays
        /// null until set, so code that reads them must allow for null.
        /// </summary>
        public MerchInventory()
        {
            this.StockName = "";
            this.CabinetName = "";
        }

        [JsonProperty("StockId")]
        public int StockId { get; set; }


        [JsonProperty("StockName")]
        [CodePage(NeedsToConvert = true)]
        public string StockName { get; set; }


        [JsonProperty("CabinetId")]
        public int CabinetId { get; set; }

        [JsonProperty("CabinetName")]
        [CodePage(NeedsToConvert = true)]
        public string CabinetName { get; set; }

        /// <summary>
        /// Code is flagged false for conversion while Name and most descriptive text are flagged
        /// true; PartNo is the other string in this class left unconverted.
        /// </summary>
        [JsonProperty("Code")]
        [CodePage(NeedsToConvert = false)]
        public string Code { get; set; }

        [JsonProperty("Name")]
        [CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        [JsonProperty("LogicalAmount")]
        public double LogicalAmount { get; set; }

        [JsonProperty("Amount")]
        public double Amount { get; set; }

        [JsonProperty("UnitPrice")]
        public double UnitPrice { get; set; }

        [JsonProperty("TotalPrice")]
        public double TotalPrice { get; set; }

        [JsonProperty("Amount1")]
        public double Amount1 { get; set; }

        [JsonProperty("Amount2")]
        public double Amount2 { get; set; }

        [JsonProperty("Barcode")]
        [CodePage(NeedsToConvert = true)]
        public string Barcode { get; set; }

        [JsonProperty("Desc")]
        [CodePage(NeedsToConvert = true)]
        public string Desc { get; set; }

        [JsonProperty("PartNo")]
        [CodePage(NeedsToConvert = false)]
        public string PartNo { get; set; }

        [JsonProperty("SpecNo")]
        [CodePage(NeedsToConvert = true)]
        public string SpecNo { get; set; }

        [JsonProperty("Model")]
        [CodePage(NeedsToConvert = true)]
        public string Model { get; set; }

        [JsonProperty("ExType")]
        [CodePage(NeedsToConvert = true)]
        public string ExType { get; set; }


        [JsonProperty("SYSId")]
        public int SYSId { get; set; }


        [JsonProperty("UnitId")]
        public int UnitId { get; set; }

        [JsonProperty("UnitName")]
        [CodePage(NeedsToConvert = true)]
        public string UnitName { get; set; }

    }

    public class MerchInventoryFilterInfo : BaseFilterInfo
    {
        // Default constructor
        public MerchInventoryFilterInfo() : base() { }

        /// <summary>
        /// ColumnInfoList defaults to null and is passed straight to the base constructor; the
        /// given stock room list is stored by reference, so later changes to that list show up
        /// here.
        /// </summary>
        public MerchInventoryFilterInfo(List<StockRoom> StockRoomList, List<ColumnMetaInfo> ColumnInfoList = null)
            : base(ColumnInfoList)
        {
            this.StockRoomList = StockRoomList;
        }

        [JsonProperty("StockRoomList")]
        public List<StockRoom> StockRoomList { get; set; }

    }

    public class MerchInventoryParams
    {
        [JsonProperty("StockId")]
        public int StockId { get; set; }

        [JsonProperty("IsLogicalInventory")]
        public bool IsLogicalInventory { get; set; }

        [JsonProperty("IsDividedStock")]
        public bool IsDividedStock { get; set; }

        [JsonProperty("IsDividedCabinet")]
        public bool IsDividedCabinet { get; set; }

        [JsonProperty("IsVal")]
        public bool IsVal { get; set; }

        [JsonProperty("Date")]
        public string Date { get; set; }

        /// <summary>
        /// Committed is an int, not a bool like the switches above, so it serializes as a JSON
        /// number.
        /// </summary>
        [JsonProperty("Committed")]
        public int Committed { get; set; }

        [JsonProperty("Filter")]
        public Filter Filter { get; set; }

    }
}
