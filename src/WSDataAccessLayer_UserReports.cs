/*
 * Loads a user report's definition from a workspace database and runs its import and option
 * operations. GetAllUserReportInfo checks view rights, then collects columns, parameters,
 * commands, stat controls and print reports, and stops at the first loader that returns null. The
 * public overloads look up the workspace, open a fresh connection and pass it to private overloads
 * that run on an already-open connection. Every loader reports failure as a null (or false) result
 * plus a message in the exceptionStr out parameter. Text read from the database is run through
 * _codepageService.fromLanlafen before it is returned, and text written back is run through
 * toLanlafen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using MinoTo;
using BaseServices.Enums;
using BaseServices.Repository.Contract;


namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// Returns three different shapes: null when a loader fails, a UserReport whose ReportInfo
        /// is null when view rights are denied, and a fully populated UserReport otherwise. Callers
        /// must tell the first two apart. Each loader overwrites exceptionStr, so after a full
        /// success it holds the empty string set by the last loader.
        /// </summary>
        private UserReport GetAllUserReportInfo(SqlConnection openConnection, int workspaceId, int reportId, int conditionCode,
                                                int fpId, int userId, Dictionary<string, string> paramKeyValues, out string exceptionStr)
        {
            exceptionStr = String.Empty;

            // A null reportInfo leaves GetReportInfo's message in exceptionStr and ends the load
            // before any rights check.
            URReport reportInfo = GetReportInfo(openConnection, reportId, out exceptionStr);
            if (reportInfo == null)
                return null;

            // Check UserReport AccessRight
            if (reportInfo.FormId != -1)
            {
                // A report bound to a form (FormId other than -1) is checked against that system
                // form's View right. A standalone report is instead checked through
                // UserReport_SEC_GetRight on the workspace and report id.
                if (!SEC_GetRight(reportInfo.SysId, reportInfo.FormId, (int)AccessRightPos.View, userId))
                {
                    exceptionStr = String.Format("کاربر جاری دسترسی مشاهده این فرم را ندارد. دسترسی مورد نیاز، سیستم = {0}, فرم = {1}", reportInfo.SysId, reportInfo.FormId);
                    // The user-facing message names the SysId and FormId that were required.
                    // ReportInfo is set to null so callers can see a denial rather than a load
                    // error.
                    return new UserReport() { ReportInfo = null };
                }
            }
            else
                if (!UserReport_SEC_GetRight(workspaceId, reportId, (int)AccessRightPos.View, userId))
                {
                    exceptionStr = "کاربر جاری دسترسی مشاهدهٔ این گزارش سفارشی را ندارد. دسترسی مورد نیاز، گزارش سفارشی = " + reportInfo.Name;
                    return new UserReport() { ReportInfo = null };
                }

            // ***** Read Column Information
            LanlafenColumnMetaInfo[] columns = GetReportColumns(openConnection, reportId, out exceptionStr);
            // Each following block repeats one pattern: call the loader and, if it returns null,
            // return null while the loader's message stays in exceptionStr.
            if (columns == null)
                return null;

            // ***** Read Parameters
            URReportParam[] sqlParams = GetReportParams(openConnection, workspaceId, reportId, fpId, userId, paramKeyValues, out exceptionStr);
            if (sqlParams == null)
                return null;

            // ***** Read Commands
            URCommand[] commands = GetReportCommands(openConnection, reportId, conditionCode, userId, out exceptionStr);
            if (commands == null)
                return null;

            // ***** Read Column Stat Controls
            URColumnStatControl[] statControls = GetReportColumnStatControls(openConnection, reportId, false, out exceptionStr);
            // The stat controls above are loaded with includingParams set to false, so their
            // Parameters stay unset in this result.
            if (statControls == null)
                return null;

            // ***** Read Print Reports
            URPrintReport[] printReports = GetURPrintReports(openConnection, reportId, out exceptionStr);
            if (printReports == null)
                return null;

            // Reached only when every loader returned a non-null array, although any array may be
            // empty.
            return new UserReport()
            {
                ReportInfo = reportInfo,
                Columns = columns,
                Parameters = sqlParams,
                Commands = commands,
                ColumnStats = statControls,
                PrintReports = printReports
            };
        }

        /// <summary>
        /// Issues one query for the report's print reports ordered by Id, then one extra query per
        /// print report to read its parameters. A report with N print reports therefore costs N+1
        /// round trips. Any exception is caught, turned into text in exceptionStr, and returned as
        /// null.
        /// </summary>
        public URPrintReport[] GetURPrintReports(SqlConnection openedConnection, int reportId, out string exceptionStr)
        {
            exceptionStr = String.Empty;
            IDbConnection cn = openedConnection;
            try
            {
                List<URPrintReport> prtRpts = new List<URPrintReport>(cn.Query<URPrintReport>(
                    String.Format("SELECT * FROM __URPrintReport__ WHERE ReportId = {0} ORDER BY Id", reportId)));
                for (int i = 0; i < prtRpts.Count; i++)
                {
                    // The Name is converted before GetPrintReportVariants passes it to the print
                    // service and uses it as the key report name.
                    prtRpts[i].Name = _codepageService.fromLanlafen(prtRpts[i].Name);
                    prtRpts[i].Params = cn.Query<URPrintReportParam>(
                        String.Format("SELECT * FROM __URPrintReportParam__ WHERE ReportId = {0} AND PrintReportId = {1} ORDER BY Id", reportId, prtRpts[i].Id)).ToArray();
                }
                return prtRpts.ToArray();
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Reads a report's stat controls ordered by DisplayOrder and then Id. When includingParams
        /// is true, it runs one extra query per control to fill Parameters.
        /// </summary>
        private URColumnStatControl[] GetReportColumnStatControls(SqlConnection openConnection, int reportId,
                                                                   bool includingParams, out string exceptionStr)
        {
            exceptionStr = String.Empty;

            IDbConnection cn = openConnection;
            try
            {
                List<URColumnStatControl> statCtrls = new List<URColumnStatControl>(cn.Query<URColumnStatControl>(
                    String.Format("SELECT * FROM __URColumnStatControl__ WHERE ReportId = {0} ORDER BY DisplayOrder, Id", reportId)));
                for (int i = 0; i < statCtrls.Count; i++)
                {
                    statCtrls[i].Name = _codepageService.fromLanlafen(statCtrls[i].Name);
                    // Value is reset to empty on each control, so no stored value reaches the
                    // caller.
                    statCtrls[i].Value = String.Empty;
                    if (includingParams)
                        statCtrls[i].Parameters = cn.Query<URColumnStatControlParam>(
                            String.Format("SELECT * FROM __URColumnStatControlParam__ WHERE ReportId = {0} AND StatCtrlId = {1} ORDER BY Id", reportId, statCtrls[i].Id)).ToArray();
                }
                return statCtrls.ToArray();
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }

        }

        /// <summary>
        /// Opens its own connection for a single option read. Returns null on a missing workspace
        /// or a database error, and returns defValue when no option row exists.
        /// </summary>
        public string GetOption(int workspaceId, int userId, Enums.LanlafenOption option, string defValue, out string exceptionStr)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return GetOption(cn, userId, option, defValue);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return null;
                    }
                }
            }
            else
            {
                // Prefixes whatever message GetWorkspaceInfo left in exceptionStr.
                exceptionStr = "GetOption: ws == null " + exceptionStr;
                return null;
            }
        }

        /// <summary>
        /// Reads OptionVal for one user and option id. QueryFirstOrDefault yields null when no row
        /// matches, and that case is mapped to defValue. With the default "", a missing
        /// ImportTableColumnNames option returns "".
        /// </summary>
        private string GetOption(SqlConnection openConnection, int userId, Enums.LanlafenOption option, string defValue = "")
        {
            IDbConnection cn = openConnection;

            string optionVal = cn.QueryFirstOrDefault<String>(
                String.Format("SELECT OptionVal FROM __Options__ WHERE UserId = {0} AND Id = {1}", userId, (int)option));
            if (optionVal == null)
                return defValue;

            return optionVal;
        }

        /// <summary>
        /// Mirrors the public GetOption: it resolves the workspace, opens a connection and
        /// delegates. It returns false with a message on a missing workspace or an exception.
        /// </summary>
        public bool SetOption(int workspaceId, int userId, Enums.LanlafenOption option, string value, out string exceptionStr)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return SetOption(cn, userId, option, value);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return false;
                    }
                }
            }
            else
            {
                exceptionStr = "SetOption: ws == null " + exceptionStr;
                return false;
            }
        }

        private bool SetOption(SqlConnection openConnection, int userId, Enums.LanlafenOption option, string value)
        {
            // Only an existing row for the user and option id is updated; no row is inserted when
            // none matches.
            using (SqlCommand cmd = new SqlCommand(
                String.Format("UPDATE __Options__ SET OptionVal = @OptionVal WHERE UserId = {0} AND Id = {1}", userId, (int)option), 
                openConnection))
            {
                // A null value is stored as an empty string, which GetOption then returns as ""
                // rather than as defValue.
                cmd.Parameters.AddWithValue("@OptionVal", value ?? String.Empty);
                cmd.ExecuteNonQuery();
            }
            // True means only that no exception occurred. It is returned whether zero or more rows
            // were updated.
            return true;
        }

        /// <summary>
        /// Opens a connection for the workspace and delegates to the open-connection overload. Any
        /// exception thrown there becomes false plus the exception text.
        /// </summary>
        public bool ImportData(int workspaceId, int userId, int reportId, int commandId, string[][] data, bool rebuildTempTable, out string exceptionStr)
        {
            exceptionStr = String.Empty;
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return ImportData(cn, userId, reportId, commandId, data, rebuildTempTable, out exceptionStr);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return false;
                    }
                }
            }
            else
            {
                exceptionStr = "ImportData: ws == null " + exceptionStr;
                return false;
            }
        }

        /// <summary>
        /// Loads string rows into the import table named by the command's ImportTblName, using the
        /// column layout of its ImportLayoutId. The table is created if missing, or dropped and
        /// recreated when rebuildTempTable is set. The calling user's earlier rows are deleted
        /// before the new rows are inserted.
        /// </summary>
        public bool ImportData(SqlConnection openConnection, int userId, int reportId, int commandId, string[][] data, bool rebuildTempTable, out string exceptionStr)
        {
            exceptionStr = String.Empty;

            IDbConnection cn = openConnection;
            // The command is looked up by both report id and command id, so an id belonging to
            // another report yields the "command == null" failure.
            URCommand cmd = cn.QueryFirstOrDefault<URCommand>(
                String.Format("SELECT * FROM __URCommand__ WHERE ReportId = {0} AND Id = {1}", reportId, commandId));
            if (cmd == null)
            {
                exceptionStr = "ImportData : command == null";
                return false;
            }

            // The layout supplies both the CREATE TABLE columns and the per-column types that
            // PrepareValue uses.
            var userObj = GetUserTableInformation(openConnection, cmd.ImportLayoutId, out exceptionStr);
            if (userObj == null)
                return false;

            // Looks for a user table (xtype 'U') with this exact name in sysobjects. Existence
            // holds only when the count is exactly 1.
            bool tableExist = cn.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM sysobjects where xtype='U' AND name ='" + cmd.ImportTblName + "'") == 1;
            if (tableExist && rebuildTempTable)
            {
                // Setting tableExist to false after the drop makes the next block recreate the
                // table from the current layout.
                cn.Execute("DROP TABLE " + cmd.ImportTblName);
                tableExist = false;
            }

            if (!tableExist)
            {
                cn.Execute(GetCreateTableSql(userObj, cmd.ImportTblName));
            }

            // Runs before the width check below, so the user's old rows are gone even when the new
            // data is rejected. Rows of other users stay in the table.
            cn.Execute(String.Format("DELETE FROM {0} WHERE UserId = {1}", cmd.ImportTblName, userId));

            // Only the first row's width is compared with the layout. For example, 3 fields and a
            // first row of 4 values fail here. Empty data skips the check and simply leaves the
            // user's rows cleared.
            if (data.Length > 0)
            {
                if (data[0].Length != userObj.Fields.Length)
                {
                    exceptionStr = "data[0].Length != userObj.Fields.Length";
                    return false;
                }
            }

            // Builds one batch with one INSERT per record on its own line, and every value is a
            // quoted literal. For example, the record ["a","O'B"] becomes INSERT INTO T VALUES
            // ('a', 'O''B').
            string sql = "";
            foreach (var record in data)
            {
                sql += "INSERT INTO " + cmd.ImportTblName + " VALUES (";
                for (int i = 0; i < record.Length - 1; i++)
                {
                    sql += "'" + EscapeSqlLiteral(PrepareValue(record[i], userObj.Fields[i].FldType)) + "', ";
                }
                sql += "'" + EscapeSqlLiteral(record[record.Length - 1]) + "')" + Environment.NewLine;

            }
            // With no records the batch is empty and nothing is executed, yet the call still
            // returns true.
            if (!String.IsNullOrEmpty(sql))
                cn.Execute(sql);

            return true;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal. Null passes
        /// through unchanged.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Converts string and id values with toLanlafen. For integer and bool types, an empty
        /// value is replaced by "0", so "" becomes '0'. A float or date value that is empty stays
        /// "".
        /// </summary>
        private string PrepareValue(string value, DbFarType dbFarType)
        {
            // ***** Corect Persian/Arabic letters
            if (dbFarType == DbFarType.ftString || dbFarType == DbFarType.ftId)
                return _codepageService.toLanlafen(value);

            if (value == "")
            {
                switch (dbFarType)
                {
                    case DbFarType.ftInteger:
                    case DbFarType.ftBool:
                    case DbFarType.ftId:
                        return "0";
                }
            }

            return value;
        }

        /// <summary>
        /// Maps each layout field to a SQL column type and builds one CREATE TABLE statement. For
        /// example, Name (ftString, Length 20) and Amount (ftFloat) give CREATE TABLE T ([Name]
        /// varchar(20), [Amount] float).
        /// </summary>
        private string GetCreateTableSql(UserObj userObj, string tableName)
        {
            String sql = "CREATE TABLE " + tableName + " (";
            foreach (var fld in userObj.Fields)
            {
                // Despite its name, this holds the SQL type. Any type not listed below, such as
                // ftInteger, stays int.
                string fldName = "int";
                switch (fld.FldType)
                {
                    case DbFarType.ftFloat:
                        fldName = "float";
                        break;
                    case DbFarType.ftString:
                    case DbFarType.ftId:
                        fldName = String.Format("varchar({0})", fld.Length);
                        break;
                    case DbFarType.ftDate:
                    case DbFarType.ftTime:
                        fldName = "datetime";
                        break;
                    case DbFarType.ftBool:
                        fldName = "smallint";
                        break;
                    default:
                        break;
                }

                // Field names are bracketed and converted with toLanlafen, matching the conversion
                // PrepareValue applies to string data.
                sql += "[" + _codepageService.toLanlafen(fld.Name) + "] " + fldName + ", ";
            }
            sql = sql.Substring(0, sql.Length - 2); // remove last ", "
            sql += ")";

            return sql;
        }

        /// <summary>
        /// Loads the report's commands, fills each command's arguments, action query, editor and
        /// import table, and then merges web-service command pairs. Any null from an editor or
        /// table loader aborts the whole list with null. Exceptions become null plus their text.
        /// </summary>
        private URCommand[] GetReportCommands(SqlConnection openConnection, int reportId, int conditionCode, int userId, out string exceptionStr)
        {
            exceptionStr = String.Empty;
            IDbConnection cn = openConnection;
            try
            {
                // All action queries are read once up front and matched to commands in memory
                // instead of being queried per command.
                URActionQuery[] actionQueries = GetReportActionQueries(openConnection, reportId);

                // ***** Read Commands
                string cmdQryStr = String.Format("SELECT * FROM __URCommand__ WHERE ReportId = {0} AND Conditional IN (0", reportId);
                // Unconditional commands (Conditional 0) are always included. For example,
                // conditionCode 3 gives "Conditional IN (0, 3)", and conditionCode 0 gives "IN
                // (0)".
                if (conditionCode != 0)
                    cmdQryStr += String.Format(", {0}", conditionCode);
                cmdQryStr += ")";   // End of SELECT
                List<URCommand> ltsCommands = new List<URCommand>(cn.Query<URCommand>(cmdQryStr));

                // ***** Do some initialization for each command
                for (int nCommandIndex = 0; nCommandIndex < ltsCommands.Count; nCommandIndex++)
                {
                    ltsCommands[nCommandIndex].Name = _codepageService.fromLanlafen(ltsCommands[nCommandIndex].Name);
                    // MsgText of stored-procedure commands is left unconverted, while MsgText of
                    // every other command type is converted.
                    if (ltsCommands[nCommandIndex].CommandType != URCommandType.cmdRunStoreProc)
                        ltsCommands[nCommandIndex].MsgText = _codepageService.fromLanlafen(ltsCommands[nCommandIndex].MsgText);
                    ltsCommands[nCommandIndex].PDesc = _codepageService.fromLanlafen(ltsCommands[nCommandIndex].PDesc);

                    // ***** Read Command's Arguments
                    List<URArgument> ltsArgs = new List<URArgument>(cn.Query<URArgument>(
                        String.Format("SELECT * FROM __URArgument__ WHERE CommandId = {0} AND ReportId = {1} ORDER BY Id", 
                        ltsCommands[nCommandIndex].Id, reportId)));
                    for (int i = 0; i < ltsArgs.Count; i++)
                        ltsArgs[i].Name = _codepageService.fromLanlafen(ltsArgs[i].Name);
                    ltsCommands[nCommandIndex].Args = ltsArgs.ToArray();

                    // Only an action query whose RunPoint is OnCommand is attached. If the id
                    // matches none of them, ActionQuery becomes null.
                    if (ltsCommands[nCommandIndex].ActionQueryId != 0)
                    {
                        ltsCommands[nCommandIndex].ActionQuery = 
                            actionQueries.Where(a => (a.Id == ltsCommands[nCommandIndex].ActionQueryId) && (a.RunPoint == URRunPoint.OnCommand)).FirstOrDefault();
                    }

                    // ***** Editor
                    if (ltsCommands[nCommandIndex].EditorId != 0)
                    {
                        // exceptionStr is overwritten by each nested loader, so on an early null
                        // it carries that loader's message.
                        ltsCommands[nCommandIndex].Editor = GetEditorInformation(openConnection, ltsCommands[nCommandIndex].EditorId, out exceptionStr);
                        if (ltsCommands[nCommandIndex].Editor == null)
                            return null;
                    }

                    // ***** User Table
                    if (ltsCommands[nCommandIndex].ImportLayoutId != 0)
                    {
                        ltsCommands[nCommandIndex].ImportTbl = GetUserTableInformation(openConnection, ltsCommands[nCommandIndex].ImportLayoutId, out exceptionStr);
                        if (ltsCommands[nCommandIndex].ImportTbl == null)
                            return null;

                        string[] imprortTblColNames = null;
                        // Saved column captions are stored as one string separated by '$', with
                        // empty entries dropped.
                        string importTblColNames = GetOption(openConnection, userId, Enums.LanlafenOption.ImportTableColumnNames);
                        if (importTblColNames != "")
                            imprortTblColNames = importTblColNames.Split(new char[] { '$' }, StringSplitOptions.RemoveEmptyEntries);

                        // The last two layout fields are not given captions. For example, with 7
                        // fields, a saved "A$B$C$D$E" (5 names) is used, while any other count
                        // falls back to names generated from GetExcelColumnName for positions 1
                        // through 5.
                        if (imprortTblColNames == null || imprortTblColNames.Length != ltsCommands[nCommandIndex].ImportTbl.Fields.Length - 2)
                        {
                            List<string> colNames = new List<string>();
                            for (int i = 0; i < (ltsCommands[nCommandIndex].ImportTbl.Fields.Length - 2); i++)
                                colNames.Add(GetExcelColumnName(i + 1));
                            imprortTblColNames = colNames.ToArray();
                        }


                        // Each caption is stored in the field's DefVal.
                        for (int i = 0; i < ltsCommands[nCommandIndex].ImportTbl.Fields.Length - 2; i++)
                            ltsCommands[nCommandIndex].ImportTbl.Fields[i].DefVal = imprortTblColNames[i];

                        int ownerId;
                        // A missing or non-numeric option falls back to an owner id of 1.
                        if (!Int32.TryParse(GetOption(openConnection, userId, Enums.LanlafenOption.ImportTableOwnerId, "1"), out ownerId))
                            ownerId = 1;
                        ltsCommands[nCommandIndex].ImportTbl.OwnerId = ownerId;

                        int topRowId;
                        if (!Int32.TryParse(GetOption(openConnection, userId, Enums.LanlafenOption.ImportTableTopRowId, "0"), out topRowId))
                            topRowId = 0;
                        // The ImportTableTopRowId option, defaulting to 0, is stored in the
                        // table's UserId property.
                        ltsCommands[nCommandIndex].ImportTbl.UserId = topRowId;
                    }
                }

                // ***** Some Commands may be grouped
                for (int i = 0; i < ltsCommands.Count; i++)
                {
                    // A web-service command directly followed by a process-result command is
                    // turned into a combined command. It takes the follower's Args and
                    // PostRunCommandId. The follower itself stays in the returned list.
                    if (ltsCommands[i].CommandType == URCommandType.cmdRunWebService)
                    {
                        int prcCmdId = i + 1;
                        if (prcCmdId < ltsCommands.Count && ltsCommands[prcCmdId].CommandType == URCommandType.cmdProccessWSResult)
                        {
                            ltsCommands[i].CommandType = URCommandType.cmdRunWebServiceAndProccessWSResult;
                            ltsCommands[i].Args = ltsCommands[prcCmdId].Args;
                            ltsCommands[i].PostRunCommandId = ltsCommands[prcCmdId].PostRunCommandId;
                        }
                    }
                }
                return ltsCommands.ToArray();
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Returns the user table row together with its fields ordered by Id, each field name
        /// converted. ImportData relies on this field order matching the column positions of the
        /// data rows.
        /// </summary>
        private UserObj GetUserTableInformation(SqlConnection openConnection, int tableId, out string exceptionStr)
        {
            exceptionStr = String.Empty;
            IDbConnection cn = openConnection;
            try
            {
                UserObj ttbl = cn.QueryFirstOrDefault<UserObj>(
                    String.Format("SELECT * FROM __UserObj__ WHERE Id = {0}", tableId));
                if (ttbl == null)
                {
                    exceptionStr = "GetUserTableInformation : userObj == null";
                    return null;
                }

                // The fields are read by ObjId, which is the same table id.
                var ltsFields = new List<UserTblFld>(cn.Query<UserTblFld>(
                    String.Format("SELECT * FROM __UserTblFld__ WHERE ObjId = {0} ORDER BY Id", tableId)));

                for (int i = 0; i < ltsFields.Count; i++)
                    ltsFields[i].Name = _codepageService.fromLanlafen(ltsFields[i].Name);

                ttbl.Fields = ltsFields.ToArray();

                return ttbl;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
            }
            return null;
        }

        /// <summary>
        /// Builds an editor from its row, its table's fields (read by the editor's ObjId), and its
        /// controls ordered by DisplayOrder then Id. Lookups are attached for controls that have a
        /// LookupId. Returns null with a message when the editor row is missing or an exception
        /// occurs.
        /// </summary>
        private URObjEditor GetEditorInformation(SqlConnection openConnection, int editorId, out string exceptionStr)
        {
            exceptionStr = String.Empty;
            IDbConnection cn = openConnection;
            try
            {
                URObjEditor editor = cn.QueryFirstOrDefault<URObjEditor>(
                    String.Format("SELECT * FROM __URObjEditor__ WHERE Id = {0}", editorId));
                if (editor == null)
                {
                    exceptionStr = "GetEditorInformation: editor == null";
                    return null;
                }
                editor.Name = _codepageService.fromLanlafen(editor.Name);
                editor.Caption = _codepageService.fromLanlafen(editor.Caption);
                // Field names here are left unconverted, unlike in GetUserTableInformation.
                editor.Fields = cn.Query<UserTblFld>(
                    String.Format("SELECT * FROM __UserTblFld__ WHERE ObjId = {0} ORDER BY Id", editor.ObjId)).ToArray();
                var controls = new List<URObjEditorCtl>(cn.Query<URObjEditorCtl>(
                    String.Format("SELECT * FROM __URObjEditorCtl__ WHERE EditorId = {0} ORDER BY DisplayOrder, Id", editorId)));

                // ***** Do some initialization for each Editor Control
                for (int i = 0; i < controls.Count; i++)
                {
                    controls[i].Caption = _codepageService.fromLanlafen(controls[i].Caption);

                    // **** Look up
                    if (controls[i].LookupId != 0)
                    {
                        // GetLookupInfo returns no error text, so its result is stored as it is.
                        controls[i].Lookup = GetLookupInfo(openConnection, controls[i].LookupId);
                    }

                    // ***** Find Lanlafen Field
                    if (controls[i].FldId != 0)
                    {
                        // The control's field type is copied from the editor field whose Id equals
                        // the control's FldId.
                        UserTblFld fld = editor.Fields.Where(f => f.Id == controls[i].FldId).FirstOrDefault();

                        controls[i].LanlafenFieldType = fld.FldType;
                    }
                }

                editor.Controls = controls.ToArray();

                return editor;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
            }
            return null;
        }

        /// <summary>
        /// Resolves the workspace, opens a connection and delegates. permissionError stays false
        /// unless the inner call sets it, so a missing workspace or an exception is reported only
        /// through the null result and exceptionStr.
        /// </summary>
        public PrintReportVariants[] GetPrintReportVariants(int workspaceId, int userId, int reportId,
                                                            out bool permissionError, out string exceptionStr)
        {
            permissionError = false;
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return GetPrintReportVariants(workspaceId, cn, userId, reportId,
                                                      out permissionError, out exceptionStr);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return null;
                    }
                }
            }
            else
            {
                exceptionStr = "ws == null " + exceptionStr;
                return null;
            }
        }

        /// <summary>
        /// Returns one entry per print report. Each entry holds the print service's variant names,
        /// the user's saved default variant, and whether that report is the default one. Callers
        /// tell a rights denial (permissionError true) apart from other null failures.
        /// </summary>
        public PrintReportVariants[] GetPrintReportVariants(int workspaceId, SqlConnection openConnection, int userId, int reportId,
                                                            out bool permissionError, out string exceptionStr)
        {
            exceptionStr = String.Empty;

            // Admins get position 0, which skips the check below. For other users, 0 from
            // GetSpecialAccessRightPosition also means no special Print right needs verifying.
            int accRightPos = (IsAdmin(userId) ? 0 : GetSpecialAccessRightPosition(openConnection, reportId, userId, AccessRightPos.Print));
            permissionError = (accRightPos != 0 && !VerifyCommandAccessRight(workspaceId, openConnection, reportId, accRightPos, userId, out exceptionStr));
            if (permissionError)
                return null;

            // exceptionStr from the rights check is overwritten here.
            URPrintReport[] printReports = GetURPrintReports(openConnection, reportId, out exceptionStr);
            if (printReports == null)
                return null;

            var ltsRetVars = new List<PrintReportVariants>();
            // This code treats -1 as a failure, 0 as no default saved for the user, and any other
            // value as a print report id.
            int defVariantId = GetDefaultPrintVariant(userId, reportId, out exceptionStr);
            if (defVariantId == -1)
                return null;
            // Falls back to the first print report when no default is saved or the saved id is not
            // among this report's print reports. For example, ids [5, 8] with a saved default of 9
            // give 5. With no print reports the id stays unmatched and every IsDefault is false.
            if (defVariantId == 0 || printReports.Where(r => r.Id == defVariantId).FirstOrDefault() == null)  // First, it's not registered for specific user, second, registered variant is not defined in report!
            {
                if (printReports.Length > 0)
                    defVariantId = printReports[0].Id;
            }

            foreach (var rpt in printReports)
            {
                // A null variants or user-default result aborts the whole list, discarding the
                // entries already built.
                string[] variants = _printService.GetReportVariants(rpt.Name, out exceptionStr);
                if (variants == null)
                    return null;
                string userDefVariant = GetPrintReportUserDefault(userId, rpt.Name, out exceptionStr);
                if (userDefVariant == null)
                    return null;
                // A saved default variant that the print service no longer lists is reported as
                // "".
                if (userDefVariant != "" && !variants.Contains(userDefVariant))  // It's defined before, but it's not supported by program anymore!
                    userDefVariant = "";

                ltsRetVars.Add(new PrintReportVariants()
                {
                    KeyReportName = rpt.Name,
                    DefaultVariantName = userDefVariant,
                    Variants = variants.ToArray(),
                    IsDefault = (rpt.Id == defVariantId)
                });
            }
            return ltsRetVars.ToArray();
        }

        /// <summary>
        /// Unlike GetURBook, this reports a missing book with a user-facing message that includes
        /// the sys, form and tag ids, while still returning null.
        /// </summary>
        public URBook GetSysURBook(int workspaceId, int sysId, int formId, int tagId, out string exceptionStr)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();

                        URBook book = GetSysURBook(cn, sysId, formId, tagId);
                        if (book == null)
                            exceptionStr = String.Format("اطلاعات دفتر با کد سیستم {0} و فرم {1} برچسب {2} یافت نشد.", sysId, formId, tagId);

                        return book;
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return null;
                    }

                }
            }
            else
            {
                exceptionStr = "ws == null " + exceptionStr;
                return null;
            }
        }

        /// <summary>
        /// A missing book returns null without setting a message of its own; exceptionStr keeps
        /// whatever GetWorkspaceInfo left there.
        /// </summary>
        public URBook GetURBook(int workspaceId, int bookId, out string exceptionStr)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection cn = GetConnection(ws, false))
                {
                    try
                    {
                        cn.Open();
                        return GetURBook(cn, bookId);
                    }
                    catch (Exception ex)
                    {
                        exceptionStr = ex.ToString();
                        return null;
                    }

                }
            }
            else
            {
                exceptionStr = "ws == null " + exceptionStr;
                return null;
            }
        }

        private URBook GetURBook(SqlConnection openConnection, int bookId)
        {
            IDbConnection cn = openConnection;
            URBook book = cn.QueryFirstOrDefault<URBook>(String.Format("SELECT * FROM __URBook__ WHERE Id = {0}", bookId));

            return LoadBookInformation(openConnection, book);
        }

        /// <summary>
        /// TOP 1 picks an arbitrary row when several books share the same SysId, FormId and TagId,
        /// because the query has no ORDER BY.
        /// </summary>
        private URBook GetSysURBook(SqlConnection openConnection, int sysId, int formId, int tagId)
        {
            IDbConnection cn = openConnection;
            URBook book = cn.QueryFirstOrDefault<URBook>(
                String.Format("SELECT TOP 1 * FROM __URBook__ WHERE SysId = {0} AND FormId = {1} AND TagId = {2}", sysId, formId, tagId));

            return LoadBookInformation(openConnection, book);
        }

        /// <summary>
        /// Converts the book's name and its four selector names, attaches lookups and loads the
        /// book's reports. A null book passes through unchanged, so both lookup paths can hand it a
        /// missing row.
        /// </summary>
        private URBook LoadBookInformation(SqlConnection openConnection, URBook urBook)
        {
            if (urBook != null)
            {
                urBook.Name = _codepageService.fromLanlafen(urBook.Name);

                urBook.Selector1Name = _codepageService.fromLanlafen(urBook.Selector1Name);
                urBook.Selector2Name = _codepageService.fromLanlafen(urBook.Selector2Name);
                urBook.Selector3Name = _codepageService.fromLanlafen(urBook.Selector3Name);
                urBook.Selector4Name = _codepageService.fromLanlafen(urBook.Selector4Name);

                // The lookups are chained: a selector's lookup is loaded only if every earlier
                // selector has one. For example, Selector1LookupId 0 with Selector2LookupId 7
                // leaves Selector2Lookup unset.
                if (urBook.Selector1LookupId != 0)
                {
                    urBook.Selector1Lookup = GetLookupInfo(openConnection, urBook.Selector1LookupId);
                    if (urBook.Selector2LookupId != 0)
                    {
                        urBook.Selector2Lookup = GetLookupInfo(openConnection, urBook.Selector2LookupId);
                        if (urBook.Selector3LookupId != 0)
                        {
                            urBook.Selector3Lookup = GetLookupInfo(openConnection, urBook.Selector3LookupId);
                            if (urBook.Selector4LookupId != 0)
                            {
                                urBook.Selector4Lookup = GetLookupInfo(openConnection, urBook.Selector4LookupId);
                            }
                        }
                    }
                }

                // Reports are loaded for every non-null book, whether or not it has selectors.
                urBook.Reports = GetURBookReports(openConnection, urBook.Id).ToArray();
            }
            return urBook;
        }

    }
}
