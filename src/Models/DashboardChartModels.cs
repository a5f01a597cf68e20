/*
 * Report-chart widgets are described by plain auto-property records. WebDashboardWidget is
 * partial, so these members and those declared with the dashboard's other types form one class.
 * The param-value, field-number, filter and sort records point back to their widget through
 * WidgetId. LanlafenDashboardChartData gathers one chart's labels, value grid, columns and report
 * parameters, and the Tadbir types add nothing to the Lanlafen ones they derive from.
 */
using MinoTo;

namespace BaseServices
{
    // The dashboard records that a report chart on the dashboard (WSDataAccessLayer.ReportCharts.cs) reads;
    // the dashboard's other members belong with its own files.

    public partial class WebDashboardWidget
    {
        public int Id { get; set; }
        public int ReportId { get; set; }
        public string ReportName { get; set; }
        public int HorizColumnFieldNo { get; set; }
        /// <summary>
        /// DashboardReportChartDataParams defaults its own HorizColumnFieldNo2 to -1, but here the
        /// field starts at 0 unless set.
        /// </summary>
        public int HorizColumnFieldNo2 { get; set; }
        public ChartDateGroupingMethod ChartDateGroupingMethod { get; set; }
        public int FPId { get; set; }
    }

    public class WebDashboardURChartParamValue
    {
        public int WidgetId { get; set; }
        public int Id { get; set; }
        public string Value { get; set; }
    }

    public class WebDashboardURChartVFieldNo
    {
        public int WidgetId { get; set; }
        public int Id { get; set; }
        public int FieldNo { get; set; }
        public string FieldName { get; set; }
        public long Color { get; set; }
    }

    public class WebDashboardURChartFilterExp
    {
        public int WidgetId { get; set; }
        public int Id { get; set; }
        public string Expression { get; set; }
    }

    /// <summary>
    /// Reuses the filter record's shape, so a sort expression is also held in Expression.
    /// </summary>
    public class WebDashboardURChartSortExp : WebDashboardURChartFilterExp { }

    public class LanlafenDashboardChartColumn
    {
        public int FieldNo { get; set; }
        public bool Horizontal { get; set; }
        public bool IsDate { get; set; }
        public string Name { get; set; }
        public long Color { get; set; }
        public int SelectionOrder { get; set; }
    }

    public class TadbirDashboardChartColumn : LanlafenDashboardChartColumn { }

    public class LanlafenDashboardChartData
    {
        public string[] HorizontalLabels { get; set; }
        public double[][] Values { get; set; }
        public LanlafenDashboardChartColumn[] Columns { get; set; }
        public URReportParam[] ReportParams { get; set; }
    }

    public class TadbirDashboardChartData : LanlafenDashboardChartData { }
}
