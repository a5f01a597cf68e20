/*
 * Serves report, lookup and editor requests against a per-workspace SQL Server database, reporting
 * failures through an exceptionStr out parameter and a null result. GetReportData resolves the
 * workspace and opens a connection. It checks view and filter rights and turns report parameters
 * into quoted literals. It then runs validators, the action procedures and the report procedure,
 * and loads the full result into a DataTable that is filtered, sorted, paged and formatted in
 * memory. Column statistics and stat controls are computed over the filtered rows.
 * GetSearchTypeData and InsertOrModifyEditorRecord follow the same workspace, connection and error
 * pattern around single helper calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using MinoTo;
using BaseServices.Enums;
using BaseServices.Repository.Contract;
using TadbirColumnMetaInfo = MinoTo.LanlafenColumnMetaInfo;
using SiteDataModel;
using Dapper;
using TadbirCodePageServices;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// Returns one page of report rows as string arrays, plus column statistics and
        /// stat-control values. On failure it returns null with exceptionStr set, or with
        /// validationErrors set when parameter validators reject the input. A missing form right
        /// gives a result with TotalDataSize -1 instead. It writes back into dataRetrievalParams:
        /// PageSize when it is -1, and StartIndex when a record is being located.
        /// </summary>
        public PaginatedStringArrayData GetReportData(DataRetrievalParams dataRetrievalParams, int userId, out string[] validationErrors, out string exceptionStr)
        {
            // Stays null unless the validators return messages, so callers can tell validation
            // failures from other errors.
            validationErrors = null;
            // Records each SQL statement and expression built along the way; the catch block adds
            // it to the error text.
            StringBuilder log = new StringBuilder();
            // GetWorkspaceInfo also fills exceptionStr; when it returns null, control skips to the
            // end, where that message is wrapped with the workspace id.
            var ws = GetWorkspaceInfo(dataRetrievalParams.WorkspaceId, out exceptionStr);

            if (ws != null)
            {               
                // The using block disposes the connection on every exit path, including the early
                // returns inside the try.
                using (SqlConnection conn = GetConnection(ws, false))
                {
                    // Declared outside the try so the catch block can report the last statement
                    // built before the failure.
                    string sql = "";
                    try
                    {
                        conn.Open();

                        IDbConnection dbConn = conn;
                        // Report metadata drives everything below; a null result returns at once
                        // and keeps the exceptionStr set by GetReportInfo.
                        URReport rInfo = GetReportInfo(conn, dataRetrievalParams.ReportId, out exceptionStr);
                        if (rInfo == null) return null;

                        #region check reportAccess                                         

                        // A FormId other than -1 checks rights by system and form; -1 falls back
                        // to per-report rights keyed by workspace and report id.
                        if(rInfo.FormId != -1)
                        {
                            if (!SEC_GetRight(rInfo.SysId, rInfo.FormId, (int)AccessRightPos.View, userId))
                            {
                                exceptionStr = string.Format("کاربر جاری دسترسی مشاهده این فرم را ندارد. دسترسی مورد نیاز، سیستم = {0}, فرم = {1}", rInfo.SysId, rInfo.FormId);
                                // The form-right denial returns an object with TotalDataSize -1,
                                // while the custom-report denial below returns null; callers see
                                // the two cases differently.
                                return new PaginatedStringArrayData { TotalDataSize = -1 };
                            }
                        }
                        else if (!UserReport_SEC_GetRight(dataRetrievalParams.WorkspaceId, dataRetrievalParams.ReportId, (int)AccessRightPos.View, userId))
                        {
                            exceptionStr = "کاربر جاری دسترسی مشاهدهٔ این گزارش سفارشی را ندارد. دسترسی مورد نیاز، گزارش سفارشی = " + rInfo.Name;
                            return null;
                        }
                        


                        // The filter right is checked only when the request carries filter
                        // expressions; FilterExpressions must not be null, because its Length is
                        // read here.
                        if (dataRetrievalParams.FilterExpressions.Length != 0)
                        {
                            if(rInfo.FormId != -1)
                            {
                                // The bit position for the filter right is resolved per report and
                                // user through GetSpecialAccessRightPosition, starting from
                                // AccessRightPos.Filter.
                                if (!SEC_GetRight(rInfo.SysId, rInfo.FormId, this.GetSpecialAccessRightPosition(conn, rInfo.Id, userId, AccessRightPos.Filter), userId))
                                {
                                    exceptionStr = string.Format("کاربر جاری دسترسی فیلتر این فرم را ندارد. دسترسی مورد نیاز، سیستم = {0}, فرم = {1}", rInfo.SysId, rInfo.FormId);
                                    return new PaginatedStringArrayData { TotalDataSize = -1 };
                                }
                            }else if (!UserReport_SEC_GetRight(
                                dataRetrievalParams.WorkspaceId,
                                dataRetrievalParams.ReportId,
                                this.GetSpecialAccessRightPosition(conn, rInfo.Id, userId, AccessRightPos.Filter),
                                userId))
                            {
                                exceptionStr = "کاربر جاری دسترسی فیلتر این گزارش سفارشی را ندارد. دسترسی مورد نیاز، گزارش سفارشی = " + rInfo.Name;
                                return null;
                            }
                        }

                        #endregion

                        // Parameter metadata is positional: entry i describes
                        // dataRetrievalParams.ParamValues[i].
                        URReportParam[] paramsInfo = GetReportParams(conn, dataRetrievalParams.WorkspaceId,
                            dataRetrievalParams.ReportId, dataRetrievalParams.FpId,
                            userId, new Dictionary<string, string>(), out exceptionStr);
                        if (paramsInfo == null) return null;

                        // Stat controls are loaded before the main query so a failure here stops
                        // the report before any procedure runs.
                        URColumnStatControl[] columnStatControls = GetReportColumnStatControls(conn, dataRetrievalParams.ReportId, true, out exceptionStr);
                        if (columnStatControls == null) return null;

                        // A copy, so that filling in defaults and normalising values does not
                        // change the caller's array.
                        List<string> paramValues = new List<string>(dataRetrievalParams.ParamValues);
                        // Values are matched to parameters only by position, so the counts must be
                        // equal.
                        if (paramsInfo.Length != paramValues.Count)
                        {
                            exceptionStr = string.Format("GetReportData(reportId = {0}) :   paramsInfo.Length ({1}) != paramValues.Count ({2})", dataRetrievalParams.ReportId, paramsInfo.Length, paramValues.Count);
                            return null;
                        }

                        string paramStr = "";
                        // Builds the literal list for the EXEC call. For example, float "1,200.5"
                        // and varchar "abc" become "'1200.5', " followed by the quoted result of
                        // toTadbir("abc"). The normalised values stay in paramValues for
                        // validators, action queries and stat controls.
                        for (int i = 0; i < paramsInfo.Length; i++)
                        {
                            // A null value falls back to the parameter's CurrentValue; if that is
                            // also null, Trim throws and the outer catch reports it.
                            if (paramValues[i] == null)
                                paramValues[i] = paramsInfo[i].CurrentValue;
                            paramValues[i] = paramValues[i].Trim();
                            // Float values lose their comma separators so the procedure receives a
                            // plain number string.
                            if (paramsInfo[i].SysDataType == "float")
                                paramValues[i] = paramValues[i].Replace(",", "");

                            // Varchar values pass through the codepage service's toTadbir before
                            // quoting; other types are only trimmed.
                            if (paramsInfo[i].SysDataType == "varchar")
                                paramValues[i] = _codepageService.toTadbir(paramValues[i]);

                            paramStr += SqlLiteral(paramValues[i]);
                            if (i != paramsInfo.Length - 1)
                            {
                                paramStr += ", ";
                            }
                        }

                        // Validators see the normalised values. A null result means the check
                        // itself failed; a non-empty array holds messages for the user.
                        string[] validationResult = ExaminParamValidators(conn, dataRetrievalParams.ReportId, ParamValidatorCallPoint.OnReportVeiw, paramValues.ToArray(), out exceptionStr);
                        if (validationResult == null) return null;
                        if (validationResult.Length > 0)
                        {
                            validationErrors = validationResult.ToArray();
                            return null;
                        }

                        // On the first run, actions marked BeforeReportQuery and
                        // BeforeOnReportView both execute; on later runs (paging, sorting), only
                        // BeforeOnReportView actions execute.
                        URActionQuery[] dataActionQueries = dataRetrievalParams.FirstRun
                            ? GetReportActionQueries(conn, dataRetrievalParams.ReportId).Where(actionQuery => actionQuery.RunPoint == URRunPoint.BeforeReportQuery || actionQuery.RunPoint == URRunPoint.BeforeOnReportView).ToArray()
                            : GetReportActionQueries(conn, dataRetrievalParams.ReportId).Where(actionQuery => actionQuery.RunPoint == URRunPoint.BeforeOnReportView).ToArray();

                        foreach (var dataActionQuery in dataActionQueries)
                        {
                            string execParamStr = "";
                            // Each action parameter starts from its search-type default or
                            // constant. When its source is Param, the report parameter at
                            // SourceIndex replaces it.
                            for (int i = 0; i < dataActionQuery.ActionQueryParams.Length; i++)
                            {
                                URActionQueryParam actionQueryParam = dataActionQuery.ActionQueryParams[i];
                                string pValue = GetSearchTypeDefaultValue(dbConn, actionQueryParam.SearchType, actionQueryParam.ConstValue, dataRetrievalParams.WorkspaceId, dataRetrievalParams.FpId, userId);
                                if (actionQueryParam.ValueSource == URValueSourceType.Param)
                                {
                                    pValue = paramValues[actionQueryParam.SourceIndex];
                                }
                                execParamStr += SqlLiteral(pValue);
                                if (i != dataActionQuery.ActionQueryParams.Length - 1)
                                {
                                    execParamStr += ", ";
                                }
                            }
                            // The procedure name is wrapped in brackets under the dbo schema; the
                            // arguments are the comma-joined literals.
                            sql = "EXEC [dbo].[" + dataActionQuery.ProcName + "] " + execParamStr;

                            log.AppendLine("preRunActionQuery: " + sql);
                            using (SqlCommand cmd = new SqlCommand(sql, conn))
                            {
                                // Actions run one after another, in the order returned, on the
                                // same connection and before the main report query, so their
                                // effects are visible to it.
                                cmd.ExecuteNonQuery();
                            }

                            
                        }

                        int currentPageIndex = 0;

                        log.AppendLine("main query: " + sql);
                        // WITH RECOMPILE makes SQL Server build a fresh plan for this execution
                        // instead of reusing a cached one.
                        sql = "EXEC [dbo].[" + rInfo.ProcName + "] " + paramStr + " WITH RECOMPILE";
                        using (SqlDataAdapter dataAdapter = new SqlDataAdapter(sql, conn))
                        {
                            using (DataTable dataTbl = new DataTable())
                            {
                                // Fill loads the entire result set; filtering, sorting and paging
                                // below all work on this in-memory copy.
                                dataAdapter.Fill(dataTbl);

                                #region columnInfo metaColumnInfo

                                // Column metadata has one extra leading entry: entry 0 matches the
                                // row-index position, and entry j+1 describes table column j (see
                                // ci below).
                                TadbirColumnMetaInfo[] columnMeta = GetReportColumns(conn, dataRetrievalParams.ReportId, out exceptionStr);
                                if (columnMeta == null)
                                {
                                    exceptionStr = "columnMeta == null";
                                    return null;
                                }

                                #endregion

                                #region compute data

                                // Client filter expressions are turned into a DataView RowFilter
                                // string; an empty string means no filter.
                                string fltrStr = _ProcessFilterExpressions(dataRetrievalParams.FilterExpressions);
                                string srtStr = "";

                                // Each sort entry has the form "Column$Direction". Entries that do
                                // not split into exactly two parts are ignored.
                                foreach (string sort in dataRetrievalParams.SortExpressions)
                                {
                                    // For example, "Amount$desc" gives ["Amount", "desc"], which
                                    // becomes "[Amount] desc" in the sort string.
                                    string[] sortItems = sort.Split('$', StringSplitOptions.RemoveEmptyEntries);
                                    if (sortItems.Length == 2)
                                    {
                                        string sortColumn = _codepageService.toTadbir(sortItems[0]);
                                        string sortDirection = sortItems[1].Trim();
                                        // The column must exist in the result, and must not
                                        // contain commas or brackets, because the name is wrapped
                                        // in brackets and joined with commas in the Sort string.
                                        if (!dataTbl.Columns.Contains(sortColumn) || sortColumn.IndexOfAny(new[] { ',', '[', ']' }) != -1)
                                            continue;
                                        // Only ASC or DESC (any case) is accepted; any other
                                        // direction drops the entry.
                                        if (!string.Equals(sortDirection, "ASC", StringComparison.OrdinalIgnoreCase) &&
                                            !string.Equals(sortDirection, "DESC", StringComparison.OrdinalIgnoreCase))
                                            continue;
                                        if (srtStr != "") srtStr += ", ";
                                        srtStr += "[" + sortColumn + "] " + sortDirection;
                                    }
                                }


                                // With no filter and no sort, the original table is used as is and
                                // no copy is made.
                                DataTable filterSortTbl = dataTbl;
                                DataView dataView = dataTbl.DefaultView;
                                if (fltrStr != "" || srtStr != "")
                                {
                                    if (fltrStr != "")
                                    {
                                        log.AppendLine("filter expression: " + fltrStr);
                                        dataView.RowFilter = fltrStr;
                                    }
                                    if (srtStr != "")
                                    {
                                        log.AppendLine("sort expression: " + srtStr);
                                        dataView.Sort = srtStr;
                                    }

                                    // ToTable materialises the view, so row indexes, Select and
                                    // Compute below all see the filtered rows in sorted order.
                                    filterSortTbl = dataView.ToTable();
                                }

                                // PageSize -1 asks for every row. The page size becomes the
                                // unfiltered row count, which is never smaller than the filtered
                                // count, so one page holds all rows. The statistics sections below
                                // are skipped in this mode.
                                bool calcCount = (dataRetrievalParams.PageSize == -1);
                                if (calcCount) dataRetrievalParams.PageSize = dataTbl.Rows.Count;

                                // When a record is to be located, StartIndex moves to the start of
                                // the page that holds the first matching row. Example: PageSize 20
                                // and a match at row 47 give StartIndex (47 / 20) * 20 = 40.
                                if (dataRetrievalParams.LocateRecordColumnIndex != -1)
                                {
                                    // LocateRecordColumnIndex indexes columnMeta directly, without
                                    // the ci offset used for table columns.
                                    string columnName = _codepageService.toTadbir(columnMeta[dataRetrievalParams.LocateRecordColumnIndex].Name);
                                    // The column name is escaped for DataTable expression syntax,
                                    // and the value is converted with toTadbir and quoted.
                                    DataRow[] rows = filterSortTbl.Select(ExpressionColumnName(columnName) + " = " + SqlLiteral(_codepageService.toTadbir(dataRetrievalParams.LocateRecordValue)));
                                    if (rows.Length > 0)
                                    {
                                        int locRowIndex = filterSortTbl.Rows.IndexOf(rows[0]);
                                        if (locRowIndex != -1)
                                            dataRetrievalParams.StartIndex = (locRowIndex / dataRetrievalParams.PageSize) * dataRetrievalParams.PageSize;
                                    }
                                }

                                // The end of the page is clamped to the row count. Example:
                                // StartIndex 40, PageSize 20 and 53 rows give maxRow 53.
                                int maxRow = dataRetrievalParams.StartIndex + dataRetrievalParams.PageSize;
                                if (maxRow > filterSortTbl.Rows.Count) maxRow = filterSortTbl.Rows.Count;

                                // With PageSize 0 the start index itself is reported as the page
                                // index; otherwise integer division gives it, e.g. 40 / 20 = 2.
                                currentPageIndex = (dataRetrievalParams.PageSize == 0 ? dataRetrievalParams.StartIndex : dataRetrievalParams.StartIndex / dataRetrievalParams.PageSize);


                                // When the report's first column is a row index, each row starts
                                // with its 1-based position in the filtered, sorted table;
                                // otherwise it starts with an empty string. In both cases every
                                // result row has one more element than the table has columns.
                                bool hasRowIndexColumn = (rInfo.FirstColStatus == (int)URFirstColStatus.RowIndex);
                                // Offset that maps table column j to columnMeta[j + 1] and
                                // columnStats[j + 1], skipping the leading row-index slot.
                                int ci = 1;
                                List<string[]> resultList = new List<string[]>();

                                for (int i = dataRetrievalParams.StartIndex; i < maxRow; i++)
                                {
                                    DataRow row = filterSortTbl.Rows[i];
                                    List<string> tmpList = new List<string>();
                                    tmpList.Add(hasRowIndexColumn ? (i + 1).ToString() : "");
                                    for (int j = 0; j < row.ItemArray.Length; j++)
                                    {
                                        TadbirColumnMetaInfo colMeta = columnMeta[j + ci];
                                        object o = row.ItemArray[j];
                                        // DBNull converts to an empty string, so null cells skip
                                        // all formatting below.
                                        string value = o == null ? "" : o.ToString();

                                        if (!string.IsNullOrEmpty(value))
                                        {
                                            // Formatting follows the metadata's SQL type, compared
                                            // in lower case; other types keep their ToString text.
                                            switch (colMeta.SqlDataType.ToLower())
                                            {
                                                case "varchar":
                                                    // Text cells are converted back with fromTadbir, the
                                                    // counterpart of the toTadbir call used on input.
                                                    value = _codepageService.fromTadbir(value);
                                                    break;
                                                case "datetime":                                                    
                                                    {
                                                        DateTime d;
                                                        // Only values that really are DateTime are
                                                        // reformatted; any other value keeps its raw string.
                                                        if (o is DateTime)
                                                        {
                                                            d = (DateTime)o;

                                                            // Columns of type Time show only the time of day, as
                                                            // 24-hour HH:mm:ss.
                                                            if (colMeta.TadbirDataType == DbFarType.Time)
                                                            {
                                                                value = d.ToString("HH:mm:ss");
                                                            }
                                                            else
                                                            {                                                                
                                                                // Dates before 1901-01-01 or after 2500-01-01 are
                                                                // shown as empty.
                                                                if (d.CompareTo(new DateTime(1901, 1, 1)) < 0 || d.CompareTo(new DateTime(2500, 1, 1)) > 0)
                                                                {
                                                                    value = "";
                                                                }
                                                                else
                                                                {
                                                                    // Other dates are shown in the Persian calendar as
                                                                    // zero-padded year/month/day; for example, year
                                                                    // 1402, month 7, day 5 becomes "1402/07/05".
                                                                    var pCalendar = new PersianCalendar();
                                                                    int year = pCalendar.GetYear(d);
                                                                    int month = pCalendar.GetMonth(d);
                                                                    int day = pCalendar.GetDayOfMonth(d);
                                                                    value = string.Format("{0:D4}/{1:D2}/{2:D2}", year, month, day);
                                                                }
                                                            }
                                                        }                                                        
                                                    }
                                                    break;
                                                case "float":
                                                    {
                                                        // Thousand-delimiter columns use the "n" format with
                                                        // DecimalCount digits; with DecimalCount 2 and a
                                                        // comma-grouping culture, 1234.5 becomes "1,234.50".
                                                        if ((QColumnDataType)colMeta.Format == QColumnDataType.ThousandDelimiter)
                                                        {
                                                            string formatStr = "{0:n" + colMeta.DecimalCount + "}";
                                                            value = String.Format(formatStr, o);
                                                        }
                                                    }
                                                    break;
                                            }
                                        }
                                        
                                        tmpList.Add(value);
                                    }
                                    resultList.Add(tmpList.ToArray());
                                }

                                #endregion

                                // Statistics are gathered over the whole filtered table, not just
                                // the current page.
                                List<DefaultColumnStats> columnStats = new List<DefaultColumnStats>();

                                #region Calculat Total Columns

                                // Skipped in all-rows mode, which leaves columnStats and the
                                // stat-control values empty.
                                if (!calcCount)
                                {
                                    // The placeholder at index 0 keeps columnStats aligned with
                                    // columnMeta, so both are indexed with column + ci.
                                    columnStats.Add(new DefaultColumnStats());                                    
                                    for (int i = 0; i < filterSortTbl.Columns.Count; i++)
                                    {
                                        // Column metadata must have an entry for every result
                                        // column after the offset; a short list is reported as a
                                        // report definition error.
                                        if(columnMeta.Length <= (i + ci))
                                        {
                                            exceptionStr = "ثبت فیلدهای گزارش اشتباه است.";
                                            return null;
                                        }
                                        TadbirColumnMetaInfo colMeta = columnMeta[i + ci];
                                        try
                                        {
                                            // SUM, MIN and MAX are computed only for float, int
                                            // and smallint columns, and the type names must match
                                            // exactly in lower case. An empty table or an all-null
                                            // column gives DBNull, whose empty string maps to a
                                            // null statistic below.
                                            var sum = (colMeta.SqlDataType == "float" || colMeta.SqlDataType == "int" || colMeta.SqlDataType == "smallint" ? filterSortTbl.Compute("SUM([" + filterSortTbl.Columns[i].ColumnName + "])", string.Empty) : null);
                                            var min = (colMeta.SqlDataType == "float" || colMeta.SqlDataType == "int" || colMeta.SqlDataType == "smallint" ? filterSortTbl.Compute("MIN([" + filterSortTbl.Columns[i].ColumnName + "])", string.Empty) : null);
                                            var max = (colMeta.SqlDataType == "float" || colMeta.SqlDataType == "int" || colMeta.SqlDataType == "smallint" ? filterSortTbl.Compute("MAX([" + filterSortTbl.Columns[i].ColumnName + "])", string.Empty) : null);

                                            // Values are turned into doubles by parsing their
                                            // string form under the current culture.
                                            columnStats.Add(new DefaultColumnStats
                                            {
                                                Sum = (sum != null ? (sum.ToString() != "" ? (double?)double.Parse(sum.ToString()) : null) : null),
                                                Min = (min != null ? (min.ToString() != "" ? (double?)double.Parse(min.ToString()) : null) : null),
                                                Max = (max != null ? (max.ToString() != "" ? (double?)double.Parse(max.ToString()) : null) : null)
                                            });
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any failure in Compute or parsing stops the report
                                            // with a message naming the column and the exception
                                            // text.
                                            exceptionStr = "خطا در محاسبه اطلاعات آماری ستون " + colMeta.Name + " - ثبت فیلدها اشتباه است. " + ex.ToString();
                                            return null;
                                        }
                                    }
                                }

                                #endregion

                                // One entry per stat control, in array order, so a later control
                                // can read an earlier control's value by position.
                                List<string> columnStatsVal = new List<string>();

                                if (!calcCount)
                                {
                                    #region Calculate Column stat Controls

                                    // Controls run in order; an OtherStatControl reference can
                                    // only read a value already added, so the referenced control
                                    // must come earlier in the array.
                                    foreach (URColumnStatControl columnStatControl in columnStatControls)
                                    {
                                        switch (columnStatControl.AggFunc)
                                        {
                                            case "COUNT":
                                                {
                                                    // COUNT is the number of filtered rows, not the page
                                                    // size.
                                                    columnStatsVal.Add(String.Format("{0:0}", filterSortTbl.Rows.Count));
                                                }
                                                break;

                                            case "SUM":
                                                {
                                                    TadbirColumnMetaInfo colMeta = columnMeta[columnStatControl.ColIndex + ci];
                                                    string formatStr = "{0:n" + colMeta.DecimalCount + "}";
                                                    // ColIndex is a table column index; adding ci picks
                                                    // the matching metadata and statistics. A null sum
                                                    // formats as an empty string.
                                                    columnStatsVal.Add(String.Format(formatStr, columnStats[columnStatControl.ColIndex + ci].Sum));
                                                }
                                                break;

                                            case "MIN":
                                                {
                                                    TadbirColumnMetaInfo colMeta = columnMeta[columnStatControl.ColIndex + ci];
                                                    string formatStr = "{0:n" + colMeta.DecimalCount + "}";
                                                    columnStatsVal.Add(String.Format(formatStr, columnStats[columnStatControl.ColIndex + ci].Min));
                                                }
                                                break;

                                            case "MAX":
                                                {
                                                    TadbirColumnMetaInfo colMeta = columnMeta[columnStatControl.ColIndex + ci];
                                                    string formatStr = "{0:n" + colMeta.DecimalCount + "}";
                                                    columnStatsVal.Add(String.Format(formatStr, columnStats[columnStatControl.ColIndex + ci].Max));
                                                }
                                                break;

                                            case "AVG":
                                                {
                                                    // AVG divides the filtered-column sum by the
                                                    // filtered row count; e.g. a sum of 300 over 4 rows
                                                    // with DecimalCount 1 gives "75.0". An empty table
                                                    // or a null sum gives "".
                                                    if (filterSortTbl.Rows.Count == 0 || columnStats[columnStatControl.ColIndex + ci].Sum == null)
                                                    {
                                                        columnStatsVal.Add("");
                                                    }
                                                    else
                                                    {
                                                        TadbirColumnMetaInfo colMeta = columnMeta[columnStatControl.ColIndex + ci];
                                                        string formatStr = "{0:n" + colMeta.DecimalCount + "}";
                                                        columnStatsVal.Add(String.Format(formatStr, (columnStats[columnStatControl.ColIndex + ci].Sum / filterSortTbl.Rows.Count)));
                                                    }
                                                }
                                                break;

                                            default:
                                                {
                                                    // Any other aggregate name calls the scalar SQL
                                                    // function dbo.FuncName with one literal argument
                                                    // for each control parameter, in order.
                                                    string function = "SELECT dbo." + columnStatControl.FuncName + "(";

                                                    foreach (URColumnStatControlParam param in columnStatControl.Parameters)
                                                    {
                                                        switch (param.ValueSource)
                                                        {
                                                            case URValueSourceType.Const:
                                                                function += (SqlLiteral(param.ConstValue) + ", ");
                                                                break;

                                                            case URValueSourceType.Param:
                                                                // Param arguments use the normalised report values
                                                                // from paramValues, not the raw request values.
                                                                function += (SqlLiteral(paramValues[param.SourceIndex]) + ", ");
                                                                break;

                                                            case URValueSourceType.OtherStatControl:
                                                                {
                                                                    // For this source, SourceIndex holds the referenced
                                                                    // control's Id, not a position, so the control is
                                                                    // looked up by Id.
                                                                    int refCtlId = param.SourceIndex;
                                                                    int otherCtlIdx = -1;
                                                                    for (int j = 0; j < columnStatControls.Length; j++)
                                                                    {
                                                                        if (columnStatControls[j].Id == refCtlId)
                                                                        {
                                                                            otherCtlIdx = j;
                                                                            break;
                                                                        }
                                                                    }
                                                                    // A reference to an unknown control Id stops the
                                                                    // report, with an error naming the current control.
                                                                    if (otherCtlIdx == -1)
                                                                    {
                                                                        exceptionStr =
                                                                            columnStatControl.Name + " otherCtlIdx = -1 ";
                                                                        return null;
                                                                    }

                                                                    // The referenced value is the formatted display
                                                                    // string, so it is reversed here: commas are removed
                                                                    // for floats, and a Persian date such as
                                                                    // "1402/07/05" is turned back into a Gregorian
                                                                    // yyyy-MM-dd string.
                                                                    string refValue = columnStatsVal[otherCtlIdx];
                                                                    switch (param.SysDataType)
                                                                    {
                                                                        case "float":
                                                                            refValue = refValue.Replace(",", "");
                                                                            break;

                                                                        case "datetime":
                                                                            {
                                                                                //parse persian date
                                                                                string[] parts = refValue.Split('/', StringSplitOptions.RemoveEmptyEntries);
                                                                                // Anything other than three slash-separated parts
                                                                                // becomes an empty argument; non-numeric parts make
                                                                                // int.Parse throw, which the outer catch reports.
                                                                                if (parts.Length != 3)
                                                                                {
                                                                                    refValue = "";
                                                                                }
                                                                                else
                                                                                {
                                                                                    PersianCalendar pers = new PersianCalendar();
                                                                                    DateTime miladi = pers.ToDateTime(
                                                                                        int.Parse(parts[0]),
                                                                                        int.Parse(parts[1]),
                                                                                        int.Parse(parts[2]),
                                                                                        0, 0, 0, 0);
                                                                                    refValue = miladi.ToString("yyyy-MM-dd");
                                                                                }
                                                                            }
                                                                            break;
                                                                    }
                                                                    function += (SqlLiteral(refValue) + ", ");
                                                                }
                                                                break;
                                                        }
                                                    }

                                                    // Removes the trailing ", " left after the last
                                                    // argument; with no parameters nothing is removed,
                                                    // and the call becomes "SELECT dbo.Name()".
                                                    if (function.IndexOf(", ") != -1)
                                                        function = function.Substring(0, function.Length - 2);
                                                    function += ")";

                                                    log.AppendLine("column stat: " + function);
                                                    // Dapper's QueryFirstOrDefault returns the first
                                                    // column of the first row as a string, or null when
                                                    // there are no rows.
                                                    string result = dbConn.QueryFirstOrDefault<string>(function);
                                                    string calcValue = result;

                                                    DateTime tmp;
                                                    // A null result becomes empty. A result that is not
                                                    // a number but parses as a date is reformatted: a
                                                    // ColumnFormat of 129 gives a Persian
                                                    // year/month/day, anything else gives HH:mm:ss.
                                                    if (result == null)
                                                    {
                                                        calcValue = "";
                                                    }
                                                    else if (!double.TryParse(result, out _) && DateTime.TryParse(result, out tmp))
                                                    {
                                                        if (columnStatControl.ColumnFormat == 129)
                                                        {
                                                            var pCalendar = new PersianCalendar();
                                                            int year = pCalendar.GetYear(tmp);
                                                            int month = pCalendar.GetMonth(tmp);
                                                            int day = pCalendar.GetDayOfMonth(tmp);
                                                            calcValue = string.Format("{0:D4}/{1:D2}/{2:D2}", year, month, day);
                                                        }
                                                        else
                                                        {
                                                            calcValue = tmp.ToString("HH:mm:ss");
                                                        }
                                                    }

                                                    bool thousandFormatted = false;
                                                    // Thousand-delimiter controls format with Decimal1
                                                    // digits; a value that does not parse as a double
                                                    // stops the report with a message naming the
                                                    // control.
                                                    if (columnStatControl.ColumnFormat == (int)QColumnDataType.ThousandDelimiter)
                                                    {
                                                        if (calcValue != "")
                                                        {
                                                            try
                                                            {
                                                                String formatStr = "{0:n" + columnStatControl.Decimal1 + "}";
                                                                calcValue = String.Format(formatStr, double.Parse(calcValue));
                                                                thousandFormatted = true;
                                                            }
                                                            catch
                                                            {
                                                                exceptionStr = "نوع خروجی کنترل نمایش اطلاعات آماری " + columnStatControl.Name + " با جداکننده سه رقمی سازگار نیست.";
                                                                return null;
                                                            }
                                                        }
                                                    }
                                                    int intval;
                                                    // Results that were not thousand-formatted and do
                                                    // not parse as Int32 are passed through fromTadbir
                                                    // before they are stored.
                                                    if (!thousandFormatted && !Int32.TryParse(calcValue, out intval))
                                                    {
                                                        calcValue = _codepageService.fromTadbir(calcValue);
                                                    }
                                                    columnStatsVal.Add(calcValue);
                                                }
                                                break;
                                        }
                                    }

                                    #endregion
                                }

                                // TotalDataSize is the filtered row count, so the caller can work
                                // out the page count from it and the page size.
                                return new PaginatedStringArrayData()
                                {
                                    TotalDataSize = filterSortTbl.Rows.Count,
                                    CurrentPageIndex = currentPageIndex,
                                    Data = resultList.ToArray(),
                                    ColumnStats = columnStats.ToArray(),
                                    ReportColumnStatsValues = columnStatsVal.ToArray()
                                };
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error text combines the last SQL built, the log and the full
                        // exception.
                        exceptionStr = "sql = " + sql + " " + System.Environment.NewLine + " details = " + log.ToString() + " " + System.Environment.NewLine + " exception = " + ex.ToString();                        
                        
                        // When the text contains "Timeout expired", it is replaced by a
                        // user-facing message that advises narrowing the report inputs, such as
                        // date ranges.
                        if (exceptionStr.IndexOf("Timeout expired") != -1)
                        {
                            exceptionStr = "خطای تایم\u200Cاوت روی داد. این خطا معمولا به دلیل حجم بالای اطلاعات روی می\u200Cدهد که می\u200Cتوانید با تغییر ورودیهای گزارش (مثلا محدود کردن بازه\u200Cهای زمانی) آن را حل کنید.";
                        }
                        return null;
                    }
                }
            }

            // Reached only when no workspace was found; GetWorkspaceInfo's own message is appended
            // after the workspace id.
            exceptionStr = string.Format("GetReportData: ws == null : workspaceId : {0} {1}", dataRetrievalParams.WorkspaceId, exceptionStr);
            return null;
        }

        /// <summary>
        /// Returns every match for the search term as a single page: CurrentPageIndex is always 0
        /// and TotalDataSize is the number of rows returned. Nothing is paged or filtered after the
        /// lookup.
        /// </summary>
        public PaginatedStringArrayData GetSearchTypeData(SearchTypeDataRetrievalParams dataRetrievalParams, out string exceptionStr)
        {
            var ws = GetWorkspaceInfo(dataRetrievalParams.WorkspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection conn = GetConnection(ws, false))
                {
                    try
                    {
                        conn.Open();

                        string[][] displayAndIdValues = GetSearchTypeDataForTerm(
                            conn, dataRetrievalParams.SearchTypeId,
                            dataRetrievalParams.SearchTerm, dataRetrievalParams.FpId,
                            dataRetrievalParams.DisplayFieldTitle, dataRetrievalParams.IdFieldTitle);

                        return new PaginatedStringArrayData()
                        {
                            TotalDataSize = displayAndIdValues.Length,
                            CurrentPageIndex = 0,
                            Data = displayAndIdValues
                        };
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including opening the connection, is returned as exception
                        // text with a null result.
                        exceptionStr = ex.ToString();
                        return null;
                    }
                }
            }

            exceptionStr = "GetSearchTypeData: ws == null " + exceptionStr;
            return null;
        }

        /// <summary>
        /// Resolves the workspace, opens its connection and delegates to the overload that takes an
        /// open connection. The insert flag and the parameter dictionary are passed through
        /// unchanged.
        /// </summary>
        public string[] InsertOrModifyEditorRecord(int workspaceId, int editorId, bool insert, Dictionary<string, string> dicParamValues, out string exceptionStr)
        {
            var ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection conn = GetConnection(ws, false))
                {
                    try
                    {
                        conn.Open();

                        return InsertOrModifyEditorRecord(conn, editorId, insert, dicParamValues, out exceptionStr);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions become their full text in exceptionStr with a null result;
                        // errors reported by the inner overload pass through its own exceptionStr.
                        exceptionStr = ex.ToString();
                        return null;
                    }
                }
            }

            // Reached only when no workspace was found; GetWorkspaceInfo's message follows the
            // prefix.
            exceptionStr = "InsertEditorRecord: ws == null " + exceptionStr;
            return null;
        }

        /// <summary>
        /// Wraps a value in single quotes and doubles any embedded quote; null becomes ''. For
        /// example, O'Neil becomes 'O''Neil'. It quotes EXEC arguments, function arguments and the
        /// DataTable Select value.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Brackets a column name for DataTable expressions. Backslashes and closing brackets are
        /// escaped with a backslash, so a]b becomes [a\]b]; null becomes [].
        /// </summary>
        private static string ExpressionColumnName(string name)
        {
            return "[" + (name ?? "").Replace("\\", "\\\\").Replace("]", "\\]") + "]";
        }
    }
}
