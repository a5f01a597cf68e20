/*
 * Data shapes of the production daily reports. A report header names its shift, station, date,
 * user and fiscal period, and lists the orders it covers. Consumption rows record material amounts
 * with their order, BOM and method ids. Output rows add where the product goes. The shift, station
 * and operation types are id-and-name pairs that match the header's and rows' own id and name
 * fields.
 */
namespace BaseServices
{
    /// <summary>The state of a daily production report; -1 (All) lists every state.</summary>
    public enum POMProductInfoStatus
    {
        All = -1,
        Open = 0,
        Closed = 1
    }

    /// <summary>A daily production report (header row of __POMProductInfo__) with its selected orders.</summary>
    public class POMProductInfoModel
    {
        public int Id { get; set; }
        public int PInfoNo { get; set; }
        public int ShiftId { get; set; }
        public string ShiftName { get; set; }
        public int StationId { get; set; }
        public string StationName { get; set; }
        public int LayoutId { get; set; }
        public DateTime DDate { get; set; }
        public string SRDesc { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Kept as a plain int rather than POMProductInfoStatus.
        /// </summary>
        public int Status { get; set; }
        public int FPId { get; set; }
        public int EndProductMainId { get; set; }
        public string POName { get; set; }
        public int DisableInputMaterial { get; set; }
        /// <summary>The production orders whose end products the report covers.</summary>
        public POMOrderModel[] OrderIdSelected { get; set; }
    }

    /// <summary>An open production order at a station.</summary>
    public class POMOrderModel
    {
        public int Id { get; set; }
        public int POrderNo { get; set; }
        public string POName { get; set; }
        public string MerchCode { get; set; }
        public string Name { get; set; }
        public int LineId { get; set; }
        public int BOMId { get; set; }
        public int MethodId { get; set; }
    }

    /// <summary>
    /// Id and name pair matching the report header's ShiftId and ShiftName.
    /// </summary>
    public class POMShiftModel
    {
        public int Id { get; set; }
        public string ShiftName { get; set; }
    }

    /// <summary>
    /// Id and name pair matching the report header's StationId and StationName.
    /// </summary>
    public class POMStation
    {
        public int Id { get; set; }
        public string StationName { get; set; }
    }

    /// <summary>
    /// Id and name pair matching OPId and OPName on the consumption and output rows.
    /// </summary>
    public class POMOperationOrderModel
    {
        public int OPId { get; set; }
        public string OPName { get; set; }
    }

    /// <summary>A material-consumption row of a daily report (__POMProductInfoProduction__).</summary>
    public class POMProductInfoProductionModel
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int MerchId { get; set; }
        public double Amount { get; set; }
        public double Amount1 { get; set; }
        public double Amount2 { get; set; }
        public double WasteAmount { get; set; }
        public string SRMDesc { get; set; }
        public int ProductOrderId { get; set; }
        public int EndProductBOMId { get; set; }
        public int BOMProductionId { get; set; }
        public int ProductionMethodId { get; set; }
        public string UnitName { get; set; }
        public int UnitId { get; set; }
        /// <summary>
        /// Nullable, so a row can have no image Guid while ImageId is still an int.
        /// </summary>
        public Guid? ImageGuid { get; set; }
        public int ImageId { get; set; }
        public int BOMId { get; set; }
        public string OPName { get; set; }
        public int OPId { get; set; }
    }

    /// <summary>An output row of a daily report (__POMProductInfoOutPutProduction__), with its destination.</summary>
    public class POMProductInfoOutPutProductionModel : POMProductInfoProductionModel
    {
        public int DestProductInfoId { get; set; }
        public int DestROId { get; set; }
        public int DestStationId { get; set; }
        public int DestStockId { get; set; }
    }
}
