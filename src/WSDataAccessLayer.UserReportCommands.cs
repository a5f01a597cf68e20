/*
 * Serves the runtime side of user-defined reports: it reads a report's column layout from metadata
 * tables, checks per-command and special access rights, and runs command logic by building SQL
 * calls to the database functions and procedures named in each command's metadata. Most public
 * methods look up the workspace, open a connection from it and hand that open connection to a
 * private overload, so the metadata reads, the rights check and the final call all share one
 * connection. Failures come back through exceptionStr instead of being thrown, and permissionError
 * tells a denied right apart from other failures. Text read from or written to the database passes
 * through _codepageService's fromTadbir and toTadbir conversions.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using TadbirCodePageServices;
using MinoTo;
using BaseServices.Enums;
using BaseServices.Repository.Contract;
using TadbirColumnMetaInfo = MinoTo.LanlafenColumnMetaInfo;
using TadbirColumnFormatType = MinoTo.LanlafenColumnFormatType;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        #region Combo Helpers

        /// <summary>
        /// Turns a stored ID into its display text using the search-type definition row. With no
        /// definition or no source table, the value comes back unchanged. When the ID is numeric
        /// and the value does not parse as a double, the value also comes back unchanged and no
        /// query runs. When no row matches, the result is an empty string.
        /// </summary>
        private string LookupTextInSearchType(SqlConnection openConnection, int searchTypeId, string value, int fpId)
        {
            // Types 23 and 24 are resolved through the row for type 7, so they have no definition
            // row of their own here.
            if (searchTypeId == 23 || searchTypeId == 24) //lookup
                searchTypeId = 7; //service

            var searchType = GetSearchTypeInfo(openConnection, searchTypeId);
            if (searchType != null && !string.IsNullOrEmpty(searchType.SrcTable))
            {
                // The definition decides whether the ID is written as a quoted literal. Unquoted
                // IDs must be numeric, so a value like "abc" is returned as-is rather than being
                // placed bare in the query.
                var quote = searchType.IDNeedsQuote ? "'" : "";
                if ((!searchType.IDNeedsQuote && !double.TryParse(value, out var d)))
                    return value;

                // An empty FPFieldName adds no filter. A field name F with fpId 5 adds " AND F =
                // 5". ExtraCondition is appended as written in the definition row.
                var fp = searchType.FPFieldName == "" ? "" : string.Format(" AND {0} = {1}", searchType.FPFieldName, fpId);
                if (!string.IsNullOrWhiteSpace(searchType.ExtraCondition))
                    fp += " AND " + searchType.ExtraCondition;

                // Only the value passes through EscapeSqlValue. The display field, table, ID field
                // and conditions are inserted exactly as stored in the definition row.
                var sql = "SELECT TOP 1 " + searchType.DisplayFieldName +
                          " FROM " + searchType.SrcTable + " WHERE " + searchType.IDFieldName + " = " + quote + EscapeSqlValue(value) + quote + " " + fp;
                // The loop returns on the first row, so only that row's first column is read and
                // decoded from the Tadbir encoding.
                foreach (DataRow row in GetQueryResults(openConnection, sql))
                    return _codepageService.fromTadbir(row[0].ToString());
                return "";
            }
            else return value;
        }

        /// <summary>
        /// Any error is swallowed and returned as null, the same result as a missing row, so
        /// callers treat a failed read like an undefined search type.
        /// </summary>
        private MinoTo.URSearchType GetSearchTypeInfo(SqlConnection openConnection, int searchTypeId)
        {
            try
            {
                IDbConnection con = openConnection;
                return con.QueryFirstOrDefault<MinoTo.URSearchType>(string.Format("SELECT * FROM __URSearchType__ WHERE Id = {0}", searchTypeId));
            }
            catch { return null; }
        }

        /// <summary>
        /// Doubling single quotes keeps a value inside one quoted SQL literal, for example it's
        /// becomes it''s. A null input stays null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        #endregion

        #region Form Actions

        /// <summary>
        /// On success it returns the columns from the connection overload. When the workspace
        /// lookup fails, or opening or reading throws, it returns null with the reason in
        /// exceptionStr.
        /// </summary>
        public TadbirColumnMetaInfo[] GetReportColumns(int workspaceId, int reportId, out string exceptionStr)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection openConnection = GetConnection(ws))
                {
                    try
                    {
                        openConnection.Open();
                        return GetReportColumns(openConnection, reportId, out exceptionStr);
                    }
                    catch (Exception x)
                    {
                        exceptionStr = x.ToString();
                    }
                }
            }

            // Both the missing-workspace path and the caught-exception path reach this line, so
            // both messages get the same prefix.
            exceptionStr = "ws == null " + exceptionStr;
            return null;
        }

        /// <summary>
        /// The result holds one added leading column at index 0 with FieldNo -1, followed by the
        /// report procedure's stored fields in FieldNo order. It returns null when the report row
        /// cannot be read or when any step throws; in that case the exception text is in
        /// exceptionStr.
        /// </summary>
        public TadbirColumnMetaInfo[] GetReportColumns(SqlConnection openConnection, int reportId, out string exceptionStr)
        {
            exceptionStr = "";

            try
            {
                IDbConnection con = openConnection;

                // The report is tied to its fields through its procedure name (ObjName =
                // ProcName). A field appears only if it has rows in both the field table and the
                // extended-info table with the same DbObjId and FieldName.
                List<TadbirColumnMetaInfo> allCols = new List<TadbirColumnMetaInfo>(con.Query<TadbirColumnMetaInfo>(
                    "SELECT f.FieldName AS [Name],  x.SqlDataType AS [SqlDataType], x.SqlDataSize AS [SqlDataSize], x.ColumnFormat AS [Format],  f.FieldType AS [TadbirDataType], f.FieldLen AS [TadbirFieldLen], f.Decimal1 AS [DecimalCount],  f.FieldNo AS [FieldNo] FROM __UserTablesFields__ f " +
                    " INNER JOIN __URUserTablesFieldsEx__ x ON f.DbObjId = x.DbObjId AND f.FieldName = x.FieldName " +
                    "INNER JOIN __DbObj__ obj ON obj.DbObjId = f.DbObjId " +
                    "INNER JOIN __URReport__ r ON obj.ObjName = r.ProcName " +
                    string.Format("WHERE r.Id = {0} ORDER BY f.FieldNo", reportId)));

                // This replaces exceptionStr, so a null report returns with GetReportInfo's
                // message.
                var reportInfo = GetReportInfo(openConnection, reportId, out exceptionStr);

                if (reportInfo == null)
                    return null;

                // If the report asks for a row-index first column but the procedure already
                // returns a column with that name, the status changes to None on this object. The
                // added column then becomes "*" and the index column is not duplicated.
                if (reportInfo.FirstColStatus == (int)URFirstColStatus.RowIndex)
                {//ردیف
                    //اگرريف موجود باشد
                    if (allCols.Where(i => i.Name == "رديف").FirstOrDefault() != null)
                    {
                        //ريف را ردیف
                        reportInfo.FirstColStatus = (int)URFirstColStatus.None;
                    }
                }

                // Names are converted from the Tadbir encoding only after the check at status 2,
                // because that check compares the raw stored name, and before the leading column,
                // whose name is not stored, is added.
                for (int i = 0; i < allCols.Count; i++)
                    allCols[i].Name = _codepageService.fromTadbir(allCols[i].Name);

                // With RowIndex status the added column is an int with the row-index title and
                // type INTEGER. Otherwise it is a varchar "*" with type STRING. SqlDataSize is 4
                // in both cases, and FieldNo -1 sets it apart from every stored field.
                allCols.Insert(0, new TadbirColumnMetaInfo()
                {
                    Name = reportInfo.FirstColStatus == (int)URFirstColStatus.RowIndex ? "ردیف" : "*",
                    SqlDataType = reportInfo.FirstColStatus == (int)URFirstColStatus.RowIndex ? "int" : "varchar",
                    SqlDataSize = 4,
                    Format = TadbirColumnFormatType.NormalText,
                    TadbirDataType = reportInfo.FirstColStatus == (int)URFirstColStatus.RowIndex ? DbFarType.INTEGER : DbFarType.STRING,
                    DecimalCount = 0,
                    FieldNo = -1,
                });

                return allCols.ToArray();
            }
            catch (Exception x)
            {
                exceptionStr = x.ToString();
            }

            return null;
        }

        /// <summary>
        /// Action queries come back ordered by RunPoint, then Id. Each one then gets its own
        /// parameter query, matched on report, query Id and RunPoint, so n action queries cost n+1
        /// round trips.
        /// </summary>
        private URActionQuery[] GetReportActionQueries(SqlConnection openConnection, int reportId)
        {
            IDbConnection con = openConnection;
            List<URActionQuery> actionQueries = new List<URActionQuery>(con.Query<URActionQuery>(string.Format(
                "SELECT * FROM __URActionQuery__ WHERE ReportId = {0} ORDER BY RunPoint, Id", reportId)));

            for (int i = 0; i < actionQueries.Count; i++)
                actionQueries[i].ActionQueryParams = con.Query<URActionQueryParam>(string.Format(
                    "SELECT * FROM __URActionQueryParam__ WHERE ReportId = {0} AND ActionQueryId = {1} AND RunPoint = {2} ORDER BY Id"
                    , reportId, actionQueries[i].Id, (int)actionQueries[i].RunPoint)).ToArray();

            return actionQueries.ToArray();
        }

        /// <summary>
        /// Returns false for a missing workspace, a connection error, a denied right, a missing
        /// command, or a function result of 0. Callers separate these through permissionError and
        /// exceptionStr.
        /// </summary>
        public bool EvaluateIfElseCommand(int workspaceId, int reportId, int commandId, int userId, string[] paramValues, out bool permissionError, out string exceptionStr)
        {
            permissionError = false;
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection openConnection = GetConnection(ws))
                {
                    try
                    {
                        openConnection.Open();
                        return EvaluateIfElseCommand(workspaceId, openConnection, reportId, commandId, userId, paramValues, out permissionError, out exceptionStr);
                    }
                    catch (Exception x)
                    {
                        exceptionStr = x.ToString();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Loads the command by report and command Id, then checks its right on the same open
        /// connection. Any exception returns false with its text.
        /// </summary>
        public bool VerifyCommandAccessRight(int workspaceId, int reportId, int commandId, int userId, out string exceptionStr)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection openConnection = GetConnection(ws))
                {
                    try
                    {
                        openConnection.Open();

                        IDbConnection cn = openConnection;
                        URCommand command = cn.QueryFirstOrDefault<URCommand>(string.Format(
                            "SELECT * FROM __URCommand__ WHERE ReportId = {0} AND Id = {1}", reportId, commandId));

                        return VerifyCommandAccessRight(workspaceId, openConnection, command, userId, out exceptionStr);
                    }
                    catch (Exception x)
                    {
                        exceptionStr = x.ToString();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// An editor's records may be written by a user who may run a command that opens it.
        /// </summary>
        public bool VerifyEditorAccessRight(int workspaceId, int editorId, int userId, out string exceptionStr)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection openConnection = GetConnection(ws))
                {
                    try
                    {
                        openConnection.Open();

                        IDbConnection cn = openConnection;
                        // This default message survives only when no command opens the editor. If
                        // commands exist but all are denied, each check overwrites exceptionStr,
                        // so the last denial's message is the one returned.
                        exceptionStr = "هیچ فرمانی این ویرایشگر را باز نمی‌کند.";
                        // The editor Id is passed as a Dapper parameter. Commands are tried in the
                        // order the query returns them, and the first one allowed ends the search
                        // with true.
                        foreach (URCommand command in cn.Query<URCommand>("SELECT * FROM __URCommand__ WHERE EditorId = @editorId", new { editorId }))
                            if (VerifyCommandAccessRight(workspaceId, openConnection, command, userId, out exceptionStr))
                                return true;
                    }
                    catch (Exception x)
                    {
                        exceptionStr = x.ToString();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// RightPos 0 means the command needs no right, so it passes at once. Otherwise, a report
        /// with a FormId other than -1 is checked against the system's form rights (SysId, FormId);
        /// a FormId of -1 uses the report-level rights string through UserReport_SEC_GetRight. A
        /// missing report returns false with GetReportInfo's message.
        /// </summary>
        private bool VerifyCommandAccessRight(int workspaceId, SqlConnection openedConnection, URCommand command, int userId, out string exceptionStr)
        {
            exceptionStr = "";

            if (command.RightPos != 0)
            {
                URReport report = GetReportInfo(openedConnection, command.ReportId, out exceptionStr);

                if (report == null)
                    return false;

                if (report.FormId != -1)
                {
                    if (!SEC_GetRight(report.SysId, report.FormId, command.RightPos, userId))
                    {//deny
                        IDbConnection con = openedConnection;
                        string rightName = con.QueryFirstOrDefault<string>(string.Format(
                                    "SELECT Name FROM __URRightName__ WHERE ReportId = {0} AND RightPos = {1}", command.ReportId, command.RightPos));

                        // When no name is stored, the message falls back to a 1-based number, so
                        // RightPos 3 shows as number 4.
                        if (string.IsNullOrEmpty(rightName))
                            rightName = "شماره " + (command.RightPos + 1).ToString();

                        // Decoding happens after the fallback, so the fallback text also goes
                        // through fromTadbir.
                        rightName = _codepageService.fromTadbir(rightName);

                        exceptionStr = "کاربر جاری فاقد دسترسی " + rightName + " است.";
                        return false;
                    }
                }
                else
                {
                    if (!UserReport_SEC_GetRight(workspaceId, command.ReportId, command.RightPos, userId))
                    {//deny
                        // Same denial message as the form-rights branch, built from the same name
                        // lookup.
                        IDbConnection con = openedConnection;
                        string rightName = con.QueryFirstOrDefault<string>(string.Format(
                                    "SELECT Name FROM __URRightName__ WHERE ReportId = {0} AND RightPos = {1}", command.ReportId, command.RightPos));

                        if (string.IsNullOrEmpty(rightName))
                            rightName = "شماره " + (command.RightPos + 1).ToString();

                        rightName = _codepageService.fromTadbir(rightName);

                        exceptionStr = "کاربر جاری فاقد دسترسی " + rightName + " است.";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Applies the same rules as the command overload but takes the report Id and position
        /// directly. VerifySpecialAccessRight calls it after mapping a special right to its
        /// report-specific position.
        /// </summary>
        private bool VerifyCommandAccessRight(int workspaceId, SqlConnection openedConnection, int reportId, int rightPos, int userId, out string exceptionStr)
        {
            exceptionStr = "";

            if (rightPos != 0)
            {
                URReport report = GetReportInfo(openedConnection, reportId, out exceptionStr);

                if (report == null)
                    return false;

                if (report.FormId != -1)
                {
                    if (!SEC_GetRight(report.SysId, report.FormId, rightPos, userId))
                    {//deny
                        IDbConnection con = openedConnection;
                        string rightName = con.QueryFirstOrDefault<string>(string.Format(
                                    "SELECT Name FROM __URRightName__ WHERE ReportId = {0} AND RightPos = {1}", reportId, rightPos));

                        // Same 1-based fallback: position 0 never gets here, and position 5 shows
                        // as number 6.
                        if (string.IsNullOrEmpty(rightName))
                            rightName = "شماره " + (rightPos + 1).ToString();

                        rightName = _codepageService.fromTadbir(rightName);

                        exceptionStr = "کاربر جاری فاقد دسترسی " + rightName + " است.";
                        return false;
                    }
                }
                else
                {
                    if (!UserReport_SEC_GetRight(workspaceId, reportId, rightPos, userId))
                    {//deny
                        IDbConnection con = openedConnection;
                        string rightName = con.QueryFirstOrDefault<string>(string.Format(
                                    "SELECT Name FROM __URRightName__ WHERE ReportId = {0} AND RightPos = {1}", reportId, rightPos));

                        if (string.IsNullOrEmpty(rightName))
                            rightName = "شماره " + (rightPos + 1).ToString();

                        rightName = _codepageService.fromTadbir(rightName);

                        exceptionStr = "کاربر جاری فاقد دسترسی " + rightName + " است.";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Admins pass before any workspace lookup or connection. For other users, the special
        /// right is first mapped to its position for this report and then checked; a mapped
        /// position of 0 passes as needing no right.
        /// </summary>
        public bool VerifySpecialAccessRight(int workspaceId, int reportId, AccessRightPos rightPos, int userId, out string exceptionStr)
        {
            exceptionStr = "";

            if (IsAdmin(userId))//ادمین
                return true;

            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection openConnection = GetConnection(ws))
                {
                    try
                    {
                        openConnection.Open();
                        var specialRightPos = GetSpecialAccessRightPosition(openConnection, reportId, userId, rightPos);
                        return VerifyCommandAccessRight(workspaceId, openConnection, reportId, specialRightPos, userId, out exceptionStr);
                    }
                    catch (Exception x)
                    {
                        exceptionStr = x.ToString();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns -1 when opening or querying throws, and the enum's own value when no workspace
        /// is found.
        /// </summary>
        public int GetSpecialAccessRightPosition(int workspaceId, int reportId, int userId, AccessRightPos rightPos, out string exceptionStr)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection openConnection = GetConnection(ws))
                {
                    try
                    {
                        openConnection.Open();
                        return GetSpecialAccessRightPosition(openConnection, reportId, userId, rightPos);
                    }
                    catch (Exception x)
                    {
                        exceptionStr = x.ToString();
                        return -1;
                    }
                }
            }

            return (int)rightPos;
        }

        /// <summary>
        /// Only search, print and filter are remapped. Each is looked up in the report's right
        /// names by a fixed name for that action, encoded with toTadbir because names in that table
        /// are stored in the Tadbir encoding. Every other enum value is returned as its int.
        /// </summary>
        private int GetSpecialAccessRightPosition(SqlConnection openedConnection, int reportId, int userId, AccessRightPos rightPos)
        {
            if (rightPos == AccessRightPos.PBAR_SEARCH || rightPos == AccessRightPos.PBAR_PRINT || rightPos == AccessRightPos.PBAR_FILTER)
            {
                var name = rightPos == AccessRightPos.PBAR_PRINT ? "چاپ" :
                           rightPos == AccessRightPos.PBAR_SEARCH ? "جستجو" :
                           "فیلتر";

                name = _codepageService.toTadbir(name);

                IDbConnection cn = openedConnection;

                var res = cn.QueryFirstOrDefault<int>(
                    string.Format("SELECT RightPos FROM __URRightName__ WHERE  ReportId = {0} AND Name = '{1}'", reportId, name));

                if (res != null)
                {
                    // QueryFirstOrDefault<int> yields 0 when no row matches, so 0 falls back to
                    // the enum value. A stored RightPos of 0 is handled the same way.
                    return res == default(int) ? (int)rightPos : res;
                }
            }

            return (int)rightPos;
        }
        #endregion

        /// <summary>
        ///  نادیده گرفتن دسترسی های اکسس  و سیک
        /// </summary>
        public bool UserReport_SEC_GetRight(int workspaceId, int reportId, int position, int userId)
        {
            // Admins are granted every position without reading the rights table.
            if (IsAdmin(userId))
                return true;

            var groupId = GetGroupIdHavingUser(userId);
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out string errorMessage);

            if (ws != null)
            {
                using (SqlConnection openConnection = GetConnection(ws))
                {
                    try
                    {
                        openConnection.Open();

                        IDbConnection con = openConnection;
                        // Rights is read per user group and report. Each character is one
                        // position's flag, and only '1' grants.
                        var val = con.QueryFirstOrDefault<string>(string.Format(
                            "SELECT Rights FROM __URReportAccess__ WHERE GroupId = {0} AND ReportId = {1}", groupId, reportId));

                        // Example: with Rights "0110", position 2 reads '1' and grants, position 0
                        // reads '0' and denies, and position 4 lies past the end and falls through
                        // to false.
                        if (val != null && position < val.Length)
                            return val[position] == '1';

                    }
                    catch
                    { }
                }
            }
            // False covers a missing workspace, no rights row, a position outside the string, and
            // any swallowed error.
            return false;
        }

        #region Action Queries
        /// <summary>
        /// Loads the command, checks its right, then calls the scalar function in IfElseFunc with
        /// every value as a quoted string. Values ["5","x"] give SELECT dbo.F('5', 'x'); an empty
        /// array gives SELECT dbo.F(). A nonzero result means true.
        /// </summary>
        private bool EvaluateIfElseCommand(int workspaceId, SqlConnection openedConnection, int reportId, int commandId, int userId, string[] paramValues, out bool permissionError, out string exceptionStr)
        {
            permissionError = false;
            exceptionStr = "";

            IDbConnection con = openedConnection;
            URCommand command = con.QueryFirstOrDefault<URCommand>(string.Format(
                "SELECT * FROM __URCommand__ WHERE ReportId = {0} AND Id = {1}", reportId, commandId));

            if (command == null)
            {
                exceptionStr = "EvaluateIfElseCommand : command == null";
                return false;
            }

            if (!VerifyCommandAccessRight(workspaceId, openedConnection, command, userId, out exceptionStr))
            {
                permissionError = true;
                return false;
            }

            var sql = "SELECT dbo." + command.IfElseFunc + "(";
            // All values except the last get a trailing comma. The last is added separately, so
            // the list never ends with a comma.
            for (int i = 0; i < paramValues.Length - 1; i++)
                sql += "'" + EscapeSqlValue(paramValues[i]) + "', ";
            if (paramValues.Length > 0)
                sql += "'" + EscapeSqlValue(paramValues[paramValues.Length - 1]) + "'";
            sql += ")";

            try
            {
                // If no row comes back, the default 0 reads as false.
                int res = con.QueryFirstOrDefault<int>(sql);
                return res != 0;
            }
            catch (Exception x)
            {
                // The failing SQL text is included so the generated call can be inspected.
                exceptionStr = "sql: " + sql + " " + Environment.NewLine + " exception: " + x.ToString();
                return false;
            }
        }

        /// <summary>
        /// Returns null on any failure and also when the function itself returns NULL; only
        /// exceptionStr and permissionError tell those cases apart.
        /// </summary>
        public string EvaluateSetParamValueCommand(int workspaceId, int reportId, int commandId, int userId, string[] paramValues, out bool permissionError, out string exceptionStr)
        {
            permissionError = false;
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection openConnection = GetConnection(ws))
                {
                    try
                    {
                        openConnection.Open();
                        return EvaluateSetParamValueCommand(workspaceId, openConnection, reportId, commandId, userId, paramValues, out permissionError, out exceptionStr);
                    }
                    catch (Exception x)
                    {
                        exceptionStr = x.ToString();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Works like the if-else evaluation but calls ParaValFunc and returns its text. Each value
        /// is formatted by the SysDataType of the argument at the same position, with arguments
        /// ordered by Id. With fewer arguments than values, the indexing throws; the catch below
        /// turns that into null with the partial SQL.
        /// </summary>
        private string EvaluateSetParamValueCommand(int workspaceId, SqlConnection openedConnection, int reportId, int commandId, int userId, string[] paramValues, out bool permissionError, out string exceptionStr)
        {
            permissionError = false;
            exceptionStr = "";

            IDbConnection con = openedConnection;

            URCommand command = con.QueryFirstOrDefault<URCommand>(string.Format(
                "SELECT * FROM __URCommand__ WHERE ReportId = {0} AND Id = {1}", reportId, commandId));

            if (command == null)
            {
                exceptionStr = "EvaluateSetParamValueCommand : command == null";
                return null;
            }

            if (!VerifyCommandAccessRight(workspaceId, openedConnection, command, userId, out exceptionStr))
            {
                permissionError = true;
                return null;
            }

            // The SQL is started outside the try so the catch can report however much of it was
            // built.
            var sql = "SELECT dbo." + command.ParaValFunc + "(";
            try
            {
                URArgument[] arguments = con.Query<URArgument>(string.Format(
                    "SELECT * FROM __URArgument__ WHERE CommandId = {0} AND ReportId = {1} ORDER BY Id", commandId, reportId)).ToArray();

                for (int i = 0; i < paramValues.Length - 1; i++)
                    sql += "'" + EscapeSqlValue(FormatValueToSql(paramValues[i], arguments[i].SysDataType)) + "', ";

                if (paramValues.Length > 0)
                {
                    var lastIndex = paramValues.Length - 1;
                    sql += "'" + EscapeSqlValue(FormatValueToSql(paramValues[lastIndex], arguments[lastIndex].SysDataType)) + "'";
                }
                sql += ")";

                return con.QueryFirstOrDefault<string>(sql);
            }
            catch (Exception x)
            {
                exceptionStr = "sql: " + sql + " " + Environment.NewLine + "exception: " + x.ToString();
                return null;
            }
        }

        public string[] ExecuteDeleteCommand(int workspaceId, int reportId, int commandId, int userId, string[] cmdParamValues, string[] reportParamValues, string[] currentRowValues, bool onlyValidate, out bool permissionError, out string exceptionStr)
        {
            permissionError = false;
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection openConnection = GetConnection(ws))
                {
                    try
                    {
                        openConnection.Open();
                        return ExecuteDeleteCommand(workspaceId, openConnection, reportId, commandId, userId, cmdParamValues, reportParamValues, currentRowValues, onlyValidate, out permissionError, out exceptionStr);
                    }
                    catch (Exception x)
                    {
                        exceptionStr = x.ToString();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Order: load the command, check its right, load its arguments, convert the values, run
        /// validators, then delete. It returns null on failure, a non-empty array of validator
        /// messages when validation fails, and an empty array when validation passes with
        /// onlyValidate set or when the delete succeeds.
        /// </summary>
        private string[] ExecuteDeleteCommand(int workspaceId, SqlConnection openedConnection, int reportId, int commandId, int userId, string[] cmdParamValues, string[] reportParamValues, string[] currentRowValues, bool onlyValidate, out bool permissionError, out string exceptionStr)
        {
            permissionError = false;
            exceptionStr = "";

            IDbConnection con = openedConnection;

            URCommand command = con.QueryFirstOrDefault<URCommand>(string.Format(
                "SELECT * FROM __URCommand__ WHERE ReportId = {0} AND Id = {1}", reportId, commandId));

            if (command == null)
            {
                exceptionStr = "ExecuteDeleteCommand : command == null";
                return null;
            }

            if (!VerifyCommandAccessRight(workspaceId, openedConnection, command, userId, out exceptionStr))
            {
                permissionError = true;
                return null;
            }

            URArgument[] arguments = con.Query<URArgument>(string.Format(
                "SELECT * FROM __URArgument__ WHERE ReportId = {0} AND CommandId = {1} ORDER BY Id", reportId, command.Id)).ToArray();

            // A count mismatch only sets exceptionStr. The method keeps going, and the later steps
            // index both arrays by the same position.
            if (cmdParamValues.Length != arguments.Length)
            {
                exceptionStr = string.Format("ExecuteDeleteCommand : cmdParamValues.Count ({0}) != arguments.Length ({1})", cmdParamValues.Length, arguments.Length);
            }

            var argValues_List = new List<string>();
            int i;

            for (i = 0; i < cmdParamValues.Length; i++)
            {
                var sqlValue = cmdParamValues[i];

                // Datetime values are parsed and reduced to yyyy-MM-dd, dropping any time part. A
                // value that does not parse throws out of this method, and the public wrapper
                // catches it.
                if (arguments[i].SysDataType == "datetime")
                {
                    sqlValue = DateTime.Parse(sqlValue).ToString("yyyy-MM-dd");
                }

                argValues_List.Add(sqlValue);
            }

            //Validators
            var validationErrors = new List<string>();
            // Validators run in ExOrder, with Id breaking ties.
            URCmdValidator[] validators = con.Query<URCmdValidator>(string.Format("SELECT * FROM __URCmdValidator__ WHERE ReportId = {0} AND CommandId = {1} ORDER BY ExOrder, Id"
                , reportId, commandId)).ToArray();

            foreach (URCmdValidator validator in validators)
            {
                URCmdValidatorParam[] validatorParams = con.Query<URCmdValidatorParam>(string.Format(
                    "SELECT * FROM __URCmdValidatorParam__ WHERE ReportId = {0} AND CommandId = {1} AND ValidatorId = {2} ORDER BY Id",
                    reportId, commandId, validator.Id)).ToArray();

                var funcCall = "SELECT dbo." + validator.FuncName + "(";
                for (i = 0; i < validatorParams.Length - 1; i++)
                {
                    var constVal = validatorParams[i].ConstValue;
                    // Each validator argument defaults to its ConstValue. ActionValues takes the
                    // current row's value at SourceIndex, and ReportParameter takes the report
                    // parameter at SourceIndex; with SourceIndex 2 and ActionValues,
                    // currentRowValues[2] is used.
                    switch (validatorParams[i].ValueSource)
                    {
                        case URValueSourceType.ActionValues:
                            constVal = currentRowValues[validatorParams[i].SourceIndex];
                            break;
                        case URValueSourceType.ReportParameter:
                            constVal = reportParamValues[validatorParams[i].SourceIndex];
                            break;
                    }

                    funcCall += "'" + EscapeSqlValue(constVal) + "', ";
                }

                // The last parameter follows the same source rules and is added without a trailing
                // comma.
                if (validatorParams.Length > 0)
                {
                    var constVal = validatorParams[validatorParams.Length - 1].ConstValue;
                    switch (validatorParams[validatorParams.Length - 1].ValueSource)
                    {
                        case URValueSourceType.ActionValues:
                            constVal = currentRowValues[validatorParams[validatorParams.Length - 1].SourceIndex];
                            break;
                        case URValueSourceType.ReportParameter:
                            constVal = reportParamValues[validatorParams[validatorParams.Length - 1].SourceIndex];
                            break;
                    }

                    funcCall += "'" + EscapeSqlValue(constVal) + "'";
                }
                funcCall += ")";

                // A validator fails by returning non-empty text, and null or empty means it
                // passed. Messages are decoded and collected. VBreaker stops the remaining
                // validators only after its own validator fails.
                var validationResult = con.QueryFirstOrDefault<string>(funcCall);
                if (!string.IsNullOrEmpty(validationResult))
                {
                    validationResult = _codepageService.fromTadbir(validationResult);
                    validationErrors.Add(validationResult);
                    if (validator.VBreaker)
                        break;
                }
            }

            // Any validation message skips the delete completely.
            if (validationErrors.Count > 0)
            {
                return validationErrors.ToArray();
            }

            // A validate-only call returns the same empty array as a successful delete.
            if (onlyValidate)
                return new string[0];

            var sql = "";
            // Builds the procedure's argument list in argument order, each value quoted. Two
            // arguments with values 7 and A give '7', 'A'.
            for (i = 0; i < arguments.Length; i++)
            {
                URArgument argument = arguments[i];

                sql += "'" + EscapeSqlValue(argValues_List[i]) + "'";

                if (i != arguments.Length - 1)
                    sql += ", ";
            }

            var currDelProcSql = "EXEC [dbo].[" + command.DelProcName + "] " + sql;
            // With no delete procedure, a DELETE is generated on the command's user table. The
            // fields with PKey == 1, ordered by Id, are paired with argument values by position;
            // keys K1, K2 and values 7, A give DELETE FROM [T] WHERE [K1] = '7' AND [K2] = 'A'.
            if (string.IsNullOrEmpty(command.DelProcName))
            {
                // A missing table returns null, with the reason from the table lookup left in
                // exceptionStr.
                UserObj table = GetUserTableInformation(openedConnection, command.TableId, out exceptionStr);
                if (table == null)
                    return null;

                UserTblFld[] fields = con.Query<UserTblFld>(string.Format(
                    "SELECT * FROM __UserTblFld__ WHERE ObjId = {0} ORDER BY Id", command.TableId)).ToArray();

                currDelProcSql = "DELETE FROM [" + table.Name + "] WHERE ";
                List<UserTblFld> pkeyFields = fields.Where(f => f.PKey == 1).ToList();
                for (i = 0; i < pkeyFields.Count; i++)
                {
                    if (i > 0)
                        currDelProcSql += " AND ";

                    currDelProcSql += "[" + pkeyFields[i].Name + "] = '" + EscapeSqlValue(argValues_List[i]) + "'";
                }
            }

            try
            {
                using (SqlCommand cmd = new SqlCommand(currDelProcSql, openedConnection))
                {
                    // The delete is given 30 seconds before the command times out.
                    cmd.CommandTimeout = 30;
                    cmd.ExecuteNonQuery();

                    return new string[0];
                }
            }
            catch (Exception x)
            {
                exceptionStr = "sql: " + currDelProcSql + Environment.NewLine + "exception: " + x.ToString();
                return null;
            }
        }

        /// <summary>
        /// Looks up the workspace, opens a connection and passes the command, report and
        /// current-row values to the connection overload. It returns null with exceptionStr when
        /// the workspace is missing or any step throws.
        /// </summary>
        public string[] ExecuteActionQueryCommand(int workspaceId, int reportId, int commandId, int userId, string[] cmdParamValues, string[] reportParamValues, string[] currentRowValues, out bool permissionError, out string exceptionStr)
        {
            permissionError = false;
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out exceptionStr);

            if (ws != null)
            {
                using (SqlConnection openConnection = GetConnection(ws))
                {
                    try
                    {
                        openConnection.Open();
                        return ExecuteActionQueryCommand(workspaceId, openConnection, reportId, commandId, userId, cmdParamValues, reportParamValues, currentRowValues, out permissionError, out exceptionStr);
                    }
                    catch (Exception x)
                    {
                        exceptionStr = x.ToString();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Float values have their commas removed, so "1,234.5" becomes "1234.5". Datetime values
        /// are parsed and written as yyyy-MM-dd. Every other type is returned unchanged.
        /// </summary>
        private string FormatValueToSql(string value, string SysDataType)
        {
            if (SysDataType == "float")
            {
                value = value.Replace(",", "");
            }
            else if (SysDataType == "datetime")
            {
                value = DateTime.Parse(value).ToString("yyyy-MM-dd");
            }
            return value;
        }
        #endregion
    }
}
