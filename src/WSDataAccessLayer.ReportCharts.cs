/*
 * Builds dashboard chart data from stored report definitions. GetDashboardChartData reads a
 * widget's saved settings (parameter values, vertical fields, filters, sorts) and resolves the
 * report parameters. It then calls GetReportChartData. That method checks access, runs the
 * report's on-load action procedures and then the report procedure, filters and sorts the rows in
 * memory, and groups them by the horizontal column into summed series. ProcessDateForChart turns
 * date cells into grouping keys on the Persian calendar. Errors come back as message strings
 * rather than exceptions, both in the service result and in the exceptionStr out parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using MinoTo;
using BaseServices.Enums;
using BaseServices.Repository.Contract;
using TadbirColumnMetaInfo = MinoTo.LanlafenColumnMetaInfo;
using System.IO.Compression;
using Dapper;
using System.Xml.Linq;

namespace BaseServices
{
    #region public class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer

    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        #region public async System.Threading.Tasks.Task<TadbirDashboardChartData> GetDashboardChartData(int workspaceId, int fpId, int userId, int widgetId)

        /// <summary>
        /// Resolves the widget's saved state into concrete parameter values and returns chart
        /// labels, summed values, column metadata and the resolved parameters. Any exception is
        /// caught at the end and returned as the result message.
        /// </summary>
        public async System.Threading.Tasks.Task<TadbirServiceResult<TadbirDashboardChartData>> GetDashboardChartData(int workspaceId, int fpId, int userId, int widgetId)
        {

            try
            {
                WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);
                using (SqlConnection connection = GetConnection(workspace, false))
                {
                    await connection.OpenAsync();
                    var conn = (IDbConnection)connection;
                    // QuerySingleAsync throws when the widget id matches zero rows or more than
                    // one row; the outer catch turns that into an error result.
                    WebDashboardWidget reportChart = await conn.QuerySingleAsync<WebDashboardWidget>($"SELECT * FROM __WebDashboardWidget__ WHERE Id = {widgetId}");
                    // A fiscal period stored on the widget overrides the caller's fpId, so the
                    // access check and every later query use the widget's period.
                    if (reportChart.FPId != 0)
                        fpId = reportChart.FPId;

                    if (!IsFiscalPeriodAccessibleForUser(workspaceId, fpId, userId))
                    {
                        return new TadbirServiceResult<TadbirDashboardChartData>(null, "عدم دسترسی به دورهٔ مالی");
                    }

                    // Each child table is read ordered by Id because saved parameter values are
                    // matched to report parameters by position, not by name.
                    var reportChartParams = (await conn.QueryAsync<WebDashboardURChartParamValue>($"SELECT * FROM __WebDashboardURChartParamValue__ WHERE WidgetId = {widgetId} ORDER BY Id")).ToArray();
                    var reportChartVerticalFieldNos = (await conn.QueryAsync<WebDashboardURChartVFieldNo>($"SELECT * FROM __WebDashboardURChartVFieldNo__ WHERE WidgetId = {widgetId} ORDER BY Id")).ToArray();
                    var reportChartFilterExps = (await conn.QueryAsync<WebDashboardURChartFilterExp>($"SELECT * FROM __WebDashboardURChartFilterExp__ WHERE WidgetId = {widgetId} ORDER BY Id")).ToArray();

                    var reportChartSortExps = (await conn.QueryAsync<WebDashboardURChartSortExp>($"SELECT * FROM __WebDashboardURChartSortExp__ WHERE WidgetId = {widgetId} ORDER BY Id")).ToArray();

                    // The first call passes an empty value dictionary and only serves to get the
                    // parameter definitions, so their count and search types can be compared with
                    // the saved values.
                    URReportParam[] reportParams = GetReportParams(connection, workspaceId, reportChart.ReportId, fpId, userId, new Dictionary<string, string>(), out string exceptionStr);
                    if (reportParams == null) return new TadbirServiceResult<TadbirDashboardChartData>(null, "GetReportParams");

                    List<string> paramValues = reportChartParams.Select(p => p.Value).ToList();
                    if (reportParams.Length != paramValues.Count)
                    {
                        return new TadbirServiceResult<TadbirDashboardChartData>(null, $"GetReportChartData(reportId = {reportChart.ReportId}) :   paramsInfo.Length ({reportParams.Length}) != paramValues.Count ({paramValues.Count})");
                    }

                    // Keys take the form "SysName:SysDataType". Range, constant and computational
                    // search types are left out, so those parameters keep the values that
                    // GetReportParams works out itself. A duplicate key makes Add throw, and the
                    // outer catch reports it.
                    Dictionary<string, string> p2vDict = new Dictionary<string, string>();
                    for (int i = 0; i < reportParams.Length; i++)
                    {
                        switch (reportParams[i].SearchType)
                        {
                            case URParamType.DateRange:
                            case URParamType.DateRangeFuture:
                            case URParamType.TimeRange:
                            case URParamType.TimeRangeFuture:
                            case URParamType.Constant:
                            case URParamType.Computational:
                            case URParamType.Range:
                            case URParamType.IntegerRange:
                            case URParamType.DateTimeRange:
                                break;
                            default:
                                p2vDict.Add(reportParams[i].SysName + ":" + reportParams[i].SysDataType, paramValues[i]);
                                break;
                        }
                    }
                    // The second call passes the user-supplied values, and its returned parameters
                    // (with their CurrentValue and CurrentValueText) are the ones sent back to the
                    // caller.
                    reportParams = GetReportParams(connection, workspaceId, reportChart.ReportId, fpId, userId, p2vDict, out exceptionStr);
                    if (reportParams == null) return new TadbirServiceResult<TadbirDashboardChartData>(null, "GetReportParams::2");

                    // List lookup texts and set to concrete params
                    foreach (var reportParam in reportParams)
                    {
                        // parse date parameters
                        if (reportParam.SysDataType == "datetime")
                        {
                            // A parsable datetime is shown as a Persian yyyy/MM/dd date with
                            // localized digits; for example, 2021-03-21 becomes 1400/01/01 before
                            // digit conversion. Text that does not parse is left unchanged.
                            var val = reportParam.CurrentValueText;
                            if (DateTime.TryParse(val, out DateTime dt))
                            {
                                PersianCalendar pc = new();
                                int yearPersian = pc.GetYear(dt);
                                int monthPersian = pc.GetMonth(dt);
                                int dayPersian = pc.GetDayOfMonth(dt);
                                val = _codepageService.persianizeNumbers(string.Format("{0:D4}/{1:D2}/{2:D2}", yearPersian, monthPersian, dayPersian));
                            }

                            reportParam.CurrentValueText = val;
                        }
                        // parse lookup value
                        else if (reportParam.LookupId > 0)
                        {
                            // SingleOrDefault throws if the lookup holds two items with the same
                            // value as the parameter, and leaves the text unchanged if it holds
                            // none.
                            var lookupInfo = GetLookupInfo(connection, reportParam.LookupId);
                            var params_curVal = lookupInfo.Items.Where(i => i.ItemValue == reportParam.CurrentValue).SingleOrDefault();
                            if (params_curVal != null)
                                reportParam.CurrentValueText = params_curVal.ItemText;
                        }
                    }

                    // This mirrors the exclusion list above: for the skipped search types, the
                    // saved value is replaced by the CurrentValue that GetReportParams computed,
                    // so paramValues stays aligned by index with reportParams.
                    for (int i = 0; i < reportParams.Length; i++)
                    {
                        switch (reportParams[i].SearchType)
                        {
                            case URParamType.DateRange:
                            case URParamType.DateRangeFuture:
                            case URParamType.TimeRange:
                            case URParamType.TimeRangeFuture:
                            case URParamType.Constant:
                            case URParamType.Computational:
                            case URParamType.Range:
                            case URParamType.IntegerRange:
                            case URParamType.DateTimeRange:
                                paramValues[i] = reportParams[i].CurrentValue;
                                break;
                        }
                    }

                    // Filter and sort expressions and vertical field numbers are passed in saved
                    // Id order. The vertical field numbers are converted to strings because
                    // GetReportChartData parses them back to int.
                    TadbirChartData result = GetReportChartData(workspaceId, fpId, userId, reportChart.ReportId,
                            paramValues.ToArray(),
                            reportChartFilterExps.Select(f => f.Expression).ToArray(),
                            reportChartSortExps.Select(s => s.Expression).ToArray(),
                            reportChart.HorizColumnFieldNo,
                            reportChart.HorizColumnFieldNo2,
                            reportChart.ChartDateGroupingMethod,
                            reportChartVerticalFieldNos.Select(f => f.FieldNo.ToString()).ToArray(),
                            out string[] validationErrors,
                            out exceptionStr);

                    // The exception text is checked before validation errors; only the first
                    // validation error is reported.
                    if (!String.IsNullOrEmpty(exceptionStr))
                        return new TadbirServiceResult<TadbirDashboardChartData>(null, "GetDashboardChartData::GetWorkspaceInfo : " + exceptionStr);

                    else if (validationErrors != null)
                        return new TadbirServiceResult<TadbirDashboardChartData>(null, "GetDashboardChartData::GetWorkspaceInfo : " + validationErrors[0]);

                    TadbirColumnMetaInfo[] reportColumns = GetReportColumns(connection, reportChart.ReportId, out exceptionStr);

                    List<TadbirDashboardChartColumn> columns = new();
                    var reportInfo = GetReportInfo(connection, reportChart.ReportId, out exceptionStr);

                    reportChart.ReportName = reportInfo.Name;

                    // Columns with FieldNo -1 are skipped, so the list follows the report's column
                    // order minus those entries.
                    foreach (var column in reportColumns)
                    {
                        if (column.FieldNo != -1)
                        {
                            // Non-float columns are horizontal candidates. SelectionOrder is 0 for
                            // the primary horizontal field and 1 for the secondary one. A float
                            // column chosen as a vertical series uses its own FieldNo. Every other
                            // column gets -1. For example, with verticals {5,7} and horizontal 2,
                            // float column 5 gets 5, float column 6 gets -1 and varchar column 2
                            // gets 0. Color comes from the first matching vertical entry, or is 0.
                            columns.Add(new TadbirDashboardChartColumn()
                            {
                                FieldNo = column.FieldNo,
                                Horizontal = column.SqlDataType != "float",
                                IsDate = column.SqlDataType == "datetime",
                                Name = column.Name,
                                Color = reportChartVerticalFieldNos.Any(v => v.FieldNo == column.FieldNo) ? reportChartVerticalFieldNos.Where(v => v.FieldNo == column.FieldNo).First().Color : 0,

                                SelectionOrder = column.SqlDataType == "float" ?
                reportChartVerticalFieldNos.Any(v => v.FieldNo == column.FieldNo) ?
                                    column.FieldNo :
                                    -1 :
                                    column.FieldNo == reportChart.HorizColumnFieldNo ?
                                        0 :
                                        column.FieldNo == reportChart.HorizColumnFieldNo2 ?
                                            1 :
                                            -1
                            });
                        }
                    }

                    // The last HiddenFieldCount entries are dropped, which treats hidden fields as
                    // the trailing columns. A count larger than the list makes RemoveAt throw, and
                    // the outer catch reports it.
                    for (int i = 0; i < reportInfo.HiddenFieldCount; i++)
                    {
                        columns.RemoveAt(columns.Count - 1);
                    }

                    return new TadbirServiceResult<TadbirDashboardChartData>(new TadbirDashboardChartData() { HorizontalLabels = result.HorizontalLabels, Values = result.Values, Columns = columns.ToArray(), ReportParams = reportParams }, "");
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, becomes the error message of
                // a result with no data.
                return new TadbirServiceResult<TadbirDashboardChartData>(null, ex.ToString());

            }

        }

        #endregion

        #region public TadbirChartData GetReportChartData(int workspaceId, int fpId, int userId, int reportId, string[] paramValues, string[] filterExpressions, string[] sortExpressions, int horizColumnFieldNo, int horizColumnFieldNo2, ChartDateGroupingMethod dateGroupingMethod, string[] verticalColumnFieldNos)
        #region private string ProcessDateForChart(object value, ChartDateGroupingMethod method)

        /// <summary>
        /// Produces the grouping key for a date cell using the Persian calendar; rows that share a
        /// key are summed into one chart point.
        /// </summary>
        private string ProcessDateForChart(object value, ChartDateGroupingMethod method)
        {
            // Null dates all map to the empty label, so they collapse into one group.
            if (value is DBNull) return "";

            var dateTime = (DateTime)value;
            PersianCalendar pc = new PersianCalendar();

            switch (method)
            {
                case ChartDateGroupingMethod.Monthly:
                    // Months 1 to 12 index _MonthNames at 0 to 11. The year is not part of the
                    // key, so the same month in different years falls into one group.
                    return _MonthNames[pc.GetMonth(dateTime) - 1];
                case ChartDateGroupingMethod.Weekly:
                    // Weeks start on Saturday, and the first week of the year is the one that
                    // holds the year's first day. As with months, the year is dropped.
                    return "هفتهٔ " + pc.GetWeekOfYear(dateTime, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Saturday).ToString();
                case ChartDateGroupingMethod.Seasonly:
                    // Months 1 to 3, 4 to 6, 7 to 9 and 10 to 12 map to the four fixed season
                    // labels in that order.
                    int month = pc.GetMonth(dateTime);

                    if (month < 4)
                        return "بهار";
                    if (month < 7)
                        return "تابستان";
                    if (month < 10)
                        return "پاییز";

                    return "زمستان";
                default:
                    // Any other method keys by the full day, such as 1400/01/01, so only rows from
                    // the same day are merged.
                    return string.Format("{0:D4}/{1:D2}/{2:D2}", pc.GetYear(dateTime), pc.GetMonth(dateTime), pc.GetDayOfMonth(dateTime));
            }
        }

        #endregion
        /// <summary>
        /// Returns null on any failure. exceptionStr then carries the reason, or validationErrors
        /// holds the messages from the parameter validators. The paramValues array passed in is
        /// changed in place.
        /// </summary>
        public TadbirChartData GetReportChartData(int workspaceId, int fpId, int userId, int reportId, string[] paramValues, string[] filterExpressions, string[] sortExpressions, int horizColumnFieldNo, int horizColumnFieldNo2, ChartDateGroupingMethod dateGroupingMethod, string[] verticalColumnFieldNos, out string[] validationErrors, out string exceptionStr)
        {
            // This is set first so that every return path except a validator failure leaves it
            // null.
            validationErrors = null;

            // Find Workspace
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {

                    string sql = "";
                    try
                    {
                        connection.Open();
                        var conn = (IDbConnection)connection;

                        URReport reportInfo = GetReportInfo(connection, reportId, out exceptionStr);

                        if (reportInfo == null) return null;

                        // Check for access as a form (not as a user-defined report)
                        if (reportInfo.FormId != -1)
                        {
                            if (!SEC_GetRight(reportInfo.SysId, reportInfo.FormId, (int)AccessRightPos.View, userId))
                            {
                                exceptionStr = $"کاربر جاری دسترسی مشاهده این فرم را ندارد. دسترسی مورد نیاز، سیستم = {reportInfo.SysId}, فرم = {reportInfo.FormId}";
                                return null;
                            }
                        }
                        // If user-defined report
                        else
                        {
                            if (!UserReport_SEC_GetRight(workspaceId, reportId, (int)AccessRightPos.View, userId))
                            {
                                exceptionStr = $"کاربر جاری دسترسی مشاهدهٔ این گزارش سفارشی را ندارد. دسترسی مورد نیاز، گزارش سفارشی = {reportInfo.Name}";
                                return null;
                            }
                        }

                        // Check for filter access
                        if (filterExpressions.Length > 0)
                        {
                            if (reportInfo.FormId != -1)
                            {
                                // Filter expressions need an extra right beyond View.
                                // GetSpecialAccessRightPosition works out its position for this
                                // report and user.
                                if (!SEC_GetRight(reportInfo.SysId, reportInfo.FormId, GetSpecialAccessRightPosition(connection, reportInfo.Id, userId, AccessRightPos.Arp6_Filter), userId))
                                {
                                    exceptionStr = $"کاربر جاری دسترسی فیلتر این فرم را ندارد. دسترسی مورد نیاز، سیستم = {reportInfo.SysId}, فرم = {reportInfo.FormId}";
                                    return null;
                                }
                            }
                            else
                            {
                                if (!UserReport_SEC_GetRight(workspaceId, reportId, GetSpecialAccessRightPosition(connection, reportInfo.Id, userId, AccessRightPos.Arp6_Filter), userId))
                                {
                                    exceptionStr = $"کاربر جاری دسترسی فیلتر این گزارش سفارشی را ندارد. دسترسی مورد نیاز، گزارش سفارشی = {reportInfo.Name}";
                                    return null;
                                }
                            }
                        }

                        // Get report parameters info
                        URReportParam[] paramsInfo = GetReportParams(connection, workspaceId, reportId, fpId, userId, new Dictionary<string, string>(), out exceptionStr);
                        if (paramsInfo == null) return null;

                        // Values are bound to parameters purely by position, so a length mismatch
                        // stops the method before any SQL runs.
                        if (paramsInfo.Length != paramValues.Length)
                        {
                            exceptionStr = $"GetReportChartData(reportId = {reportId}) :   paramsInfo.Length ({paramsInfo.Length}) != paramValues.Count ({paramValues.Length})";
                            return null;
                        }

                        string sqlParams = "";
                        // Each missing value falls back to the parameter's CurrentValue. Float
                        // values lose their thousands separators ("1,250.5" becomes "1250.5").
                        // Each value is quoted as a literal with single quotes doubled, so a'b
                        // becomes 'a''b', and values are joined with ", ".
                        for (int i = 0; i < paramsInfo.Length; i++)
                        {
                            if (paramValues[i] == null)
                                paramValues[i] = paramsInfo[i].CurrentValue;

                            if (paramsInfo[i].SysDataType == "float")
                            {
                                paramValues[i] = paramValues[i].Replace(",", "");
                            }

                            sqlParams += ("'" + paramValues[i]?.Replace("'", "''") + "'");
                            if (i != paramsInfo.Length - 1) sqlParams += ", ";
                        }

                        // A null list means the validator lookup failed and exceptionStr explains
                        // why. A non-empty list means the values failed validation.
                        string[] validationErrorList = ExaminParamValidators(connection, reportId, ParamValidatorCallPoint.BeforeGettingData, paramValues.ToArray(), out exceptionStr);

                        if (validationErrorList == null)
                        {
                            return null;
                        }

                        if (validationErrorList.Length > 0)
                        {
                            validationErrors = validationErrorList.ToArray();
                            return null;
                        }

                        // Only actions with the OnLoad run point are executed, one after another
                        // and before the report procedure, so their effects are visible to it.
                        var actionQueries = GetReportActionQueries(connection, reportId).Where(actionQuery => actionQuery.RunPoint == URRunPoint.OnLoad).ToArray();
                        foreach (var actionQuery in actionQueries)
                        {
                            var actionQueryParams = "";
                            for (int i = 0; i < actionQuery.ActionQueryParams.Length; i++)
                            {
                                var param = actionQuery.ActionQueryParams[i];

                                // Each action parameter starts from the default value of its
                                // search type. Parameters sourced from the report take the report
                                // value at SourceIndex instead, after the float and null handling
                                // above.
                                var paramValue = GetSearchTypeDefaultValue(conn, param.SearchType, param.ConstValue, workspaceId, fpId, userId);

                                if (param.ValueSource == URValueSourceType.ReportParam)
                                {
                                    paramValue = paramValues[param.SourceIndex];
                                }

                                actionQueryParams += ("'" + paramValue?.Replace("'", "''") + "'");
                                if (i != actionQuery.ActionQueryParams.Length - 1) actionQueryParams += ", ";
                            }

                            // Any ']' in the procedure name is doubled to keep it inside the
                            // bracketed identifier. sql is kept in a variable outside the try so
                            // the catch can report the last statement built.
                            sql = "EXEC [dbo].[" + actionQuery.ProcName?.Replace("]", "]]") + "] " + actionQueryParams;
                            using (var cmd = new SqlCommand(sql, connection))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }

                        // WITH RECOMPILE asks SQL Server to build a fresh plan for each call with
                        // these literal arguments.
                        sql = "EXEC [dbo].[" + reportInfo.ProcName?.Replace("]", "]]") + "] " + sqlParams + " WITH RECOMPILE";
                        using var adapter = new SqlDataAdapter(sql, connection);
                        using var data = new DataTable();
                        adapter.Fill(data);

                        var columns = GetReportColumns(connection, reportId, out exceptionStr);
                        if (columns == null) return null;

                        // process filter expressions
                        string processedFilterExp = _ProcessFilterExpressions(filterExpressions);

                        // process sort expressions
                        string processedSortExp = "";
                        // Each sort expression has the form "field$direction". Only a split into
                        // exactly two non-empty parts is used. The field name goes through
                        // toTadbir and is bracketed, so "Amount$DESC" becomes "[converted Amount]
                        // DESC". Several expressions are joined with ", ".
                        if (sortExpressions != null)
                        {
                            foreach (var exp in sortExpressions)
                            {
                                var _exp = exp.Split('$', StringSplitOptions.RemoveEmptyEntries);
                                if (_exp.Length == 2)
                                {
                                    if (processedSortExp != "") processedSortExp += ", ";
                                    processedSortExp += "[" + _codepageService.toTadbir(_exp[0]) + "] " + _exp[1];
                                }
                            }
                        }

                        // ToTable returns a new table holding only the filtered rows in sorted
                        // order. Without any filter or sort, the procedure's table is used as it
                        // is.
                        var dataSorted = data;
                        if (processedFilterExp != "" || processedSortExp != "")
                        {
                            DataView dv = data.DefaultView;
                            if (processedFilterExp != "")
                            {
                                dv.RowFilter = processedFilterExp;
                            }

                            if (processedSortExp != "")
                            {
                                dv.Sort = processedSortExp;
                            }

                            dataSorted = dv.ToTable();
                        }

                        // FirstOrDefault returns null for an unknown field number. Reading
                        // SqlDataType from null then throws, and the catch below reports it.
                        var horizCol = columns.Where(c => c.FieldNo == horizColumnFieldNo).FirstOrDefault();
                        var horizCol2 = horizColumnFieldNo2 == -1 ? null : columns.Where(c => c.FieldNo == horizColumnFieldNo2).FirstOrDefault();

                        bool horizIsVarChar = horizCol.SqlDataType == "varchar";
                        bool horizIsDateTime = horizCol.SqlDataType == "datetime";

                        List<int> colIndices = new List<int>();

                        foreach (var verticalColumnFieldNo in verticalColumnFieldNos)
                        {
                            // Metadata entry k maps to DataTable column k-1; for example, a field
                            // at array index 3 is read from data column 2. A field number not
                            // found gives IndexOf -1 and so index -2, which throws when a row is
                            // read.
                            colIndices.Add(Array.IndexOf(columns, columns.Where(c => c.FieldNo == int.Parse(verticalColumnFieldNo)).FirstOrDefault()) - 1);
                        }

                        int horizColIndex = Array.IndexOf(columns, horizCol) - 1;
                        int horizColIndex2 = horizCol2 == null ? -1 : Array.IndexOf(columns, horizCol2) - 1;

                        // Combine the rows with same value for X-Axis (sum various Y-Axis columns)

                        var hDist = new Dictionary<string, double[]>();

                        foreach (DataRow dataRow in dataSorted.Rows)
                        {
                            // Dates are keyed by the grouping method and other types by their
                            // string form. A secondary horizontal column appends " (value)", so
                            // "1400/01/01" with "North" becomes "1400/01/01 (North)".
                            var key = horizIsDateTime ? ProcessDateForChart(dataRow[horizColIndex], dateGroupingMethod) : dataRow[horizColIndex].ToString();
                            if (horizColIndex2 != -1) key += $" ({dataRow[horizColIndex2]})";

                            if (hDist.TryGetValue(key, out double[] val))
                            {
                                // Create a copy item
                                List<double> _list = new List<double>(val);

                                for (int i = 0; i < colIndices.Count; i++)
                                {
                                    if (!(dataRow[colIndices[i]] is DBNull))
                                    {
                                        try
                                        {
                                            _list[i] += Convert.ToDouble(dataRow[colIndices[i]]);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Just jump over
                                        }
                                    }
                                }

                                hDist[key] = _list.ToArray();
                            }
                            else
                            {
                                // The first row for a key sets one slot per vertical column, in
                                // verticalColumnFieldNos order. Nulls and unconvertible values
                                // become 0, so every array has the same length.
                                var _list = new List<double>();

                                foreach (var colIdx in colIndices)
                                {
                                    if (!(dataRow[colIdx] is DBNull))
                                    {
                                        try
                                        {
                                            _list.Add(Convert.ToDouble(dataRow[colIdx]));
                                        }
                                        catch (Exception ex)
                                        {
                                            _list.Add(0);
                                        }
                                    }
                                    else
                                    {
                                        _list.Add(0);
                                    }
                                }

                                hDist[key] = _list.ToArray();
                            }

                        }

                        // Build the output
                        var _results = new TadbirChartData();
                        var labelsList = new List<string>();
                        var valuesList = new List<double[]>();
                        // Labels and value arrays are filled from the same key enumeration, so
                        // index k in HorizontalLabels and Values describes the same group.
                        foreach (var k in hDist.Keys)
                        {
                            if (horizIsVarChar)
                            {
                                // Varchar keys go through fromTadbir for display; keys built from
                                // dates or other types are used as they are.
                                labelsList.Add(_codepageService.fromTadbir(k));
                            }
                            else
                            {
                                labelsList.Add(k);
                            }

                            valuesList.Add(hDist[k]);
                        }

                        _results.HorizontalLabels = labelsList.ToArray();
                        _results.Values = valuesList.ToArray();

                        return _results;
                    }
                    catch (Exception ex)
                    {
                        // The message starts with the last SQL built (empty if the failure came
                        // before any EXEC) and then the full exception.
                        exceptionStr = $"sql = {sql} {Environment.NewLine} exception = " + ex.ToString();
                        return null;
                    }


                }
            }
            else
            {
                // This is reached when GetWorkspaceInfo found no workspace; its own message is
                // appended after the id.
                exceptionStr = $"GetReportChartData: ws == null : workspaceId : {workspaceId} {exceptionStr}";
                return null;
            }
        }

        #endregion

    }

    #endregion
}
