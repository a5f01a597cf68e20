/*
 * Describes per-item rows for a stop-time report: item identity, stock and cabinet placement, two
 * serial fields, and inventory and amount figures, plus the filter and request types used to ask
 * for them. Every property maps to a JSON name equal to its own, and each string property carries
 * a CodePage flag saying whether it is tagged for conversion. MerchStopTimeFilterInfo adds stock
 * room and nested cabinet lists on top of BaseFilterInfo, and MerchStopTimeParams bounds the
 * request with start and end date strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using BaseServices.Util;

namespace BaseServices.Models
{
    public class MerchStopTime
    {
        [JsonProperty("Code")]
        [CodePage(NeedsToConvert = false)]
        public string Code { get; set; }

        [JsonProperty("Name")]
        [CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        [JsonProperty("UnitName")]
        [CodePage(NeedsToConvert = true)]
        public string UnitName { get; set; }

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

        /// <summary>
        /// ManufactYear is a plain int with no range check, so zero or negative values pass through
        /// unchanged.
        /// </summary>
        [JsonProperty("ManufactYear")]
        public int ManufactYear { get; set; }

        [JsonProperty("OpCond")]
        [CodePage(NeedsToConvert = true)]
        public string OpCond { get; set; }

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
        /// Both serial fields are flagged false for conversion, like Code and PartNo, which keeps
        /// them apart from the converted descriptive strings.
        /// </summary>
        [JsonProperty("Serial1")]
        [CodePage(NeedsToConvert = false)]
        public string Serial1 { get; set; }

        [JsonProperty("Serial2")]
        [CodePage(NeedsToConvert = false)]
        public string Serial2 { get; set; }

        /// <summary>
        /// The three inventory figures are separate stored values; nothing in this class computes
        /// TotalInv from StockInv and CabinetInv.
        /// </summary>
        [JsonProperty("StockInv")]
        public double StockInv { get; set; }

        [JsonProperty("CabinetInv")]
        public double CabinetInv { get; set; }

        [JsonProperty("TotalInv")]
        public double TotalInv { get; set; }

        [JsonProperty("DayAmount")]
        public double DayAmount { get; set; }

        [JsonProperty("StopTime")]
        public double StopTime { get; set; }
    }

    public class MerchStopTimeFilterInfo : BaseFilterInfo
    {
        // Default constructor
        public MerchStopTimeFilterInfo() : base() { }

        /// <summary>
        /// CabinetList is a list of lists, with an inner list of Cabinet for each outer entry; both
        /// lists are stored by reference as given, while the parameterless constructor leaves them
        /// null.
        /// </summary>
        public MerchStopTimeFilterInfo(List<StockRoom> StockRoomList, List<List<Cabinet>> CabinetList, List<ColumnMetaInfo> ColumnInfoList = null)
            : base(ColumnInfoList)
        {
            this.StockRoomList = StockRoomList;
            this.CabinetList = CabinetList;
        }

        [JsonProperty("StockRoomList")]
        public List<StockRoom> StockRoomList { get; set; }

        [JsonProperty("CabinetList")]
        public List<List<Cabinet>> CabinetList { get; set; }

    }

    public class MerchStopTimeParams
    {
        [JsonProperty("MerchId")]
        public int MerchId { get; set; }

        [JsonProperty("StockId")]
        public int StockId { get; set; }

        [JsonProperty("IsDividedStock")]
        public bool IsDividedStock { get; set; }

        [JsonProperty("CabinetId")]
        public int CabinetId { get; set; }

        [JsonProperty("IsDividedCabinet")]
        public bool IsDividedCabinet { get; set; }

        [JsonProperty("IsSerial12")]
        public bool IsSerial12 { get; set; }

        /// <summary>
        /// SDate and EDate are plain strings, so no date format is checked or parsed when this
        /// object is built or serialized.
        /// </summary>
        [JsonProperty("SDate")]
        public string SDate { get; set; }

        [JsonProperty("EDate")]
        public string EDate { get; set; }

        [JsonProperty("Committed")]
        public int Committed { get; set; }

        [JsonProperty("Filter")]
        public Filter Filter { get; set; }
    }
}
