using MinoTo;

namespace BaseServices
{
    // The dashboard's pages, widgets and the data of their charts (api/dashboard). The report-chart
    // records that WSDataAccessLayer.ReportCharts.cs reads stand in DashboardChartModels.cs.

    /// <summary>A widget's kind, as __WebDashboardWidget__.WidgetType stores it.</summary>
    public enum WDWidgetType : int
    {
        URChart = 0,
        WDWTAccChart = 1,
        MerchChart = 2,
        Fratio = 3,
        FratioGauge = 4
    }

    /// <summary>A diagram's function: the values an account diagram shows per month.</summary>
    public enum AccFuncType : int
    {
        Balance = 0,
        Debit_Turn = 1,
        Credit_Turn = 2,
        Net_Turn = 3
    }

    /// <summary>What a formula drill-down narrows by; each has its @pDrillDown... parameter.</summary>
    public enum FRDrillDownBaseType : int
    {
        Account, FloatingAccount, CostCenter, Project, Currency, Merchandise, Stock, Cabinet, Customer, Broker, User, USearch, ULookup
    }

    /// <summary>One page of a user's dashboard.</summary>
    public class WebDashboardPage
    {
        public int UserId { get; set; }
        public int Id { get; set; }
        public string Title { get; set; }
        public int PageOrder { get; set; }
        public string LayoutType { get; set; }
    }

    /// <summary>The link of a widget to a user's page.</summary>
    public class WebDashboardPageWidget
    {
        public int UserId { get; set; }
        public int PageId { get; set; }
        public int WidgetId { get; set; }
    }

    public partial class WebDashboardWidget
    {
        public WDWidgetType WidgetType { get; set; }
        public int WidgetOrder { get; set; }
        public string Title { get; set; }
        public string ChartType { get; set; }
        public string HorizontalAxisText { get; set; }
        public int DiagramId { get; set; }
        public string DiagramName { get; set; }
        public bool Shamsi { get; set; }
        public bool YearInLegends { get; set; }
        public int OnlyCommitted { get; set; }
        public bool ShowCode { get; set; }
        public bool Comparison { get; set; }
        public bool NoPrice { get; set; }
        public int FormulaId { get; set; }
        public FRFormula Formula { get; set; }
        public int DrillDownId { get; set; }
        public DrillDownNode DrillDownHistory { get; set; }
        public bool BoundToPeriod { get; set; }
        public int FractionDigits { get; set; }
        public long ColorField { get; set; }
        public WebDashboardMerchChartItem[] Items { get; set; }
        public LanlafenAccDashboardChartData GenericChartData { get; set; }
        public LanlafenDashboardChartData ReportChartData { get; set; }
    }

    /// <summary>The body of POST api/dashboard/chart/{pageId}: a report chart to pin.</summary>
    public class DashboardReportChartDataParams
    {
        public int WorkspaceId { get; set; }
        public int FpId { get; set; }
        public int ReportId { get; set; }
        public string ChartType { get; set; }
        public string[] ParamValues { get; set; }
        public string[] FilterExpressions { get; set; }
        public string[] SortExpressions { get; set; }
        public int HorizColumnFieldNo { get; set; }
        public int HorizColumnFieldNo2 { get; set; } = -1;
        public ChartDateGroupingMethod DateGroupingMethod { get; set; }
        public string[] VerticalColumnFieldNos { get; set; }
        public string Title { get; set; }
    }

    /// <summary>A chart that is not a report's: labels, one series per legend, their colours.</summary>
    public class LanlafenAccDashboardChartData
    {
        public string Title { get; set; }
        public string[] HorizontalLabels { get; set; }
        public string[] Legends { get; set; }
        public long[] Colors { get; set; }
        public double[][] Values { get; set; }
    }

    /// <summary>A report's rows for the given parameter values, with its chartable columns.</summary>
    public class LanlafenDashboardUserReportData
    {
        public LanlafenDashboardChartColumn[] Columns { get; set; }
        public string[][] Data { get; set; }
        public URReportParam[] ReportParams { get; set; }
    }

    /// <summary>An account diagram (__Diagram__).</summary>
    public class AccDiagram
    {
        public int DMCode { get; set; }
        public int FPId { get; set; }
        public AccFuncType FuId { get; set; }
        public string Name { get; set; }
        public string DMDesc { get; set; }
    }

    /// <summary>One account, detail account, cost centre or project of a diagram (__DiagramItems__).</summary>
    public class AccDiagramItem
    {
        public int DMCode { get; set; }
        public int FPId { get; set; }
        public string FullId { get; set; }
        public int FAccId { get; set; }
        public int CCId { get; set; }
        public int PrjId { get; set; }
    }

    /// <summary>A diagram as listed to the client.</summary>
    public class AccDiagramPublic
    {
        public int Id { get; set; }
        public string FuName { get; set; }
        public string Name { get; set; }
        public int NumberOfItems { get; set; }
        public string Title { get; set; }
    }

    /// <summary>One merchandise of a merchandise-sales widget.</summary>
    public class WebDashboardMerchChartItem
    {
        public int Id { get; set; }
        public int WidgetId { get; set; }
        public int MerchId { get; set; }
        public string MerchCode { get; set; }
        public string MerchName { get; set; }
        public long Color { get; set; }
    }

    /// <summary>A stored step of a ratio widget's drill-down path.</summary>
    public class WebDashboardDrillDownNode
    {
        public int WidgetId { get; set; }
        public int Id { get; set; }
        public int DrillDownId { get; set; }
        public string ValueId { get; set; }
        public string ValueName { get; set; }
        public ChartDateGroupingMethod DateType { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// A step of a drill-down path: DrillDownId 0 narrows the period to StartDate..EndDate, any
    /// other names the formula's drill-down whose parameter takes the value Id.
    /// </summary>
    public class DrillDownNode
    {
        public int DrillDownId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public ChartDateGroupingMethod DateType { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DrillDownNode Next { get; set; }
    }

    /// <summary>
    /// A financial ratio (__FRFormula__): FuncCode is a T-SQL expression of its value over
    /// @pFPId, @pStartDate, @pEndDate and its drill-downs' @pDrillDown... parameters.
    /// </summary>
    public class FRFormula
    {
        public int Id { get; set; }
        public int Active { get; set; }
        public string Name { get; set; }
        public string FDesc { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public string FuncCode { get; set; }
        public NameIdModel[] DrillDowns { get; set; }
    }

    /// <summary>A drill-down of a formula (__FRFormulaDrillDown__), with the value a path gives it.</summary>
    public class FRFormulaDrillDown
    {
        public int FormulaId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int IsLayered { get; set; }
        public FRDrillDownBaseType BaseParam { get; set; }
        public int URSearchId { get; set; }
        public int URLookupId { get; set; }
        public string Value { get; set; }
        public int Index { get; set; } = -1;
    }

    public class NameIdModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string AdditionalInfo { get; set; }
    }
}

namespace BaseServices
{
    /// <summary>The body of POST api/cartable/listattachment: a report's rows sent to the cartable as a list.</summary>
    public class SendListToCartableParams : DataRetrievalParams
    {
        public string ListTitle { get; set; }
    }
}

// Named by a using line of WSDataAccessLayer.MerchAndRatioCharts.cs; it holds no type.
namespace SysServices { }
