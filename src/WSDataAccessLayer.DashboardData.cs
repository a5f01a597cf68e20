/*
 * Serves the dashboard: it lists the user's reports that can feed a chart, loads one report's rows
 * with chart-ready columns and parameters, and evaluates financial-ratio formulas for chart and
 * gauge widgets. Both ratio methods follow the same path. They fetch the formula (a null result
 * counts as no access), take the fiscal period's dates, open the workspace connection and load the
 * formula's drill-down rows once. Then they call _EvaluateFormula for each date range, and for
 * charts _GroupEnd cuts the range into Persian-calendar buckets. _EvaluateFormula resets and
 * rewrites the Value and Index of the shared drill-down list, so each call must finish before the
 * next one starts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using MinoTo;

namespace BaseServices
{
    /// <summary>
    /// The dashboard's sources (the user reports a chart can be made of, a report's rows) and the
    /// values of its financial-ratio widgets.
    /// </summary>
    public partial class WSDataAccessLayer
    {
        /// <summary>The user's reports that a chart can be made of: those with a numeric (float) column.</summary>
        public async Task<LanlafenServiceResult<URReport[]>> GetDashboardChartSources(int workspaceId, int userId)
        {
            // Everything below runs synchronously. This already-completed await only gives the
            // async method something to await.
            await Task.CompletedTask;
            // A null array means failure, and exceptionStr is handed back unchanged.
            URReport[] reports = GetUserReports(workspaceId, userId, out string exceptionStr);
            if (reports == null)
                return new LanlafenServiceResult<URReport[]>(null, exceptionStr);
            var sources = new List<URReport>();
            foreach (var report in reports)
            {
                // Columns are looked up once per report. The first failed lookup ends the whole
                // listing, and any reports already accepted are discarded.
                var columns = GetReportColumns(workspaceId, report.Id, out exceptionStr);
                if (columns == null)
                    return new LanlafenServiceResult<URReport[]>(null, exceptionStr);
                // Columns with FieldNo -1 are ignored here, as they are when building chart
                // columns. A report with a visible float column qualifies; one whose only float
                // column has FieldNo -1 does not.
                if (columns.Any(c => c.FieldNo != -1 && c.SqlDataType == "float"))
                    sources.Add(report);
            }
            // If no report qualifies, the result is an empty array with an empty error string,
            // which still counts as success.
            return new LanlafenServiceResult<URReport[]>(sources.ToArray(), "");
        }

        /// <summary>
        /// A report's rows (its first page) for the parameter values given in the report's
        /// parameter order, with its columns as a chart sees them and its parameters.
        /// </summary>
        public async Task<LanlafenServiceResult<LanlafenDashboardUserReportData>> GetDashboardSourceData(int workspaceId, int fpId, int userId, int reportId, string[] values)
        {
            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId, false);
                using var connection = GetConnection(workspace, false);
                await connection.OpenAsync();

                URReport reportInfo = GetReportInfo(connection, reportId, out string exceptionStr);
                if (reportInfo == null)
                    return new LanlafenServiceResult<LanlafenDashboardUserReportData>(null, exceptionStr);

                // A report whose PageSize is zero or negative is requested with PageSize -1.
                var data = GetReportData(new DataRetrievalParams
                {
                    WorkspaceId = workspaceId,
                    ReportId = reportId,
                    FpId = fpId,
                    ParamValues = values,
                    FirstRun = true,
                    PageSize = reportInfo.PageSize > 0 ? reportInfo.PageSize : -1
                }, userId, out string[] validationErrors, out exceptionStr);
                // An exception takes precedence over validation errors, and only the first
                // validation error is reported.
                if (!string.IsNullOrEmpty(exceptionStr))
                    return new LanlafenServiceResult<LanlafenDashboardUserReportData>(null, exceptionStr);
                if (validationErrors != null && validationErrors.Length > 0)
                    return new LanlafenServiceResult<LanlafenDashboardUserReportData>(null, validationErrors[0]);

                // This first call, with no values, gives the parameters in order so each
                // positional value can be keyed by SysName and SysDataType. The second call passes
                // those values so the returned parameters reflect them.
                var paramsInfo = GetReportParams(connection, workspaceId, reportId, fpId, userId, new Dictionary<string, string>(), out exceptionStr);
                if (paramsInfo == null)
                    return new LanlafenServiceResult<LanlafenDashboardUserReportData>(null, exceptionStr);
                var paramValues = new Dictionary<string, string>();
                // values[i] belongs to the i-th parameter. The loop stops at the shorter of the
                // two arrays, so a null values array sets nothing and extra values are dropped.
                for (int i = 0; i < paramsInfo.Length && i < (values?.Length ?? 0); i++)
                    paramValues[$"{paramsInfo[i].SysName}:{paramsInfo[i].SysDataType}"] = values[i];
                paramsInfo = GetReportParams(connection, workspaceId, reportId, fpId, userId, paramValues, out exceptionStr);

                var reportColumns = GetReportColumns(connection, reportId, out exceptionStr);
                // The horizontal-axis column is the first visible non-float column. If there is
                // none, horizCol is null and no column gets SelectionOrder 0.
                var horizCol = reportColumns.Where(c => c.FieldNo != -1 && c.SqlDataType != "float").FirstOrDefault();
                // For example, take date (FieldNo 0, datetime), region (1, nvarchar) and amount
                // (2, float). SelectionOrder comes out as 0, -1 and 2, Horizontal as true, true
                // and false, and IsDate is true only for date.
                var columns = reportColumns.Where(c => c.FieldNo != -1).Select(c => new LanlafenDashboardChartColumn
                {
                    FieldNo = c.FieldNo,
                    Horizontal = c.SqlDataType != "float",
                    IsDate = c.SqlDataType == "datetime",
                    Name = c.Name,
                    SelectionOrder = c.SqlDataType == "float" ? c.FieldNo : (c == horizCol ? 0 : -1)
                }).ToList();
                // Hidden fields are taken to be the last HiddenFieldCount columns. With 5 columns
                // and a count of 2, the first 3 remain, and a count larger than the list leaves it
                // empty.
                for (int i = 0; i < reportInfo.HiddenFieldCount && columns.Count > 0; ++i)
                    columns.RemoveAt(columns.Count - 1);

                // Data is null when GetReportData returned null without an error.
                return new LanlafenServiceResult<LanlafenDashboardUserReportData>(new LanlafenDashboardUserReportData
                {
                    Columns = columns.ToArray(),
                    Data = data?.Data,
                    ReportParams = paramsInfo
                }, "");
            }
            catch (Exception ex)
            {
                // Any exception is returned as its full text, with no result.
                return new LanlafenServiceResult<LanlafenDashboardUserReportData>(null, ex.ToString());
            }
        }

        /// <summary>
        /// A ratio widget's chart: the formula's value for each day, week, month or season
        /// (ChartDateGroupingMethod, Persian calendar) of the fiscal period, narrowed by the widget's
        /// drill-down path. BoundToPeriod computes each point over its own day/week/month/season;
        /// otherwise over the period from its start to the point's end.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> GetFRatioChartDataByWidget(int workspaceId, int fpId, int userId, WebDashboardWidget widget)
        {
            try
            {
                // Any error text from GetFormula is replaced by this fixed no-access message.
                var formulaResult = await GetFormula(workspaceId, userId, widget.FormulaId);
                if (formulaResult.Result == null)
                    return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی کاربر به شاخص");
                FRFormula formula = formulaResult.Result;

                var fp = GetFiscalPeriod(workspaceId, fpId);
                // Both dates are truncated to midnight so that bucket ends and the loop test
                // compare whole days.
                DateTime periodStart = fp.SDate.Date, periodEnd = fp.EDate.Date;
                // The widget can replace either bound through the ref arguments.
                _FindPeriodStartAndEnd(widget, ref periodStart, ref periodEnd);

                var workspace = await GetWorkspaceAsync(workspaceId);
                using var connection = GetConnection(workspace);
                await connection.OpenAsync();
                // The list is loaded once and reused for every point.
                var drillDowns = await _GetFormulaDrillDowns(connection, formula.Id);

                PersianCalendar pc = new PersianCalendar();
                var labels = new List<string>();
                var values = new List<double[]>();
                // Each bucket starts the day after the previous one ends and is cut at periodEnd,
                // so the first and last buckets may be partial. For example, weekly grouping from
                // a Wednesday gives Wednesday to Friday, and the next bucket starts on Saturday.
                // _GroupEnd never returns a day before start, so the loop always advances.
                for (DateTime start = periodStart; start <= periodEnd;)
                {
                    DateTime end = _GroupEnd(pc, start, widget.ChartDateGroupingMethod);
                    if (end > periodEnd)
                        end = periodEnd;
                    string label = ProcessDateForChart(start, widget.ChartDateGroupingMethod);
                    // For non-daily groupings, YearInLegends appends the Persian year in Persian
                    // digits; daily labels are left as ProcessDateForChart makes them.
                    if (widget.YearInLegends && widget.ChartDateGroupingMethod != ChartDateGroupingMethod.Daily)
                        label += " " + _codepageService.persianizeNumbers(pc.GetYear(start).ToString());
                    labels.Add(label);
                    // With BoundToPeriod, the point for a month covers only that month; otherwise
                    // it runs from periodStart to the month's end, giving cumulative values. Each
                    // point is a one-element array matching the single legend.
                    values.Add(new[] { await _EvaluateFormula(connection, formula, drillDowns, widget, fpId, userId, widget.BoundToPeriod ? start : periodStart, end) });
                    start = end.AddDays(1);
                }

                // The widget passed in is filled and returned as the result.
                widget.Formula = formula;
                widget.GenericChartData = new LanlafenAccDashboardChartData
                {
                    Title = formula.Name,
                    HorizontalLabels = labels.ToArray(),
                    Legends = new[] { formula.Name },
                    Colors = new[] { widget.ColorField },
                    Values = values.ToArray()
                };
                return new LanlafenServiceResult<WebDashboardWidget>(widget, "");
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<WebDashboardWidget>(null, ex.ToString());
            }
        }

        /// <summary>
        /// A ratio gauge's value: the formula over the fiscal period narrowed by the widget's
        /// drill-down path, as the one value of GenericChartData; Formula carries its range.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> GetFRatioValue(int workspaceId, int fpId, int userId, WebDashboardWidget widget)
        {
            try
            {
                var formulaResult = await GetFormula(workspaceId, userId, widget.FormulaId);
                if (formulaResult.Result == null)
                    return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی کاربر به شاخص");
                FRFormula formula = formulaResult.Result;

                // The full fiscal period is used here, without the chart method's narrowing. The
                // path's period steps can still narrow it inside _EvaluateFormula.
                var fp = GetFiscalPeriod(workspaceId, fpId);
                var workspace = await GetWorkspaceAsync(workspaceId);
                using var connection = GetConnection(workspace);
                await connection.OpenAsync();
                var drillDowns = await _GetFormulaDrillDowns(connection, formula.Id);
                double value = await _EvaluateFormula(connection, formula, drillDowns, widget, fpId, userId, fp.SDate.Date, fp.EDate.Date);

                widget.Formula = formula;
                widget.GenericChartData = new LanlafenAccDashboardChartData
                {
                    Title = formula.Name,
                    HorizontalLabels = new[] { _codepageService.fromLanlafen(fp.Name) },
                    Legends = new[] { formula.Name },
                    Colors = new[] { widget.ColorField },
                    Values = new[] { new[] { value } }
                };
                return new LanlafenServiceResult<WebDashboardWidget>(widget, "");
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<WebDashboardWidget>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Ordering by Id gives the list a stable order on every load.
        /// </summary>
        private static async Task<List<FRFormulaDrillDown>> _GetFormulaDrillDowns(IDbConnection connection, int formulaId) =>
            (await connection.QueryAsync<FRFormulaDrillDown>("SELECT * FROM __FRFormulaDrillDown__ WHERE FormulaId = @formulaId ORDER BY Id", new { formulaId })).ToList();

        /// <summary>The last day of the day, week (Saturday to Friday), Persian month or season that holds day.</summary>
        private static DateTime _GroupEnd(PersianCalendar pc, DateTime day, ChartDateGroupingMethod method)
        {
            // Year and month are Persian-calendar values, so monthly and seasonal buckets follow
            // Persian months.
            int year = pc.GetYear(day), month = pc.GetMonth(day);
            switch (method)
            {
                case ChartDateGroupingMethod.Weekly:
                    // Days forward to the next Friday, counting a Friday as zero. Saturday (6)
                    // gives (5-6+7)%7 = 6, Sunday (0) gives 5, and Friday gives 0.
                    return day.AddDays(((int)DayOfWeek.Friday - (int)day.DayOfWeek + 7) % 7);
                case ChartDateGroupingMethod.Monthly:
                    // GetDaysInMonth handles the varying lengths of Persian months, including the
                    // last month's 29 or 30 days.
                    return pc.ToDateTime(year, month, pc.GetDaysInMonth(year, month), 0, 0, 0, 0);
                case ChartDateGroupingMethod.Quarterly:
                    // Months 1-3 map to 3, 4-6 to 6, 7-9 to 9 and 10-12 to 12. For month 5,
                    // (5-1)/3*3+3 = 6.
                    int lastMonth = (month - 1) / 3 * 3 + 3;
                    return pc.ToDateTime(year, lastMonth, pc.GetDaysInMonth(year, lastMonth), 0, 0, 0, 0);
                default:
                    // Daily, and any other value, makes each bucket a single day.
                    return day;
            }
        }

        /// <summary>
        /// Runs the formula's FuncCode with @pFPId, @pUserId, @pStartDate, @pEndDate (the period,
        /// narrowed by the path's period steps) and its @pDrillDown... parameters: the one a path
        /// step names takes the step's value, the others are NULL.
        /// </summary>
        private async Task<double> _EvaluateFormula(IDbConnection connection, FRFormula formula, List<FRFormulaDrillDown> drillDowns, WebDashboardWidget widget,
            int fpId, int userId, DateTime periodStart, DateTime periodEnd)
        {
            // The list is shared across calls, so without this reset an earlier point's drill-down
            // values and indexes would carry into this one.
            foreach (var drillDown in drillDowns)
            {
                drillDown.Value = null;
                drillDown.Index = -1;
            }
            // A null FuncCode runs as SELECT NULL and so yields 0.
            string funcCode = formula.FuncCode ?? "NULL";
            // This can set Value and Index on the drill-down rows and narrow both dates through
            // ref.
            _ApplyDrillDowns(drillDowns, widget, funcCode, ref periodStart, ref periodEnd);

            var parameters = new DynamicParameters();
            parameters.Add("pFPId", fpId);
            parameters.Add("pUserId", userId);
            parameters.Add("pStartDate", periodStart);
            parameters.Add("pEndDate", periodEnd);
            // Names are collected in order of appearance without the '@', duplicates included, so
            // an Index refers to an occurrence in the text. For example, "f(@pDrillDownA,
            // @pDrillDownB)" gives ["pDrillDownA", "pDrillDownB"].
            var drillDownParams = Regex.Matches(funcCode, @"@pDrillDown\w+").Select(m => m.Value.Substring(1)).ToList();
            // Every named drill-down parameter is first declared as a NULL string, so the SQL
            // always has each parameter it mentions.
            foreach (var name in drillDownParams.Distinct())
                parameters.Add(name, null, DbType.String);
            // Rows with a value and an in-range index then re-add their parameter name, replacing
            // its NULL with the step's value.
            foreach (var drillDown in drillDowns.Where(d => d.Value != null && d.Index >= 0 && d.Index < drillDownParams.Count))
                parameters.Add(drillDownParams[drillDown.Index], drillDown.Value, DbType.String);

            // The first column of the first row is read as a nullable double, and both no row and
            // NULL become 0.
            return await connection.QueryFirstOrDefaultAsync<double?>("SELECT " + funcCode, parameters) ?? 0;
        }
    }
}
