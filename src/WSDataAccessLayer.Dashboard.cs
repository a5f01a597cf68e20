/*
 * Stores a dashboard chart widget's settings in the workspace tables, and builds a default bar
 * chart widget for a report. SetDashboardChartProperties opens a connection for the workspace and
 * builds the horizontal axis caption. It then creates the widget row or replaces it, along with
 * its page link, parameter values, value columns, filter rows and sort rows, and finally reloads
 * the chart data through GetDashboardChartData. GetReportDashboardChartData reads the report
 * parameters twice: first to learn their types, then again with filter values applied. It formats
 * their display text, picks a horizontal column and value columns, and fills a new widget with
 * data from GetReportChartData. Both methods catch every exception and return its text in the
 * result instead of throwing.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using MinoTo;
using BaseServices.Repository.Contract;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// A widget Id of 0 creates a new widget on page pageId. Any other Id replaces the stored
        /// widget, and the page is then read from the user's existing link row, so the pageId
        /// argument is ignored. On success the widget comes back with freshly computed
        /// ReportChartData; on failure the result is null and carries the error text.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> SetDashboardChartProperties(int workspaceId, int fpId, int pageId, int userId, WebDashboardWidget widget)
        {
            try
            {
                var currentWorkspace = await GetWorkspaceAsync(workspaceId, false);

                using (var connection = GetConnection(currentWorkspace, false))
                {
                    await connection.OpenAsync();

                    // Filter and sort rows are loaded before anything is deleted, so they can be
                    // written back after the widget's rows are replaced. They are re-inserted with
                    // the WidgetId and Id values they were loaded with.
                    var filterExpressions = new List<WebDashboardURChartFilterExp>(await connection.QueryAsync<WebDashboardURChartFilterExp>($"SELECT * FROM __WebDashboardURChartFilterExp__ WHERE WidgetId = {widget.Id}"));
                    var sortExpressions = new List<WebDashboardURChartSortExp>(await connection.QueryAsync<WebDashboardURChartSortExp>($"SELECT * FROM __WebDashboardURChartSortExp__ WHERE WidgetId = {widget.Id}"));

                    // Single throws when no column, or more than one, has the field number; the
                    // outer catch returns that as error text. For a date column the grouping
                    // method adds a suffix, so Week grouping appends the Week label to the column
                    // name, and None or other values add nothing.
                    var horizColName = widget.ReportChartData.Columns.Where(c => c.FieldNo == widget.HorizColumnFieldNo).Single().Name ?? "";
                    if (widget.ReportChartData.Columns.Where(c => c.FieldNo == widget.HorizColumnFieldNo).Single().IsDate)
                    {
                        switch (widget.ChartDateGroupingMethod)
                        {
                            case ChartDateGroupingMethod.Day:
                                horizColName += " (روزانه)";
                                break;
                            case ChartDateGroupingMethod.Week:
                                horizColName += " (هفتگی)";
                                break;
                            case ChartDateGroupingMethod.Month:
                                horizColName += " (ماهانه)";
                                break;
                            case ChartDateGroupingMethod.Season:
                                horizColName += " (فصلی)";
                                break;
                            default:
                                break;
                        }
                    }

                    // A value of -1 means there is no second horizontal column. Otherwise its name
                    // is added in parentheses, for example "Date (grouping) (Branch)". When the
                    // first horizontal column is a date, the grouping suffix is appended again
                    // after that name.
                    if (widget.HorizColumnFieldNo2 != -1)
                    {
                        horizColName += " (" + widget.ReportChartData.Columns.Where(c => c.FieldNo == widget.HorizColumnFieldNo2).Single().Name + ")";
                        if (widget.ReportChartData.Columns.Where(c => c.FieldNo == widget.HorizColumnFieldNo).Single().IsDate)
                        {
                            switch (widget.ChartDateGroupingMethod)
                            {
                                case ChartDateGroupingMethod.Day:
                                    horizColName += " (روزانه)";
                                    break;
                                case ChartDateGroupingMethod.Week:
                                    horizColName += " (هفتگی)";
                                    break;
                                case ChartDateGroupingMethod.Month:
                                    horizColName += " (ماهانه)";
                                    break;
                                case ChartDateGroupingMethod.Season:
                                    horizColName += " (فصلی)";
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    // The caption is saved through the @HorizontalAxisText parameter of the widget
                    // INSERT below.
                    widget.HorizontalAxisText = horizColName;

                    if (widget.Id == 0)
                    {
                        // The new Id is one above the largest Id across all users' widgets, so an
                        // empty table gives Id 1. WidgetOrder is one above the largest order among
                        // this user's widgets, so the widget lands last: a user whose orders reach
                        // 4 gets 5.
                        widget.Id = 1 + await connection.QueryFirstAsync<int>("SELECT COALESCE((SELECT MAX(Id) FROM __WebDashboardWidget__) , 0)");
                        widget.WidgetOrder = 1 + await connection.QueryFirstAsync<int>($"SELECT COALESCE(MAX(WidgetOrder), 0) FROM __WebDashboardWidget__ WHERE Id IN (SELECT WidgetId FROM __WebDashboardPageWidget__ WHERE UserId = {userId})");
                    }
                    else
                    {
                        // QueryFirstAsync throws when there is no row, so an Id that this user has
                        // no link for ends in the catch block before anything is deleted.
                        pageId = await connection.QueryFirstAsync<int>($"SELECT PageId FROM __WebDashboardPageWidget__ WHERE UserId = {userId} AND WidgetId = {widget.Id}");
                        var reportId = await connection.QueryFirstAsync<int>($"SELECT ReportId FROM __WebDashboardWidget__ WHERE Id = {widget.Id}");
                        // When the widget now points at a different report, the saved filters and
                        // sorts are cleared and are not written back.
                        if (reportId != widget.ReportId)
                        {
                            filterExpressions.Clear();
                            sortExpressions.Clear();
                        }

                        // The widget row and its link and chart rows are deleted and re-inserted
                        // with the same Id instead of updated, so WidgetOrder and the rest come
                        // entirely from the incoming widget.
                        await connection.ExecuteAsync($"DELETE FROM __WebDashboardWidget__ WHERE Id = {widget.Id}");
                        // All rows keyed by this widget are removed so the inserts below can reuse
                        // the same Id and row numbers without clashing with old rows.
                        foreach (var table in new[] { "__WebDashboardPageWidget__", "__WebDashboardURChartParamValue__", "__WebDashboardURChartVFieldNo__", "__WebDashboardURChartFilterExp__", "__WebDashboardURChartSortExp__" })
                            await connection.ExecuteAsync($"DELETE FROM {table} WHERE WidgetId = {widget.Id}");
                    }

                    // Numbers and enum values are placed in the SQL text directly, and booleans as
                    // 1 or 0. Title, ChartType and HorizontalAxisText are passed as Dapper
                    // parameters. Each value is followed by a -- comment naming its column; the
                    // line break after each comment is required, because a -- comment runs to the
                    // end of the line and would otherwise swallow the rest of the statement.
                    await connection.ExecuteAsync($@"INSERT INTO __WebDashboardWidget__ ( [Id], [WidgetType], [WidgetOrder], [Title], [ReportId], [ChartType], [HorizColumnFieldNo], [HorizColumnFieldNo2], [ChartDateGroupingMethod], [HorizontalAxisText], [DiagramId], [Shamsi], [YearInLegends], [OnlyCommitted], [ShowCode], [Comparison], [NoPrice], [FormulaId], [DrillDownId], [BoundToPeriod], [FractionDigits], [ColorField], [FPId]) VALUES ( {Environment.NewLine}
                        {widget.Id}, --Id{Environment.NewLine}
                        {(int)widget.WidgetType}, --WidgetType{Environment.NewLine}
                        {widget.WidgetOrder}, --WidgetOrder{Environment.NewLine}
                        @Title, --Title{Environment.NewLine}
                        {widget.ReportId}, --ReportId{Environment.NewLine}
                        @ChartType, --ChartType{Environment.NewLine}
                        {widget.HorizColumnFieldNo}, --HorizColumnFieldNo{Environment.NewLine}
                        {widget.HorizColumnFieldNo2}, --HorizColumnFieldNo2{Environment.NewLine}
                        {(int)widget.ChartDateGroupingMethod}, --ChartDateGroupingMethod{Environment.NewLine}
                        @HorizontalAxisText, --HorizontalAxisText{Environment.NewLine}
                        {widget.DiagramId}, --DiagramId{Environment.NewLine}
                        {(widget.Shamsi ? 1 : 0)}, --Shamsi{Environment.NewLine}
                        {(widget.YearInLegends ? 1 : 0)}, --YearInLegends{Environment.NewLine}
                        {widget.OnlyCommitted}, --OnlyCommitted{Environment.NewLine}
                        {(widget.ShowCode ? 1 : 0)}, --ShowCode{Environment.NewLine}
                        {(widget.Comparison ? 1 : 0)}, --Comparison{Environment.NewLine}
                        {(widget.NoPrice ? 1 : 0)}, --NoPrice{Environment.NewLine}
                        {widget.FormulaId}, --FormulaId{Environment.NewLine}
                        {widget.DrillDownId}, --DrillDownId{Environment.NewLine}
                        {(widget.BoundToPeriod ? 1 : 0)}, --BoundToPeriod{Environment.NewLine}
                        {widget.FractionDigits},-- FractionDigits{Environment.NewLine}
                        {widget.ColorField},-- ColorField{Environment.NewLine}
                        {widget.FPId}-- FPId{Environment.NewLine}
                        )", new { Title = widget.Title, ChartType = widget.ChartType, HorizontalAxisText = widget.HorizontalAxisText });

                    // Links the widget to the user's page.
                    await connection.ExecuteAsync($@"INSERT INTO __WebDashboardPageWidget__ ( [UserId], [PageId], [WidgetId]) VALUES ({Environment.NewLine}
                        {userId}, --UserId{Environment.NewLine}
                        {pageId}, --PageId{Environment.NewLine}
                        {widget.Id}-- WidgetId{Environment.NewLine}
                        )");

                    // Parameter values are stored with Ids 1 to n in array order, so three
                    // parameters get Ids 1, 2 and 3, and the Id records each value's position.
                    for (int i = 0; i < widget.ReportChartData.ReportParams.Length; ++i)
                        await connection.ExecuteAsync($@"INSERT INTO __WebDashboardURChartParamValue__ ( WidgetId, Id, Value) VALUES ({Environment.NewLine}
                        {widget.Id}, --WidgetId{Environment.NewLine}
                        {i + 1}, --Id{Environment.NewLine}
                        @Value-- Value{Environment.NewLine}
                        )", new { Value = widget.ReportChartData.ReportParams[i].CurrentValue });

                    // colId counts only the columns that are stored, and it is pre-incremented, so
                    // the first stored column gets Id 1. A column is stored when it is not
                    // horizontal and its SelectionOrder is above -1. For example, with a
                    // horizontal column, a value column with order 5, one with -1 and one with 7,
                    // the columns with orders 5 and 7 get Ids 1 and 2. Color is written as quoted
                    // text; FieldName is a parameter.
                    int colId = 0;
                    for (int i = 0; i < widget.ReportChartData.Columns.Length; ++i)
                    {
                        if (!widget.ReportChartData.Columns[i].Horizontal && widget.ReportChartData.Columns[i].SelectionOrder > -1)
                            await connection.ExecuteAsync($@"INSERT INTO __WebDashboardURChartVFieldNo__ ( WidgetId, Id, FieldNo, FieldName, Color) VALUES ({Environment.NewLine}
                        {widget.Id}, --ChartId{Environment.NewLine}
                        {++colId}, --Id{Environment.NewLine}
                        {widget.ReportChartData.Columns[i].FieldNo}, -- FieldNo{Environment.NewLine}
                        @FieldName, -- FieldName{Environment.NewLine}
                        '{widget.ReportChartData.Columns[i].Color}'-- Color{Environment.NewLine}
                        )", new { FieldName = widget.ReportChartData.Columns[i].Name });
                    }

                    if (filterExpressions != null)
                    {
                        // The filter rows loaded at the start are written back unchanged, keeping
                        // their original keys and expressions.
                        for (int i = 0; i < filterExpressions.Count; ++i)
                            await connection.ExecuteAsync($@"INSERT INTO __WebDashboardURChartFilterExp__ ( WidgetId, Id, Expression) VALUES ({Environment.NewLine}
                        {filterExpressions[i].WidgetId}, --WidgetId{Environment.NewLine}
                        {filterExpressions[i].Id}, --Id{Environment.NewLine}
                        @Expression-- Expression{Environment.NewLine} )", new { Expression = filterExpressions[i].Expression });
                    }
                    if (sortExpressions != null)
                    {
                        // The sort rows are written back the same way as the filters, with their
                        // loaded keys.
                        for (int i = 0; i < sortExpressions.Count; ++i)
                            await connection.ExecuteAsync($@"INSERT INTO __WebDashboardURChartSortExp__ ( WidgetId, Id, Expression) VALUES ({Environment.NewLine}
                        {sortExpressions[i].WidgetId}, --ChartId{Environment.NewLine}
                        {sortExpressions[i].Id}, --Id{Environment.NewLine}
                        @Expression-- Expression{Environment.NewLine} )", new { Expression = sortExpressions[i].Expression });
                    }


                }

                // This runs after the connection is disposed and reads the widget back by Id, so
                // the chart data reflects what was just saved. A non-empty ExceptionString becomes
                // the failure result.
                var getDashboardChartDataResult = await GetDashboardChartData(workspaceId, fpId, userId, widget.Id);
                if (!string.IsNullOrEmpty(getDashboardChartDataResult.ExceptionString))
                    return new LanlafenServiceResult<WebDashboardWidget>(null, getDashboardChartDataResult.ExceptionString);

                // The chart data the client sent is replaced with the data computed from the saved
                // widget.
                widget.ReportChartData = getDashboardChartDataResult.Result;
                return new LanlafenServiceResult<WebDashboardWidget>(widget, "");
            }
            catch (Exception ex)
            {
                // ex.ToString() carries the full exception, including the stack trace, as the
                // error text.
                return new LanlafenServiceResult<WebDashboardWidget>(null, ex.ToString());
            }

        }

        /// <summary>
        /// values must hold one entry per report parameter, in the order GetReportParams returns
        /// them. The result is an unsaved widget with Id 0, so passing it to
        /// SetDashboardChartProperties creates a new widget.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> GetReportDashboardChartData(int workspaceId, int fpId, int userId, int reportId, string[] values)
        {
            try
            {
                LanlafenServiceResult<WebDashboardWidget> _result;

                var currentWorkspace = await GetWorkspaceAsync(workspaceId, false);

                using (var connection = GetConnection(currentWorkspace, false))
                {
                    await connection.OpenAsync();

                    string getWorkspaceInfoExceptionString;
                    // The first call, with an empty filter dictionary, only lists the parameters
                    // and their types so that the values can be matched to them by position.
                    var paramsInfo = GetReportParams(connection, workspaceId, reportId, fpId, userId, new Dictionary<string, string>(),  out getWorkspaceInfoExceptionString);
                    if (paramsInfo == null)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "GetReportParams returns null");
                    }
                    // A count mismatch is returned as an error before any value is used.
                    if (paramsInfo.Length != values.Length) return new LanlafenServiceResult<WebDashboardWidget>(null, $"GetReportChartData(reportId = {reportId}) :   paramsInfo.Length ({paramsInfo.Length}) != paramValues.Count ({values.Length})");


                    // Keys take the form "SysName:SysDataType", so a parameter named X of type
                    // datetime gives the key "X:datetime". Types listed with continue are skipped.
                    // YearPeriodList, PeriodList, FundsAccounts and any type not named in the
                    // switch reach Add. Add throws if two parameters produce the same key.
                    var filterValues = new Dictionary<string, string>();
                    for (int i = 0; i < paramsInfo.Length; i++)
                    {
                        switch (paramsInfo[i].SearchType)
                        {
                            case URParamType.TimeSpan:      //=1
                            case URParamType.TextEdit:      //=12
                            case URParamType.NumericUpDown: //=13
                            case URParamType.CheckBox:      //=14
                                continue;
                            case URParamType.YearPeriodList:  //=15
                            case URParamType.PeriodList:      //=16    
                                break;
                            case URParamType.FiscalYearLossAndProfitAccount:        //=17
                            case URParamType.FundsBalanceAccount:                   //=18
                            case URParamType.FundsTemporaryAccount:                 //=19
                            case URParamType.FundsRewardAccount:                    //=20
                                continue;
                            case URParamType.FundsAccounts:                         //=21
                                break;
                            case URParamType.ChooseDLRows:                          //=22
                                continue;
                        }
                        filterValues.Add($"{paramsInfo[i].SysName}:{paramsInfo[i].SysDataType}", values[i]);
                    }

                    //Get updated paraminfos after all filters have been set
                    paramsInfo = GetReportParams(connection, workspaceId, reportId, fpId, userId, filterValues, out getWorkspaceInfoExceptionString);
                    // The second call returns the parameters with the filters applied, and their
                    // current values are read from it.
                    if (paramsInfo == null)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "GetReportParams::2 returns null");
                    }

                    foreach (var reportParam in paramsInfo)
                    {
                        // Dates are shown in the Persian calendar as year/month/day, zero-padded
                        // to four and two digits, so month 3 becomes "03", and the digits are then
                        // passed through persianizeNumbers. Text that DateTime.TryParse rejects
                        // under the current culture is kept as it is.
                        if (reportParam.SysDataType == "datetime")
                        {
                            var dateStr = reportParam.CurrentValueText;
                            DateTime date;
                            if (DateTime.TryParse(dateStr, out date))
                            {
                                PersianCalendar pc = new PersianCalendar();
                                var year = pc.GetYear(date);
                                var month = pc.GetMonth(date);
                                var day = pc.GetDayOfMonth(date);
                                dateStr = _codepageService.persianizeNumbers(String.Format("{0:D4}/{1:D2}/{2:D2}", year, month, day));
                            }
                            reportParam.CurrentValueText = dateStr;
                        }
                        else if (reportParam.LookupId > 0)
                        {
                            // The value is shown as the text of the lookup item with the matching
                            // ItemValue. If there is no match the text is left unchanged;
                            // SingleOrDefault throws if more than one item matches.
                            var lookupItem = GetLookupInfo(connection, reportParam.LookupId).Items.Where(i => i.ItemValue == reportParam.CurrentValue).SingleOrDefault();
                            if (lookupItem != null)
                            {
                                reportParam.CurrentValueText = lookupItem.ItemText;
                            }
                        }
                    }


                    var tempReportInfo = GetReportInfo(connection, reportId, out getWorkspaceInfoExceptionString);
                    var reportColumns = GetReportColumns(connection, reportId, out getWorkspaceInfoExceptionString);

                    var chartColumns = new List<LanlafenDashboardChartColumn>();
                    // The horizontal column is the first one with a real field number and a
                    // non-float type. If there is none, horizFieldNo is -1.
                    var horizCol = reportColumns.Where(c => c.FieldNo != -1 && c.SqlDataType != "float").FirstOrDefault();
                    var horizFieldNo = (horizCol == null ? -1 : horizCol.FieldNo);
                    // This palette is indexed by column position and wraps around; the first entry
                    // is also the widget's ColorField.
                    long[] colors = {
                    4288423856, 4291728344, 4286259106, 4289415100, 4292984551, 4287505578,
                    4290406600, 4285143962 };
                    // currCol counts every report column, including those with FieldNo -1, so the
                    // color follows the column's position in reportColumns; the column at index 9
                    // gets colors[1].
                    var currCol = -1;
                    foreach (var c in reportColumns)
                    {
                        currCol++;
                        if (c.FieldNo != -1)
                        {
                            // Float columns become value series with SelectionOrder equal to their
                            // FieldNo. The chosen horizontal column gets 0, and every other
                            // non-float column gets -1, which leaves it unselected.
                            chartColumns.Add(new LanlafenDashboardChartColumn()
                            {
                                FieldNo = c.FieldNo,
                                Horizontal = c.SqlDataType != "float",
                                IsDate = c.SqlDataType == "datetime",
                                Name = c.Name,
                                Color = colors[currCol % colors.Length],
                                SelectionOrder = ((c.SqlDataType == "float") ? c.FieldNo : ((c.FieldNo == horizFieldNo) ? 0 : -1))
                            });
                        }
                    }

                    //hiddenfields
                    for (int i = 0; i < tempReportInfo.HiddenFieldCount; ++i)
                    {
                        // The last HiddenFieldCount chart columns are dropped from the end of the
                        // list. If the count exceeds the list, RemoveAt throws and the catch
                        // returns the error.
                        chartColumns.RemoveAt(chartColumns.Count - 1);
                    }

                    // Default settings: a BarChart on the chosen horizontal column with Day
                    // grouping and no second horizontal column. The axis text uses Single, which
                    // needs exactly one report column with horizFieldNo.
                    var widget = new WebDashboardWidget()
                    {
                        Id = 0,
                        WidgetType = WDWidgetType.URChart,
                        WidgetOrder = 0,
                        Title = tempReportInfo.Name,
                        ReportId = reportId,
                        ChartType = "BarChart",
                        HorizColumnFieldNo = horizFieldNo,
                        HorizColumnFieldNo2 = -1,
                        ChartDateGroupingMethod = ChartDateGroupingMethod.Day,
                        HorizontalAxisText = ((reportColumns.Where(c => c.FieldNo == horizFieldNo).Single().Name) ?? ""),
                        DiagramId = 0,
                        Shamsi = false,
                        YearInLegends = false,
                        OnlyCommitted = 0,
                        ShowCode = false,
                        Comparison = false,
                        NoPrice = false,
                        FormulaId = 0,
                        DrillDownId = 0,
                        BoundToPeriod = false,
                        FractionDigits = 0,
                        ColorField = 4288423856,
                        FPId = 0
                    };

                    // The value fields are the non-horizontal chart columns' field numbers as
                    // strings, so columns 4 and 7 give {"4", "7"}. Two empty string arrays are
                    // passed for the arguments that follow values.
                    var values2D = GetReportChartData(workspaceId, fpId, userId, reportId, values, new string[0], new string[0], widget.HorizColumnFieldNo, widget.HorizColumnFieldNo2, widget.ChartDateGroupingMethod, chartColumns.Where(c => !c.Horizontal).Select(c => c.FieldNo.ToString()).ToArray(), out string[] chartMessages, out getWorkspaceInfoExceptionString);
                    if (!string.IsNullOrEmpty(getWorkspaceInfoExceptionString))
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "GetDashboardChartData::GetWorkspaceInfo : " + getWorkspaceInfoExceptionString);
                    }
                    // Any non-null message array is treated as a failure, and only its first
                    // message is returned.
                    if (chartMessages != null)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "GetDashboardChartData::GetWorkspaceInfo : " + chartMessages[0]);
                    }

                    //Get Data and return to Client
                    widget.ReportChartData = new LanlafenDashboardChartData()
                    {
                        HorizontalLabels = values2D.HorizontalLabels,
                        Values = values2D.Values,
                        Columns = chartColumns.ToArray(),
                        ReportParams = paramsInfo
                    };

                    // The result is built inside the using block and returned after the connection
                    // is disposed.
                    _result = new LanlafenServiceResult<WebDashboardWidget>(widget, "");

                }

                return _result;
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<WebDashboardWidget>(null, ex.ToString());
            }

        }
    }
}
