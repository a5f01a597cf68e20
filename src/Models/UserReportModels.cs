/*
 * Request and result shapes of the user reports: reading a report's definition and its rows page
 * by page, chart data, editor input and posts, commands, deletes, parameter validators, column
 * widths, print variants and calendar events. Requests name a workspace and usually a report and
 * fiscal period. Array members start as empty arrays, so a request that omits them reads as having
 * none rather than null. Results carry rows as string arrays, so every value reaches the client as
 * text.
 */
using System;
using System.Collections.Generic;
using MinoTo;

namespace BaseServices
{
    // Requests and results of api/urreports.

    public class GetAllUserReportInfoParams
    {
        public int WorkspaceId { get; set; }
        public int ReportId { get; set; }
        public int ConditionCode { get; set; }
        public int FPId { get; set; }
        /// <summary>Values of parameters keyed "SysName:SysDataType", e.g. "@pUserId:smallint".</summary>
        public Dictionary<string, string> ParameterValues { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Gathers a report's whole definition in one answer: its header, column metadata, parameters,
    /// commands, column statistics and the print reports it can be printed with.
    /// </summary>
    public class UserReport
    {
        public URReport ReportInfo { get; set; }
        public LanlafenColumnMetaInfo[] Columns { get; set; }
        public URReportParam[] Parameters { get; set; }
        public URCommand[] Commands { get; set; }
        public URColumnStatControl[] ColumnStats { get; set; }
        public URPrintReport[] PrintReports { get; set; }
    }

    /// <summary>
    /// Carries a search term and the titles of the display and id fields to read for a search type.
    /// </summary>
    public class SearchTypeDataRetrievalParams
    {
        public int WorkspaceId { get; set; }
        public int SearchTypeId { get; set; }
        public string SearchTerm { get; set; }
        public int FpId { get; set; }
        public string DisplayFieldTitle { get; set; }
        public string IdFieldTitle { get; set; }
    }

    public class DataRetrievalParams
    {
        public int WorkspaceId { get; set; }
        public int ReportId { get; set; }
        public int FpId { get; set; }
        /// <summary>
        /// Typed as IEnumerable, unlike the string arrays the other requests use for their values.
        /// </summary>
        public IEnumerable<string> ParamValues { get; set; } = new string[0];
        /// <summary>Each "column$operator$value", e.g. "Name$LIKE$ab".</summary>
        public string[] FilterExpressions { get; set; } = new string[0];
        /// <summary>Each "column$ASC" or "column$DESC".</summary>
        public string[] SortExpressions { get; set; } = new string[0];
        public bool FirstRun { get; set; }
        /// <summary>-1 gives every row.</summary>
        public int PageSize { get; set; }
        /// <summary>
        /// ExportToExcel sets this to 0 and PageSize to -1, so that it reads the whole result
        /// rather than one page.
        /// </summary>
        public int StartIndex { get; set; }
        /// <summary>-1 locates no record.</summary>
        public int LocateRecordColumnIndex { get; set; } = -1;
        /// <summary>
        /// Paired with LocateRecordColumnIndex; it names nothing to find while that index keeps its
        /// default of -1.
        /// </summary>
        public string LocateRecordValue { get; set; }
    }

    /// <summary>
    /// Each statistic is nullable, so one can be absent while the others are set.
    /// </summary>
    public class DefaultColumnStats
    {
        public double? Sum { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
    }

    /// <summary>
    /// ExportToExcel writes Data row by row, each inner array being one row's cells in column
    /// order. With PageSize -1, Data therefore holds every row.
    /// </summary>
    public class PaginatedStringArrayData
    {
        public int TotalDataSize { get; set; }
        public int CurrentPageIndex { get; set; }
        public string[][] Data { get; set; }
        public DefaultColumnStats[] ColumnStats { get; set; }
        public string[] ReportColumnStatsValues { get; set; }
    }

    public class ReportChartDataParams
    {
        public int WorkspaceId { get; set; }
        public int FpId { get; set; }
        public int ReportId { get; set; }
        public string[] ParamValues { get; set; } = new string[0];
        public string[] FilterExpressions { get; set; } = new string[0];
        public string[] SortExpressions { get; set; } = new string[0];
        public int HorizColumnFieldNo { get; set; }
        /// <summary>
        /// The second horizontal column is optional: it starts at -1, while the first has no
        /// default beyond 0.
        /// </summary>
        public int HorizColumnFieldNo2 { get; set; } = -1;
        public ChartDateGroupingMethod DateGroupingMethod { get; set; }
        /// <summary>
        /// Column numbers carried as strings, unlike the int horizontal ones.
        /// </summary>
        public string[] VerticalColumnFieldNos { get; set; } = new string[0];
    }

    /// <summary>A chart's data: one label and one value per series for each point of the horizontal axis.</summary>
    public class LanlafenChartData
    {
        public string[] HorizontalLabels { get; set; }
        public double[][] Values { get; set; }
    }

    /// <summary>
    /// Adds nothing to LanlafenChartData, so it can be used wherever that type is expected.
    /// </summary>
    public class TadbirChartData : LanlafenChartData { }

    /// <summary>
    /// Pairs a chart's labels with named, nullable series. ChartToExcel lays such data out as
    /// column A plus one column per series.
    /// </summary>
    public class ChartToExcelData
    {
        public string[] HorizontalLabels { get; set; }
        public ChartSeries[] Series { get; set; }
    }

    public class GetEditorInputDataParams
    {
        public int WorkspaceId { get; set; }
        public int ReportId { get; set; }
        public int CommandId { get; set; }
        public string[] ParamValues { get; set; } = new string[0];
        public int FPId { get; set; }
    }

    public class EditorPostData
    {
        public int WorkspaceId { get; set; }
        public int EditorId { get; set; }
        public bool Insert { get; set; }
        /// <summary>Field name to value.</summary>
        public Dictionary<string, string> ParamKeyValues { get; set; } = new Dictionary<string, string>();
    }

    public class EvaluateCommandParams
    {
        public int WorkspaceId { get; set; }
        public int ReportId { get; set; }
        public int CommandId { get; set; }
        public string[] ParamValues { get; set; } = new string[0];
    }

    /// <summary>
    /// Carries three value sets: the command's own parameters, the report's parameter values and
    /// the values of the row the command runs on.
    /// </summary>
    public class ActionQueryCommandData
    {
        public int WorkspaceId { get; set; }
        public int ReportId { get; set; }
        public int CommandId { get; set; }
        public string[] ParamValues { get; set; } = new string[0];
        public string[] ReportParamValues { get; set; } = new string[0];
        public string[] CurrentRowValues { get; set; } = new string[0];
    }

    /// <summary>
    /// Inherits every action-command field, so a delete carries the same command, report and
    /// current-row values, plus OnlyValidate.
    /// </summary>
    public class DeleteCommandParams : ActionQueryCommandData
    {
        public bool OnlyValidate { get; set; }
    }

    public class ExaminParamValidatorsParams
    {
        public int WorkspaceId { get; set; }
        public int ReportId { get; set; }
        public ParamValidatorCallPoint CallPoint { get; set; }
        public string[] ParamValues { get; set; } = new string[0];
    }

    /// <summary>
    /// Keyed by the same SysId, FormId and SubFormId triple that calendar event rows carry.
    /// </summary>
    public class ColumnWidthsParams
    {
        public int SysId { get; set; }
        public int FormId { get; set; }
        public int SubFormId { get; set; }
        public int[] Widths { get; set; } = new int[0];
    }

    /// <summary>
    /// KeyReportName and DefaultVariantName match the KeyReportName and DefaultReportName that
    /// PrintReportUserDefaultParams posts to set the default.
    /// </summary>
    public class PrintReportVariants
    {
        public string KeyReportName { get; set; }
        public string DefaultVariantName { get; set; }
        public string[] Variants { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>A row of a calendar events function, with the command that opens its form.</summary>
    public class CalendarEventFunctionOutput
    {
        public string EventSourceName { get; set; }
        /// <summary>The day the event falls on (events of a range; today for alerts).</summary>
        public DateTime EDate { get; set; }
        public string EventText { get; set; }
        public double? Amount { get; set; }
        public DateTime? ETime { get; set; }
        /// <summary>
        /// Nullable here, while CalendarEventsSource.SysId is an int that uses 0 for none.
        /// </summary>
        public int? SysId { get; set; }
        public int FormId { get; set; }
        public int SubFormId { get; set; }
        public int UserReportId { get; set; }
        public int UserReportKeyParamId { get; set; }
        public int UserReportKeyParamId2 { get; set; }
        public int EntityFPId { get; set; }
        public int EntityId { get; set; }
        /// <summary>
        /// A string, unlike the int EntityId.
        /// </summary>
        public string EntityId2 { get; set; }
        public URCommand Command { get; set; }
    }

    /// <summary>A source of calendar events: a table-valued function (FuncName) of the company or, with DbId, the paired database.</summary>
    public class CalendarEventsSource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int DefGroup { get; set; }
        public int DefAggFuncCallType { get; set; }
        public int DefAlertType { get; set; }
        public int DbId { get; set; }
        public string FuncName { get; set; }
        /// <summary>The form whose view right the source needs (0: none).</summary>
        public int SysId { get; set; }
        public int FormId { get; set; }
    }

    /// <summary>
    /// A user's calendar column: an events source (EventsSourceId) with an aggregate call type and
    /// an alert type. These are the same kinds of value the source holds in DefAggFuncCallType and
    /// DefAlertType.
    /// </summary>
    public class CalendarEventsUserColumn
    {
        public int CalendarId { get; set; }
        public int UserId { get; set; }
        public int Id { get; set; }
        public int EventsSourceId { get; set; }
        public int AggFuncCallType { get; set; }
        public string ColumnName { get; set; }
        public int AlertType { get; set; }
    }
}
