/*
 * Runs report command and parameter validators, builds quick-print requests, and reads and edits
 * the binary appendices attached to an entity, all against a workspace's SQL Server database. Most
 * public methods follow one pattern: resolve the workspace with GetWorkspaceInfo, open a
 * connection from GetConnection, and hand that open connection to a same-named or
 * underscore-prefixed overload that does the work. Any exception becomes exceptionStr, with a null
 * or false result. In both the command path and the parameter path, validators are stored rows
 * naming scalar functions. Their arguments are assembled into a SELECT dbo.Func(...) text, and a
 * non-empty result is a message for the user. Text passes through _codepageService (toTadbir into
 * the database, fromTadbir out of it), and dates shown to users are rendered with PersianCalendar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoTo;
using BaseServices.Enums;
using BaseServices.Repository.Contract;
using TadbirColumnMetaInfo = MinoTo.LanlafenColumnMetaInfo;
using ActionQueryRunPoint = MinoTo.URRunPoint;
using TadbirOption = BaseServices.Enums.LanlafenOption;
using System.Data.SqlClient;
using System.Data;
using Dapper;
using Microsoft.Extensions.Configuration;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;
using System.Drawing.Imaging;
using System.Globalization;
using Microsoft.AspNetCore.Authorization;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// Runs the stored procedure behind a report command after checking access and running the
        /// command's validators. The return value has three outcomes. Null means failure, with
        /// exceptionStr set and permissionError true only when the access check failed. A non-empty
        /// array holds validation messages, and in that case the procedure is not run. An empty
        /// array means the procedure executed.
        /// </summary>
        private string[] ExecuteActionQueryCommand(int workspaceId, SqlConnection openedConnection, int reportId, int commandId, int userId, string[] cmdParamValues, string[] reportParamValues, string[] currentRowValues, out bool permissionError, out string exceptionStr)
        {
            // Out values are set first, so every early return leaves them defined.
            exceptionStr = "";
            permissionError = false;
            IDbConnection conn = openedConnection;
            // The command row is matched on both report id and command id, so a command id that
            // belongs to another report yields null here.
            var command = conn.QueryFirstOrDefault<URCommand>($"SELECT * FROM __URCommand__ WHERE ReportId = {reportId} AND Id = {commandId}");
            if (command == null)
            {
                exceptionStr = $"ExecuteActionQueryCommand : command == null";
                return null;
            }
            // The access check fills exceptionStr itself, so no message is written here.
            if (!VerifyCommandAccessRight(workspaceId, openedConnection, command, userId, out exceptionStr))
            {
                permissionError = true;
                return null;
            }
            // Only action queries registered for the AfterRetreive run point are accepted; a
            // command that points at one with another run point ends in the null branch below.
            var actionQuery = conn.QueryFirstOrDefault<URActionQuery>($"SELECT * FROM __URActionQuery__ WHERE ReportId = {reportId} AND Id = {command.ActionQueryId} AND RunPoint = {(int)ActionQueryRunPoint.AfterRetreive}");
            if (actionQuery == null)
            {
                exceptionStr = $"ExecuteActionQueryCommand : actionQuery == null";
                return null;
            }
            // The parameters keep the order the database returns them in, and the EXEC text below
            // pairs them by position with cmdParamValues.
            var actionQueryParams = new List<URActionQueryParam>(
                    conn.Query<URActionQueryParam>(
                    $"SELECT * FROM __URActionQueryParam__ WHERE " +
                    $"ActionQueryId = {command.ActionQueryId} AND ReportId = {reportId} AND RunPoint = {(int)ActionQueryRunPoint.AfterRetreive}"));
            if (cmdParamValues.Length != actionQueryParams.Count)
            {
                exceptionStr = $"ExecuteActionQueryCommand : cmdParamValues.Length ({cmdParamValues.Length}) != actionQueryParams.Count ({actionQueryParams.Count})";
            }
            // The EXEC loop below indexes this list by action query parameter position, so it
            // needs at least as many entries as there are action query parameters.
            var cmdParamValues1 = new List<string>();
            for (int i = 0; i < cmdParamValues.Length; i++)
            {
                cmdParamValues1.Add(cmdParamValues[i].ToString());
            }
            var messages = new List<string>();
            // Validators run in ExOrder, with Id breaking ties; each one is a scalar function
            // whose non-empty result is a message for the user.
            var validators = conn.Query<URCmdValidator>($"SELECT * FROM __URCmdValidator__ WHERE ReportId = {reportId} AND CommandId = {commandId} ORDER BY ExOrder, Id").ToArray();
            foreach (var vldr in validators)
            {
                var vldrParams = conn.Query<URCmdValidatorParam>($"SELECT * FROM __URCmdValidatorParam__ WHERE ReportId = {reportId} AND CommandId = {commandId} AND ValidatorId = {vldr.Id} ORDER BY Id").ToArray();
                // Arguments are appended as quoted literals. The loop writes every parameter
                // except the last with a trailing comma, and the block after it adds the last one
                // without a comma. Three parameters produce 'a', 'b', 'c', and no parameters
                // produce empty parentheses.
                string vldrQry = $"SELECT dbo.{vldr.FuncName}(";
                for (int i = 0; i < vldrParams.Length - 1; i++)
                {
                    // ConstValue is the default. Only grid-row and report-parameter sources
                    // replace it, reading currentRowValues or reportParamValues at SourceIndex, so
                    // an index beyond those arrays throws.
                    var value = vldrParams[i].ConstValue;
                    switch (vldrParams[i].ValueSource)
                    {
                        case URValueSourceType.CurrentGridRow:
                            value = currentRowValues[vldrParams[i].SourceIndex];
                            break;
                        case URValueSourceType.ReportParameter:
                            value = reportParamValues[vldrParams[i].SourceIndex];
                            break;
                    }
                    // FormatValueToSql shapes the value for the parameter's SysDataType before it
                    // is wrapped in quotes.
                    vldrQry += "'" + FormatValueToSql(value, vldrParams[i].SysDataType) + "', ";
                }
                if (vldrParams.Length > 0)
                {
                    // This is the same value selection as in the loop, applied to the final
                    // argument.
                    var i = vldrParams.Length - 1;
                    var value = vldrParams[i].ConstValue;
                    switch (vldrParams[i].ValueSource)
                    {
                        case URValueSourceType.CurrentGridRow:
                            value = currentRowValues[vldrParams[i].SourceIndex];
                            break;
                        case URValueSourceType.ReportParameter:
                            value = reportParamValues[vldrParams[i].SourceIndex];
                            break;
                    }
                    vldrQry += "'" + FormatValueToSql(value, vldrParams[i].SysDataType) + "'";
                }
                vldrQry += ")";
                // A null or empty result means the validator passed.
                var validationMessage = conn.QueryFirstOrDefault<string>(vldrQry);
                if (!string.IsNullOrEmpty(validationMessage))
                {
                    // The message is converted out of the database codepage before it is collected
                    // for the caller.
                    validationMessage = _codepageService.fromTadbir(validationMessage);
                    messages.Add(validationMessage);
                    // A validator flagged with VBreaker stops the remaining validators only when
                    // it has produced a message; a breaker that passes lets the loop continue.
                    if (vldr.VBreaker) break;
                }
            }
            // Any collected message blocks execution, and the caller receives every message
            // gathered up to this point.
            if (messages.Count > 0)
            {
                return messages.ToArray();
            }
            var cmdQry = "";
            // Builds the comma-separated argument list for EXEC. Each value is formatted by its
            // action query parameter's SysDataType and quoted, so two parameters give 'x', 'y'.
            for (int i = 0; i < actionQueryParams.Count; i++)
            {
                var actionParam = actionQueryParams[i];
                cmdQry +=
                    "'" +
                    FormatValueToSql(cmdParamValues1[i], actionQueryParams[i].SysDataType) +
                    "'";
                if (i != actionQueryParams.Count - 1)
                {
                    cmdQry += ", ";
                }
            }
            // The procedure is called in the dbo schema with positional arguments, so their order
            // must match the procedure's declared parameters.
            cmdQry = "EXEC [dbo].[" + actionQuery.ProcName + "] " + cmdQry;
            try
            {
                using (SqlCommand storedProcCmd = new SqlCommand(cmdQry, openedConnection))
                {
                    // After thirty seconds SqlCommand raises a timeout, which lands in the catch
                    // block.
                    storedProcCmd.CommandTimeout = 30;
                    storedProcCmd.ExecuteNonQuery();
                    // An empty array, not null, signals that the procedure ran.
                    return new string[0];
                }
            }
            catch (Exception e)
            {
                // The SQL text that failed is included with the exception, so the caller can see
                // exactly what was sent.
                exceptionStr = "sql: " + cmdQry + "  " + Environment.NewLine + "exception: " + e.ToString();
                return null;
            }
        }
        /// <summary>
        /// Opens a connection for the workspace and delegates to the overload that takes an open
        /// connection; on success it returns whatever the print service produced.
        /// </summary>
        public string QuickPrint(int workspaceId, int fpId, int userId, int reportId, string[] paramValues, string[] paramTexts, int[] columnWidths, string[] filterExpressions, string[] sortExpressions, out string exceptionStr)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return QuickPrint(cn, workspaceId, fpId, userId, reportId, paramValues, paramTexts, columnWidths, filterExpressions, sortExpressions, out exceptionStr);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                    }
                }
            }
            // Reached both when the workspace lookup returns null and when the inner call throws;
            // in the second case the caught exception text follows this prefix in the message.
            exceptionStr = $"QuickPrint: ws == null : workspaceId : {workspaceId} {exceptionStr}";
            return null;
        }
        /// <summary>
        /// Normalises the report's parameter values and display texts, decides which parameters are
        /// hidden, works out widths, and passes everything to _printService.QuickPrint. Returns
        /// null with exceptionStr set when report info, parameters or columns cannot be read, when
        /// the value or text counts differ from the parameter count, or when anything throws.
        /// </summary>
        public string QuickPrint(SqlConnection openConnection, int workspaceId, int fpId, int userId, int reportId, string[] paramValues1, string[] paramTexts1, int[] columnWidths1, string[] filterExpressions, string[] sortExpressions, out string exceptionStr)
        {
            exceptionStr = "";
            IDbConnection conn = openConnection;
            // GetReportInfo and GetReportParams fill exceptionStr on failure, so the early returns
            // pass their message through unchanged.
            URReport tadbirReport = GetReportInfo(openConnection, reportId, out exceptionStr);
            if (tadbirReport == null)
            {
                return null;
            }
            // The report's parameter definitions; paramValues1 and paramTexts1 are matched to them
            // by position.
            URReportParam[] tadbirReportParams = GetReportParams(openConnection, workspaceId, reportId, fpId, userId, new Dictionary<string, string>(), out exceptionStr);
            if (tadbirReportParams == null)
            {
                return null;
            }
            try
            {
                // Working copies, so the conversions below leave the caller's arrays untouched.
                var paramValues = new List<string>(paramValues1);

                if (tadbirReportParams.Length != paramValues.Count) // The other checks are also done within the Print component
                {
                    exceptionStr =
                        $"QuickPrint(reportId = {reportId}) :   paramsInfo.Length ({tadbirReportParams.Length}) != paramValues.Count ({paramValues.Count})";
                    return null;
                }

                for (int i = 0; i < tadbirReportParams.Length; i++) // The other checks are also done within the Print component
                {
                    // A null entry falls back to the parameter's CurrentValue.
                    if (paramValues[i] == null)
                    {
                        paramValues[i] = tadbirReportParams[i].CurrentValue;
                    }
                    if (tadbirReportParams[i].SysDataType == "float")
                    {
                        // Commas are stripped from float values, so 1,250.5 becomes 1250.5.
                        paramValues[i] = paramValues[i].Replace(",", "");
                    }
                    else
                    if (tadbirReportParams[i].SysDataType == "varchar")
                    {
                        paramValues[i] = _codepageService.toTadbir(paramValues[i]);
                    }
                    else
                    if (tadbirReportParams[i].SysDataType == "datetime")
                    {
                        // Expects three dash-separated numbers, which are zero-padded to four, two
                        // and two digits and joined with slashes; parts 5, 3 and 9 become
                        // 0005/03/09. Any other part count is replaced by the current date in
                        // yyyy-MM-dd form. A non-numeric part makes int.Parse throw, which ends in
                        // the catch block.
                        var date = paramValues[i];
                        var arr = date.Split('-', StringSplitOptions.RemoveEmptyEntries);
                        if (arr.Length == 3)
                        {
                            date = $"{int.Parse(arr[0]):D4}/{int.Parse(arr[1]):D2}/{int.Parse(arr[2]):D2}";
                        }
                        else
                        {
                            date = DateTime.Now.ToString("yyyy-MM-dd");
                        }
                        paramValues[i] = date;
                    }
                }
                // A parameter is hidden when it can be generalized and its value equals its
                // GenericValue; otherwise its own Hidden flag decides.
                bool[] isHidden = new bool[tadbirReportParams.Length];
                for (int i = 0; i < tadbirReportParams.Length; i++)
                {
                    URReportParam param = tadbirReportParams[i];
                    if (param.CanGeneralize && param.GenericValue == paramValues[i])
                    {
                        isHidden[i] = true;
                    }
                    else
                    {
                        isHidden[i] = param.Hidden;
                    }
                }

                // Checked after isHidden is built. The loop below indexes isHidden,
                // tadbirReportParams and paramValues with the texts' positions, which is valid
                // only when all the counts agree.
                if (paramTexts1.Length != paramValues.Count) // The other checks are also done within the Print component
                {
                    exceptionStr =
                        $"QuickPrint(reportId = {reportId}) :   paramTexts1.Count ({paramTexts1.Length}) != paramValues.Count ({paramValues.Count})";
                    return null;
                }
                var paramTexts = new List<string>(paramTexts1);
                for (int i = 0; i < paramTexts.Count; i++)
                {
                    // Hidden parameters keep the text they arrived with and get no label.
                    if (!isHidden[i])
                    {
                        // For search types outside this list, the display text is looked up from
                        // the value with LookupTextInSearchType, ignoring the caller's text. For
                        // listed types, the caller's text is adjusted by data type below.
                        if (!new int[]
                        {
                            0, 1, 12, 13, 14, 17, 18, 19, 20, 21, 22 //NonSearchable, Text, Date, TimeInterval, TimeInterval13, CmbBox, DualCmbBox, DualCmbBoxInverse, TriCmbBox, LookupObjectItem, LookupObjectItemTri
                        }.Contains((int)tadbirReportParams[i].SearchType))
                        {
                            paramTexts[i] = LookupTextInSearchType(openConnection, (int)tadbirReportParams[i].SearchType, paramValues[i], fpId);
                        }
                        else if (tadbirReportParams[i].SysDataType == "float")
                        {
                            paramTexts[i] = paramTexts[i].ToString().Replace(",", "");
                        }
                        else
                        if (tadbirReportParams[i].SysDataType == "varchar")
                        {
                            paramTexts[i] = _codepageService.toTadbir(paramTexts[i].ToString());
                        }
                        else if (tadbirReportParams[i].SysDataType == "datetime")
                        {
                            // The date text is rebuilt from the value, not from the incoming text.
                            // A value that DateTime.TryParse accepts is converted to Persian
                            // calendar year/month/day, with digits passed through numsToTadbir; a
                            // value it rejects is shown as is.
                            var value = paramValues[i];
                            if (DateTime.TryParse(value, out var dateValue))
                            {
                                var persianCalendar = new PersianCalendar();
                                var year = persianCalendar.GetYear(dateValue);
                                var month = persianCalendar.GetMonth(dateValue);
                                var day = persianCalendar.GetDayOfMonth(dateValue);
                                value = _codepageService.numsToTadbir($"{year:D4}/{month:D2}/{day:D2}");
                            }
                            paramTexts[i] = value;
                        }
                        // Adds the converted parameter name as a label, after the text for dates
                        // and before it for every other type, giving "text : name" or "name :
                        // text".
                        paramTexts[i] = tadbirReportParams[i].SysDataType == "datetime" ?
                                        paramTexts[i] + " : " + _codepageService.toTadbir(tadbirReportParams[i].Name) :
                                        _codepageService.toTadbir(tadbirReportParams[i].Name) + " : " + paramTexts[i];
                    }
                }

                // Each parameter's width is eight units per character of its final text, so a
                // 12-character label gets 96. Hidden parameters are measured too, using their
                // unlabelled text.
                var paramWidths = new List<int>();
                foreach (var text in paramTexts)
                {
                    paramWidths.Add(text.Length * 8);
                }
                var columnWidths = new List<int>(columnWidths1);
                // When the caller supplies no column widths, every report column gets 100, so a
                // report with five columns yields five widths of 100.
                if (columnWidths.Count == 0) // This additional logic is added to printing engine for backward compatibility
                {
                    TadbirColumnMetaInfo[] reportColumns = GetReportColumns(openConnection, reportId, out exceptionStr);
                    if (reportColumns == null)
                    {
                        // A null column list ends the call with the message GetReportColumns set.
                        return null;
                    }
                    foreach (TadbirColumnMetaInfo tadbirReportColumn in reportColumns)
                    {
                        columnWidths.Add(100);
                    }
                }


                // The print service receives parallel arrays indexed by parameter (values, texts,
                // hidden flags and widths), plus the report's procedure name, converted title and
                // HiddenFieldCount. Its result is returned directly.
                return _printService.QuickPrint(userId,
                                            workspaceId,
                                            fpId,
                                            tadbirReport.SysId,
                                            tadbirReport.ProcName,
                                            _codepageService.toTadbir(tadbirReport.Title),
                                            paramValues.ToArray(),
                                            paramTexts.ToArray(),
                                            isHidden.ToArray(),
                                            paramWidths.ToArray(),
                                            tadbirReport.HiddenFieldCount,
                                            columnWidths.ToArray(),
                                            filterExpressions,
                                            sortExpressions,
                                            out exceptionStr);
            }
            catch (Exception e)
            {
                // Any exception, including a failed date-part parse, ends here and the method
                // returns null.
                exceptionStr = e.ToString();
            }
            return null;
        }
        /// <summary>
        /// Opens a workspace connection and runs the report's parameter validators for the given
        /// call point. Null with exceptionStr means the validators could not be run, while an empty
        /// array means all of them passed.
        /// </summary>
        public string[] ExaminParamValidators(int workspaceId, int reportId, ParamValidatorCallPoint callPoint, string[] paramValues, out string exceptionStr)
        {
            var ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return ExaminParamValidators(cn, reportId, callPoint, paramValues, out exceptionStr);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return null;
                    }
                }
            }
            exceptionStr = $"ExaminParamValidators: ws == null : workspaceId : {workspaceId} {exceptionStr}";
            return null;
        }
        private string[] ExaminParamValidators(SqlConnection connection, int reportId, ParamValidatorCallPoint callPoint, string[] paramValues, out string exceptionStr)
        {
            exceptionStr = "";
            IDbConnection conn = connection;
            List<string> messages = new List<string>();
            // Only validators registered for this call point are run, ordered by ExOrder and then
            // Id.
            var validators = conn.Query<URParamValidator>($"SELECT * FROM __URParamValidator__ WHERE ReportId = {reportId} AND CallPoint = {(int)callPoint} ORDER BY ExOrder, Id").ToArray();
            foreach (var vldr in validators)
            {
                // Validator arguments are ordered by Id, which fixes their position in the
                // function call.
                var vldrParams = conn.Query<URParamValidatorParam>($"SELECT * FROM __URParamValidatorParam__ WHERE ReportId = {reportId} AND ValidatorId = {vldr.Id} ORDER BY Id").ToArray();
                string vldrQry = $"SELECT dbo.{vldr.FuncName}(";
                for (int i = 0; i < vldrParams.Length - 1; i++)
                {
                    // Const arguments are inserted as stored. Every other source reads paramValues
                    // at SourceIndex with single quotes doubled. A null value becomes an empty
                    // string literal, because the null-conditional call yields null and
                    // concatenation treats null as empty.
                    if (vldrParams[i].ValueSource == URValueSourceType.Const)
                    {
                        vldrQry += "'" + vldrParams[i].ConstValue + "', ";
                    }
                    else
                    {
                        vldrQry += "'" + paramValues[vldrParams[i].SourceIndex]?.Replace("'", "''") + "', ";
                    }
                }
                if (vldrParams.Length > 0)
                {
                    // The last argument is added without a trailing comma; with no parameters the
                    // call is written with empty parentheses.
                    var i = vldrParams.Length - 1;
                    if (vldrParams[i].ValueSource == URValueSourceType.Const)
                    {
                        vldrQry += "'" + vldrParams[i].ConstValue + "'";
                    }
                    else
                    {
                        vldrQry += "'" + paramValues[vldrParams[i].SourceIndex]?.Replace("'", "''") + "'";
                    }
                }
                vldrQry += ")";
                try
                {
                    var validationMessage = conn.QueryFirstOrDefault<string>(vldrQry);
                    if (!string.IsNullOrEmpty(validationMessage))
                    {
                        validationMessage = _codepageService.fromTadbir(validationMessage);
                        messages.Add(validationMessage);
                        // A breaker validator stops the loop only once it has returned a message.
                        if (vldr.VBreaker) break;
                    }
                }
                catch (Exception e)
                {
                    // A failing validator aborts the whole run with null, discarding messages
                    // gathered so far, and reports the SQL text that failed.
                    exceptionStr = $"sql: {vldrQry} {Environment.NewLine}exception: {e.ToString()}";
                    return null;
                }
            }
            return messages.ToArray();
        }
        /// <summary>
        /// Returns the appendix rows for one entity as typed models, or null with exceptionStr when
        /// the workspace is missing or the query throws.
        /// </summary>
        public BinAppendicesQueryResponseModel[] GetBinAppendicesStructured(int workspaceId, int sysId, int formId, int subFormId, int entityId, int entityFPId, int userId, out string exceptionStr)
        {
            var ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return _GetBinAppendicesStructured(cn, sysId, formId, subFormId, entityId, entityFPId, userId);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return null;
                    }
                }
            }
            exceptionStr = $"GetBinAppendicesStructured: ws == null : workspaceId : {workspaceId} {exceptionStr}";
            return null;
        }
        private BinAppendicesQueryResponseModel[] _GetBinAppendicesStructured(SqlConnection connection, int sysId, int formId, int subFormId, int entityId, int entityFPId, int userId)
        {
            IDbConnection conn = connection;

            // IsPrivate is 0 for userId -1, 1 for userId -2, and otherwise 1 exactly when the row
            // has a nonzero AuthorizedViewUserId. Rows are limited to one system, form and entity,
            // and subFormId -1 means any subform. Any negative userId sees every row. Other users
            // see rows with AuthorizedViewUserId 0, plus rows they uploaded or are authorized to
            // view.
            var res = new List<BinAppendicesQueryResponseModel>(
                    conn.Query<BinAppendicesQueryResponseModel>(
                        $"SELECT img.Title, img.IDesc, img.UserName, img.FileName, img.Ext, CASE {userId} WHEN -1 THEN 0 WHEN -2 THEN 1 ELSE CASE img.AuthorizedViewUserId WHEN 0 THEN 0 ELSE 1 END END AS [IsPrivate], " +
                        $"img.IDate, img.ITime, img.UserId, img.ImageId, img.ImageGuid, img.Id FROM __BinAppendix__ img " +
                        $"WHERE img.SysId = {sysId} AND img.FormId = {formId} AND img.ObjectId = {entityId} AND img.ObjectFPId = {entityFPId} " +
                        $"AND (({subFormId} = -1) OR (img.SubFormId = {subFormId}) ) " +
                        $"AND (({userId} < 0) OR ((img.AuthorizedViewUserId = 0) OR (img.AuthorizedViewUserId <> 0 AND (img.UserId = {userId} OR img.AuthorizedViewUserId = {userId} ) )) ) " +
                        $"ORDER BY img.Id"));

            // Title, description and user name are stored in the database codepage and are
            // converted after the query; the other fields are returned as read.
            foreach (var item in res)
            {
                item.Title = _codepageService.fromTadbir(item.Title);
                item.IDesc = _codepageService.fromTadbir(item.IDesc);
                item.UserName = _codepageService.fromTadbir(item.UserName);
            }

            return res.ToArray();
        }
        /// <summary>
        /// Same lookup as GetBinAppendicesStructured, but run through the __BinAppendicesQuery__
        /// stored procedure, with each row returned as a string array.
        /// </summary>
        public string[][] GetBinAppendices(int workspaceId, int sysId, int formId, int subFormId, int entityId, int entityFPId, int userId, out string exceptionStr)
        {
            var ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return GetBinAppendices(cn, sysId, formId, subFormId, entityId, entityFPId, userId, out exceptionStr);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return null;
                    }
                }
            }
            exceptionStr = $"GetBinAppendices: ws == null : workspaceId : {workspaceId} {exceptionStr}";
            return null;
        }
        public string[][] GetBinAppendices(SqlConnection connection, int sysId, int formId, int subFormId, int entityId, int entityFPId, int userId, out string exceptionStr)
        {
            exceptionStr = "";
            string cmdText =
                $"EXEC [dbo].[__BinAppendicesQuery__] " +
                $"@pSysId = {sysId}, @pFormId = {formId}, @pSubFormId = {subFormId}, @pObjectId = {entityId}, @pObjectFPId = {entityFPId}, @pUserId = {userId} WITH RECOMPILE";
            using (SqlDataAdapter da = new SqlDataAdapter(cmdText, connection))
            {
                using (DataTable dt = new DataTable())
                {
                    da.Fill(dt);
                    List<string[]> result = new List<string[]>();
                    // Each row becomes a twelve-element array in fixed order: title, description,
                    // user name, file name, extension, private flag, Persian date, time, user id,
                    // image id, guid and id. Column positions come from the
                    // BINAPPENDICESQUERY_COLIDX_ constants, which must match the procedure's
                    // result columns.
                    foreach (DataRow item in dt.Rows)
                    {
                        PersianCalendar pc = new PersianCalendar();
                        // The IDATE column must hold a DateTime; it is shown as a zero-padded
                        // Persian calendar date in yyyy/MM/dd form. A DBNull in that column or in
                        // ITIME makes the cast throw, and the workspace overload reports that
                        // through exceptionStr.
                        var date = $"{pc.GetYear((DateTime)item[BINAPPENDICESQUERY_COLIDX_IDATE]):D4}/{pc.GetMonth((DateTime)item[BINAPPENDICESQUERY_COLIDX_IDATE]):D2}/{pc.GetDayOfMonth((DateTime)item[BINAPPENDICESQUERY_COLIDX_IDATE]):D2}";
                        result.Add(
                            new string[] {
                                _codepageService.fromTadbir( item[BINAPPENDICESQUERY_COLIDX_TITLE].ToString()),
                                _codepageService.fromTadbir( item[BINAPPENDICESQUERY_COLIDX_IDESC].ToString()),
                                _codepageService.fromTadbir( item[BINAPPENDICESQUERY_COLIDX_USERNAME].ToString()),
                                item[BINAPPENDICESQUERY_COLIDX_FILENAME].ToString(),
                                item[BINAPPENDICESQUERY_COLIDX_EXT].ToString(),
                                _codepageService.fromTadbir( item[BINAPPENDICESQUERY_COLIDX_ISPRIVATE].ToString()),
                                date,
                                ((DateTime)item[BINAPPENDICESQUERY_COLIDX_ITIME]).ToString("HH:mm:ss"),
                                item[BINAPPENDICESQUERY_COLIDX_USERID].ToString(),
                                item[BINAPPENDICESQUERY_COLIDX_IMAGEID].ToString(),
                                item[BINAPPENDICESQUERY_COLIDX_GUID].ToString(),
                                item[BINAPPENDICESQUERY_COLIDX_ID].ToString(),
                            });
                    }
                    return result.ToArray();
                }
            }
        }
        /// <summary>
        /// Returns one more than the largest fieldName value among rows matching every key
        /// name/value pair. When no row matches, COALESCE turns the missing maximum into 0 and the
        /// result is 1; a maximum of 7 gives 8.
        /// </summary>
        private int GetNextValue(SqlConnection connection, string tableName, string fieldName, string[] primaryKeyNames, string[] primaryKeyValues)
        {
            IDbConnection conn = connection;
            var query = $"SELECT 1 + COALESCE((SELECT MAX({fieldName}) FROM {tableName} WHERE ";
            // Key values are compared as quoted strings with single quotes doubled, and the pairs
            // are joined with AND. primaryKeyNames needs at least one entry for the WHERE clause
            // to be complete, and primaryKeyValues needs at least as many entries.
            for (int i = 0; i < primaryKeyNames.Length; i++)
            {
                query += $" {primaryKeyNames[i]} = '{primaryKeyValues[i]?.Replace("'", "''")}' ";
                if (i != primaryKeyNames.Length - 1)
                {
                    query += $" AND ";
                }
            }
            query += "), 0)";
            return conn.QueryFirstOrDefault<int>(query);
        }
        /// <summary>
        /// Deletes one appendix through a workspace connection. False with exceptionStr means the
        /// workspace was missing or the delete threw.
        /// </summary>
        public bool DeleteAppendix(int workspaceId, int sysId, int formId, int entityId, int entityFPId, int id, out string exceptionStr)
        {
            var ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return DeleteAppendix(cn, sysId, formId, entityId, entityFPId, id);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return false;
                    }
                }
            }
            exceptionStr = $"DeleteAppendix: ws == null : workspaceId : {workspaceId} {exceptionStr}";
            return false;
        }
        /// <summary>
        /// The row is identified by system, form, entity, entity FP id and appendix id together.
        /// True is returned whenever the statement runs, including when no row matched.
        /// </summary>
        public bool DeleteAppendix(SqlConnection connection, int sysId, int formId, int entityId, int entityFPId, int id)
        {

            using (SqlCommand cmd = new SqlCommand($"DELETE FROM __BinAppendix__ " +
                $" WHERE SysId = {sysId} AND FormId = {formId} AND ObjectId = {entityId} AND ObjectFPId = {entityFPId} AND Id = {id}", connection))
            {
                cmd.ExecuteNonQuery();
            }
            return true;
        }
        public bool UpdateAppendix(int workspaceId, int sysId, int formId, int entityId, int entityFPId, int id, string newTitle, string newDescription, out string exceptionStr)
        {
            var ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return UpdateAppendix(cn, sysId, formId, entityId, entityFPId, id, newTitle, newDescription);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return false;
                    }
                }
            }
            exceptionStr = $"UpdateAppendix: ws == null : workspaceId : {workspaceId} {exceptionStr}";
            return false;
        }
        /// <summary>
        /// Title and description are converted to the database codepage and sent as VarChar
        /// parameters, with null replaced by an empty string. The row keys are the same five as in
        /// DeleteAppendix, and true is returned once the statement runs.
        /// </summary>
        private bool UpdateAppendix(SqlConnection connection, int sysId, int formId, int entityId, int entityFPId, int id, string newTitle, string newDescription)
        {
            newTitle = _codepageService.toTadbir(newTitle);
            newDescription = _codepageService.toTadbir(newDescription);
            using (SqlCommand cmd = new SqlCommand($"UPDATE __BinAppendix__ " +
                $" SET Title = @newTitle, IDesc = @newDescription" +
                $" WHERE SysId = {sysId} AND FormId = {formId} AND ObjectId = {entityId} AND ObjectFPId = {entityFPId} AND Id = {id}", connection))
            {
                cmd.Parameters.Add("@newTitle", SqlDbType.VarChar).Value = newTitle ?? "";
                cmd.Parameters.Add("@newDescription", SqlDbType.VarChar).Value = newDescription ?? "";
                cmd.ExecuteNonQuery();
            }
            return true;
        }
        /// <summary>
        /// Reads the allowed attachment extensions from the Attachments:ValidExtensions
        /// configuration section each time the property is read.
        /// </summary>
        public string[] ValidExtensions
        {
            get
            {
                var section = _configService.GetSection("Attachments:ValidExtensions");
                if (section == null) return new string[] { };
                return section.Get<string[]>();
            }
        }
        /// <returns>item1 : maximum attachment's size
        ///          item2 : operation's error message
        /// </returns>
        public Tuple<int, string> GetBinMaxFileSize(int workspaceId)
        {
            // Item1 is 0 whenever Item2 carries an error, whether that error comes from the
            // workspace lookup or from reading the option.
            var ws = GetWorkspaceInfo(workspaceId, out var exceptionStr);
            if (ws != null)
            {
                using (var cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return new Tuple<int, string>(_GetBinMaxFileSize(cn), null);
                    }
                    catch (Exception ex)
                    {
                        return new Tuple<int, string>(0, ex.ToString());
                    }
                }
            }
            else
            {
                return new Tuple<int, string>(0, exceptionStr);
            }
        }
        /// <summary>
        /// Reads the BinMaxSize option with 3145728 as the default, and falls back to the same
        /// value when the stored text is not an integer.
        /// </summary>
        private int _GetBinMaxFileSize(SqlConnection connection)
        {
            int binMaxFileSize;
            if (!int.TryParse(GetOption(connection, 1, TadbirOption.BinMaxSize, "3145728"), out binMaxFileSize))
            {
                binMaxFileSize = 3145728;
            }
            return binMaxFileSize;
        }
        /// <summary>
        /// Scans the codecs returned by ImageCodecInfo.GetImageDecoders for one whose FormatID
        /// equals the format's Guid, returning the first match or null when none matches.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }
    }
}
