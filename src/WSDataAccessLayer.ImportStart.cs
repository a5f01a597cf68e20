/*
 * Starts a file import for a stored project. The request is checked immediately, the actual work
 * runs later on a background queue, and progress and outcome are recorded on a session row. The
 * caller gets the new session id right away and follows the import through that row. The
 * background job runs four stages in order on the workspace database, with progress reported in
 * quarters: pre-transfer scripts (0–25), copying each row of an Excel sheet or text file into the
 * project's intermediate table (25–50), validation scripts (50–75) and final scripts (75–100).
 * Before each step it reads back the session status and stops as Canceled when a cancel has been
 * requested.
 */
using BaseServices.ExportImport;
using BaseServices.LanlafenImport.Models;
using ClosedXML.Excel;
using CodePageServices;
using Dapper;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using MinoTo;

namespace BaseServices
{
    public partial class WSDataAccessLayer
    {
        /// <summary>
        /// Returns the new session id with an empty exception string once the job is queued, or 0
        /// with error text when a check fails or an exception occurs before queuing. Errors inside
        /// the background job never reach this result; they only appear on the session row.
        /// sheetIndex is zero-based, rowLimit 0 means no limit, and paramValues must match
        /// project.Parameters one to one by position.
        /// </summary>
        public async Task<LanlafenServiceResult<int>> StartImportingFileAsync(int projectId,
                                                                            string orgFileName,
                                                                            string fileName,
                                                                            int workspaceId,
                                                                            int fpId,
                                                                            int userId,
                                                                            int sheetIndex,
                                                                            int skipRows,
                                                                            int rowLimit,
                                                                            bool log,
                                                                            string[] paramValues)
        {
            try
            {
                /////// چک کردن در دسترس بودن پروژه
                var r = await GetImportProjectAsync(projectId);
                // A lookup error and a missing project are reported separately, and both return 0
                // with no session created.
                if (!string.IsNullOrEmpty(r.ExceptionString))
                    return new LanlafenServiceResult<int>(0, r.ExceptionString);
                if (r.Result == null)
                    return new LanlafenServiceResult<int>
                        (
                            0,
                            string.Format("پروژه‌ای با شناسهٔ {0} یافت نشد.", projectId)
                        );
                var project = r.Result;

                // Values are matched to parameters by position, so the counts must be equal. For
                // example, a project with 3 parameters and 2 supplied values is rejected here,
                // before any session exists.
                if (paramValues.Length != project.Parameters.Length)
                    return new LanlafenServiceResult<int>
                        (
                            0,
                            string.Format("تعداد پارامترهای کاربر {0} است در حالی که تعداد مقادیر ورودی {1} است.", project.Parameters.Length, paramValues.Length)
                        );

                /////// چک کردن در دسترس بودن کسری
                var workspaces = GetUserAccessibleWorkspaces(userId, project.Payroll, out string exceptionStr);
                // The workspace must be one the user may access for the project's payroll flag. A
                // lookup error is returned as is.
                if (!string.IsNullOrEmpty(exceptionStr))
                    return new LanlafenServiceResult<int>(0, exceptionStr);
                if (!workspaces.Any(w => w.Id == workspaceId))
                    return new LanlafenServiceResult<int>
                        (
                            0,
                            string.Format("شناسهٔ شرکت ({0}) نامعتبر است یا کاربر جاری به شرکت انتخاب شده دسترسی ندارد.", workspaceId)
                        );

                /////// چک کردن در دسترس بودن سال مالی
                var fPeriods = GetUserAccessibleFiscalPeriods(workspaceId, userId);
                // A null list means the period lookup failed. An empty list falls through to the
                // Any check below and is reported as an invalid or inaccessible period.
                if (fPeriods == null)
                    return new LanlafenServiceResult<int>
                        (
                            0,
                            "خطا در استخراج فهرست دوره‌های مالی"
                        );
                if (!fPeriods.Any(f => f.Id == fpId))
                    return new LanlafenServiceResult<int>
                        (
                            0,
                            string.Format("شناسهٔ دورهٔ مالی ({0}) نامعتبر است یا کاربر جاری به دورهٔ مالی انتخاب شده دسترسی ندارد.", fpId)
                        );

                /////// استخراج نام کاربر
                Enroll userOrGroup = GetUserOrGroupInfo(userId);
                // The user or group name is stored on the session, so missing user info stops the
                // request.
                if (userOrGroup == null)
                    return new LanlafenServiceResult<int>
                        (
                            0,
                            "خطا در استخراج اطلاعات کاربر"
                        );

                //// ایجاد سطر جدید در جدول تاریخچه انتقال
                var r1 = await NewSession(project, orgFileName, userId, userOrGroup.ugName, workspaces.Single(w => w.Id == workspaceId), fPeriods.Single(f => f.Id == fpId), log, sheetIndex + 1, skipRows, rowLimit);
                if (!string.IsNullOrEmpty(r1.ExceptionString))
                    return new LanlafenServiceResult<int>(0, r1.ExceptionString);
                // The session row is created before queuing, so it already exists for status reads
                // as soon as its id is returned. The sheet number is passed one-based (sheetIndex
                // + 1).
                var session = r1.Result;

                int sessionId = session.Id;

                // The queued delegate captures project, session, paramValues and the other
                // arguments, and it runs after this method has returned. The file at fileName must
                // therefore stay in place until the job deletes it in its finally block. The token
                // is not consulted; cancellation works only through the session status.
                _backgroundTaskQueue.QueueBackgroundWorkItem(async token =>
                {
                    try
                    {
                        #region Create Background Task

                        // SqlMapper.Settings.CommandTimeout is Dapper's static setting. Setting it
                        // to 0 removes the command timeout for every Dapper call in the process
                        // that does not pass its own timeout, not only for this job.
                        SqlMapper.Settings.CommandTimeout = 0;

                        WorkSpace targetSpace = await GetWorkspaceAsync(workspaceId, project.Payroll);

                        // Two connections stay open for the whole job: connection runs project SQL
                        // and row inserts on the target workspace, and sysConnection writes
                        // parameter values, logs and validation findings to the system database.
                        // Both are disposed before the final Succeeded update.
                        using (SqlConnection connection = GetConnection(targetSpace, false))
                        {
                            using (SqlConnection sysConnection = SysConnection)
                            {

                                await connection.OpenAsync();
                                await sysConnection.OpenAsync();

                                #region Update operation progress

                                IDbConnection dapper = connection;
                                IDbConnection dapperSys = sysConnection;
                                // scriptLogId numbers this session's __TWIScriptLog__ rows. It
                                // advances only after a script succeeds, so a failed script's log
                                // row takes the id it would have had, and the job then ends.
                                int scriptLogId = 1;
                                // progressPart is the base percentage of the current stage: 0, 25,
                                // 50 or 75. Each stage adds up to 25 on top of it.
                                var progressPart = 0.0;

                                // UpdateTWSession returns the stored session, and its Status is
                                // how a cancel request from outside is seen. The same
                                // check-then-mark-Canceled pattern comes before every step below,
                                // and a canceled session always ends at progress 100 with stage
                                // None.
                                var r11 = await UpdateTWSession(session.Id, progressPart, "بررسی اسکریپت‌های پیش از اجرا", TWISessionStage.None, TWISessionStatus.Running, "");
                                if (r11.Result.Status == TWISessionStatus.Canceling)
                                {
                                    await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Canceled, "");
                                    return;
                                }

                                #endregion

                                #region Process PreTransfer Scripts

                                //// اجرای اسکریپت‌های پیش از اجرا
                                var preScripts = project.Scripts
                                                        .Where(s => s.ScriptType == TWIScriptType.PreTransfer)
                                                        .OrderBy(s => s.ScriptOrder)
                                                        .ToList();
                                // The script count is reported before any script runs, so a cancel
                                // can still take effect before the first one executes.
                                var r12 = await UpdateTWSession(session.Id, progressPart, $"تعداد اسکریپت‌ها: {preScripts.Count}", TWISessionStage.None, TWISessionStatus.Running, "");
                                if (r12.Result.Status == TWISessionStatus.Canceling)
                                {
                                    await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Canceled, "");
                                    return;
                                }

                                // dicParamValues collects every value for the session record:
                                // three built-in values first, then the user parameters by name.
                                // builtInParamValues is copied before the user values are added,
                                // because built-ins are spliced into the SQL text while user
                                // values go to the database as real parameters through
                                // scriptParams.
                                Dictionary<string, string> dicParamValues = new Dictionary<string, string>();
                                dicParamValues.Add("@pLanlafenFPId", fpId.ToString());
                                dicParamValues.Add("@pLanlafenUserId", userId.ToString());
                                dicParamValues.Add("@pSessionId", session.Id.ToString());
                                Dictionary<string, string> builtInParamValues = new Dictionary<string, string>(dicParamValues);
                                DynamicParameters scriptParams = new DynamicParameters();
                                // Parameter i takes paramValues[i]. If a user parameter name
                                // repeats another name or equals a built-in key, Dictionary.Add
                                // throws, and the outer catch marks the session Failed.
                                for (int i = 0; i < project.Parameters.Length; i++)
                                {
                                    dicParamValues.Add(project.Parameters[i].Name, paramValues[i]);
                                    scriptParams.Add(project.Parameters[i].Name, paramValues[i]);
                                }
                                int paramValueId = 1;
                                // Every value, built-in and user, is stored in
                                // __TWISessionParameterValue__ with Ids 1, 2, 3… in the
                                // dictionary's enumeration order. This happens whether or not
                                // logging is on.
                                foreach (var kv in dicParamValues)
                                {
                                    await dapperSys.ExecuteAsync
                                        (
                                            "INSERT INTO __TWISessionParameterValue__ ( " +
                                                    "[ProjectId], " +                               // ProjectId
                                                    "[SessionId], " +                               // SessionId
                                                    "[Id], " +                                      // Id
                                                    "[ParameterName], " +                           // ParameterName
                                                    "[ParameterValue]" +                            // ParameterValue
                                                ") VALUES (" + Environment.NewLine +
                                                    $"{project.Id}, {Environment.NewLine}" +   // ProjectId
                                                    $"{session.Id}, {Environment.NewLine}" +   // SessionId
                                                    $"{paramValueId}, {Environment.NewLine}" +   // Id
                                                    $"@ParameterName, {Environment.NewLine}" +           // ParameterName
                                                    "@ParameterValue" + Environment.NewLine +          // ParameterValue
                                                ")",
                                            new { ParameterName = kv.Key, ParameterValue = kv.Value }
                                         );
                                    paramValueId += 1;
                                }
                                // scriptNumber is a double, so the progress expression divides in
                                // floating point instead of truncating.
                                var scriptNumber = 0.0;
                                foreach (var s in preScripts)
                                {
                                    var script = s;
                                    var sql = script.SQL;
                                    // Removes batch separators from the script. The text is split
                                    // on CR and LF with empty lines dropped, lines equal to GO in
                                    // any case are skipped, and the remaining lines are rejoined
                                    // with Environment.NewLine. A line holding anything besides
                                    // GO, even surrounding spaces, is kept, and the whole result
                                    // is sent as a single command.
                                    var sqlLines = sql.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                    sql = "";
                                    foreach (var l in sqlLines)
                                    {
                                        if (l.ToUpper() != "GO")
                                        {
                                            sql += l;
                                            sql += Environment.NewLine;
                                        }
                                    }
                                    // Built-ins are substituted as plain text wherever they occur.
                                    // For example, with session 42, WHERE SessionId = @pSessionId
                                    // becomes WHERE SessionId = 42.
                                    foreach (var kv in builtInParamValues)
                                    {
                                        sql = sql.Replace(kv.Key, kv.Value);
                                    }

                                    // Progress reported before each pre-transfer script: with 4
                                    // scripts the values are 0, 6.25, 12.5 and 18.75. An empty
                                    // list skips the loop, so Count is never a zero divisor here.
                                    var r13 = await UpdateTWSession(session.Id, progressPart + scriptNumber * 25 / preScripts.Count, (_ScriptTypeDesc(script.ScriptType) + ": " + script.Description), TWISessionStage.PreTransfer, TWISessionStatus.Running, "");
                                    if (r13.Result.Status == TWISessionStatus.Canceling)
                                    {
                                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Canceled, "");
                                        return;
                                    }

                                    // The counter is raised before the script runs, so the
                                    // progress shown for the next script already counts this one.
                                    scriptNumber++;
                                    var tStart = DateTime.Now;
                                    try
                                    {
                                        // scriptParams carries only the user parameters. res is
                                        // the affected-row count Dapper returns, and it is stored
                                        // as the log Result.
                                        var res = await dapper.ExecuteAsync(sql, scriptParams);
                                        if (log)
                                        {
                                            // The success log row keeps both the script as stored
                                            // (UnprocessedSQL) and the text actually run, along
                                            // with all parameter values as JSON and start/end
                                            // times written as en-US formatted strings.
                                            await dapperSys.ExecuteAsync
                                                (
                                                    "INSERT INTO __TWIScriptLog__ ( " +
                                                        "[ProjectId], " +               // ProjectId
                                                        "[SessionId], " +               // SessionId
                                                        "[Id], " +                      // Id
                                                        "[ScriptId], " +                // ScriptId
                                                        "[ScriptDesc], " +              // ScriptDesc
                                                        "[UnprocessedSQL], " +          // UnprocessedSQL
                                                        "[ParamValues], " +             // ParamValues
                                                        "[SQL], " +                     // SQL
                                                        "[StartTime], " +               // StartTime
                                                        "[EndTime], " +                 // EndTime
                                                        "[Milliseconds], " +            // Milliseconds
                                                        "[Result], " +                  // Result
                                                        "[Exception]" +                 // Exception
                                                        ") VALUES (" + Environment.NewLine +
                                                        $"{project.Id}, {Environment.NewLine}" +   // ProjectId
                                                        $"{session.Id}, {Environment.NewLine}" +   // SessionId
                                                        $"{scriptLogId}, {Environment.NewLine}" +   // Id
                                                        $"{script.Id}, {Environment.NewLine}" +   // ScriptId
                                                        $"N'{_ScriptTypeDesc(script.ScriptType)}: {script.Description}', {Environment.NewLine}" +          // ScriptDesc
                                                        $"@UnprocessedSQL, {Environment.NewLine}" +          // UnprocessedSQL
                                                        $"@ParamValues, {Environment.NewLine}" +          // ParamValues
                                                        $"@Sql, {Environment.NewLine}" +          // SQL
                                                        $"'{tStart.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // StartTime
                                                        $"'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // EndTime
                                                        $"{(int)(DateTime.Now - tStart).TotalMilliseconds}, {Environment.NewLine}" +          // Milliseconds
                                                        $"{res}, {Environment.NewLine}" +          // Result
                                                        "N'' -- Exception" + Environment.NewLine +          // Exception
                                                    ")",
                                                    new { UnprocessedSQL = script.SQL, ParamValues = JsonConvert.SerializeObject(dicParamValues), SQL = sql }
                                                );
                                        }
                                    }
                                    catch (Exception scriptExp)
                                    {
                                        // A failing pre-transfer script is logged, when logging is
                                        // on, with Result 0 and the exception text. The session is
                                        // then marked Failed and the job stops, so later scripts
                                        // and stages do not run.
                                        if (log)
                                        {
                                            await dapperSys.ExecuteAsync
                                                (
                                                    "INSERT INTO __TWIScriptLog__ ( " +
                                                        "[ProjectId], " +               // ProjectId
                                                        "[SessionId], " +               // SessionId
                                                        "[Id], " +                      // Id
                                                        "[ScriptId], " +                // ScriptId
                                                        "[ScriptDesc], " +              // ScriptDesc
                                                        "[UnprocessedSQL], " +          // UnprocessedSQL
                                                        "[ParamValues], " +             // ParamValues
                                                        "[SQL], " +                     // SQL
                                                        "[StartTime], " +               // StartTime
                                                        "[EndTime], " +                 // EndTime
                                                        "[Milliseconds], " +            // Milliseconds
                                                        "[Result], " +                  // Result
                                                        "[Exception]" +                 // Exception
                                                        ") VALUES (" + Environment.NewLine +
                                                        $"{project.Id}, {Environment.NewLine}" +   // ProjectId
                                                        $"{session.Id}, {Environment.NewLine}" +   // SessionId
                                                        $"{scriptLogId}, {Environment.NewLine}" +   // Id
                                                        $"{script.Id}, {Environment.NewLine}" +   // ScriptId
                                                        $"N'{_ScriptTypeDesc(script.ScriptType)}: {script.Description}', {Environment.NewLine}" +          // ScriptDesc
                                                        $"@UnprocessedSQL, {Environment.NewLine}" +          // UnprocessedSQL
                                                        $"@ParamValues, {Environment.NewLine}" +          // ParamValues
                                                        $"@Sql, {Environment.NewLine}" +          // SQL
                                                        $"'{tStart.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // StartTime
                                                        $"'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // EndTime
                                                        $"{(int)(DateTime.Now - tStart).TotalMilliseconds}, {Environment.NewLine}" +          // Milliseconds
                                                        $"0, {Environment.NewLine}" +          // Result
                                                        "@Exception -- Exception" + Environment.NewLine +          // Exception
                                                    ")",
                                                    new { UnprocessedSQL = script.SQL, ParamValues = JsonConvert.SerializeObject(dicParamValues), SQL = sql, Exception = scriptExp.ToString() }
                                                );
                                        }
                                        // The stored failure text is the full exception, including
                                        // its stack trace.
                                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Failed, scriptExp.ToString());
                                        return;
                                    }
                                    scriptLogId += 1;
                                }

                                #endregion

                                #region Transfer Excel data

                                // The file-copy stage covers 25 to 50 percent.
                                progressPart = 25;
                                /////// مرحله انتقال اکسل
                                var r2 = await UpdateTWSession(session.Id, progressPart, "انتقال اطلاعات از فایل به جدول میانی", TWISessionStage.ImportFromFile, TWISessionStatus.Running, "");
                                if (r2.Result.Status == TWISessionStatus.Canceling)
                                {
                                    await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Canceled, "");
                                    return;
                                }

                                /////// استخراج اطلاعات برگهٔ اکسل
                                var wb = project.SourceType == TWISourceType.ExcelFile ? new XLWorkbook(fileName) : null;
                                // Only Excel sources open a workbook. For text sources wb, wss and
                                // ws stay null, and the row data comes from textInputColumns
                                // instead.
                                var wss = project.SourceType == TWISourceType.ExcelFile ? wb.Worksheets.ToArray() : null;
                                // sheetIndex is zero-based: a workbook with 2 sheets accepts 0 or
                                // 1, and 2 fails the session with a message naming the one-based
                                // sheet number.
                                if (project.SourceType == TWISourceType.ExcelFile && sheetIndex >= wss.Length)
                                {
                                    await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Failed, string.Format("فایل ورودی فاقد برگهٔ {0}م است.", sheetIndex + 1));
                                    return;
                                }

                                // textInputColumns starts as an empty array, so it is never null
                                // on the Excel path.
                                var ws = project.SourceType == TWISourceType.ExcelFile ? wss[sheetIndex] : null;
                                string[][] textInputColumns = new string[][] { };
                                if (project.SourceType == TWISourceType.TextFile)
                                {
                                    // ProcessTextFile receives either Separator or FixedPattern,
                                    // depending on TextType, along with CodePage, skipRows and
                                    // rowLimit, and returns rows of column strings. Its error text
                                    // fails the session.
                                    var rTextFile = ProcessTextFile(fileName, project.TextType, project.TextType == TWITextSourceType.Separated ? project.Separator : project.FixedPattern, project.CodePage, skipRows, rowLimit);
                                    if (!string.IsNullOrEmpty(rTextFile.ExceptionString))
                                    {
                                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Failed, $"خطای پردازش فایل متنی: {rTextFile.ExceptionString}");
                                        return;
                                    }
                                    textInputColumns = rTextFile.Result;
                                    // A text file with no rows fails here, before
                                    // textInputColumns[0] is read for the column count.
                                    if(textInputColumns.Length == 0)
                                    {
                                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Failed, $"فایل متنی ورودی فاقد ردیف است.");
                                        return;
                                    }
                                }
                                // The column count comes from the sheet's used columns, or from
                                // the length of the first text row.
                                var colCount = project.SourceType == TWISourceType.ExcelFile ? ws.ColumnsUsed().Count() : textInputColumns[0].Length;
                                
                                // With rowLimit 0 every sheet row is taken. Otherwise rows 1 to
                                // rowLimit + skipRows are taken, so the skipped rows fall inside
                                // the range. Example: skipRows 2 and rowLimit 100 read rows 1–102,
                                // and the loop below starts at index 2, processing 100 rows.
                                var rows = project.SourceType == TWISourceType.TextFile ? null : rowLimit == 0 ? ws.Rows().ToArray() : ws.Rows(1, rowLimit + skipRows).ToArray();

                                // Every field fed from a column is checked before any row is
                                // inserted. The field's ExcelColumn must equal
                                // GetExcelColumnName(i) for some i from 1 to colCount. A field
                                // that needs a column outside that range fails the session with
                                // the field name and the column count.
                                foreach (var field in project.Fields)
                                {
                                    if (field.SourceValue == TWISourceValueType.ExcelColumn)
                                    {
                                        var colIndex = -1;
                                        for (int i = 1; i <= colCount; i++)
                                        {
                                            if (GetExcelColumnName(i) == field.ExcelColumn)
                                            {
                                                colIndex = i;
                                                break;
                                            }
                                        }
                                        if (colIndex == -1)
                                        {
                                            await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Failed, $"فایل ورودی فاقد ستون {field.ExcelColumn} است که برای مقداردهی فیلد {field.Name} جدول میانی لازم است. تعداد ستونهای استفاده شدهٔ اکسل: {colCount}");
                                            return;
                                        }
                                    }
                                }

                                // rowCount is the number of text rows, or the number of sheet rows
                                // read above.
                                var rowCount = project.SourceType == TWISourceType.TextFile? textInputColumns.Length : rows.Count();
                                // skipRows is set to 0 for text input because it was already
                                // passed to ProcessTextFile. For Excel it stays the index of the
                                // first row to insert.
                                if (project.SourceType == TWISourceType.TextFile) skipRows = 0;
                                var rowIdx = skipRows;
                                while (rowIdx < rowCount)
                                {
                                    // Progress moves from 25 toward 50 one row at a time: with
                                    // skipRows 0 and 200 rows, the first row reports 25.125 and
                                    // the last reports 50. The message shows the one-based row
                                    // index out of rowCount.
                                    var r3 = await UpdateTWSession(session.Id, progressPart + (((rowIdx - skipRows + 1) * 25.0) / rowCount), $"ردیف {rowIdx + 1} از {rowCount}", TWISessionStage.ImportFromFile, TWISessionStatus.Running, "");
                                    if (r3.Result.Status == TWISessionStatus.Canceling)
                                    {
                                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Canceled, "");
                                        return;
                                    }

                                    // Builds one INSERT per row into the project's intermediate
                                    // table. Column names come from field names in field order,
                                    // and sqlPart2 gathers the matching values as literal SQL
                                    // text. A comma is added before every field except the first,
                                    // which is detected by sqlPart2 still being empty.
                                    string sql = $"INSERT INTO [{project.TempTableName}] (";
                                    string sqlPart2 = "";
                                    // excelRowValues and otherValues only feed the import log: one
                                    // holds the raw cell text by column, the other holds derived
                                    // values such as converted dates, increments and defaults. The
                                    // ContainsKey guards keep the first entry when a key repeats.
                                    Dictionary<string, string> excelRowValues = new Dictionary<string, string>();
                                    Dictionary<string, string> otherValues = new Dictionary<string, string>();
                                    foreach (var field in project.Fields)
                                    {
                                        if (sqlPart2 != "")
                                        {
                                            sql += ", ";
                                            sqlPart2 += ", ";
                                        }
                                        sql += $"[{field.Name}]";

                                        switch (field.SourceValue)
                                        {
                                            // The row number is rowIdx + 1, the one-based position
                                            // among the rows read.
                                            case TWISourceValueType.ExcelRowNumber:
                                                if (!otherValues.ContainsKey("Excel Row Number")) otherValues.Add("Excel Row Number", $"{rowIdx + 1}");
                                                sqlPart2 += $"{rowIdx + 1}";
                                                break;
                                            case TWISourceValueType.ExcelColumn:
                                                // Excel cells are read by column letter from the row
                                                // and passed through CellObject. Text cells are
                                                // picked at the position GetExcelColumnIndex returns
                                                // for the same letter.
                                                var excelCell = project.SourceType == TWISourceType.ExcelFile ? CellObject(rows[rowIdx].Cell(field.ExcelColumn).Value) : textInputColumns[rowIdx][GetExcelColumnIndex(field.ExcelColumn)];
                                                if (!excelRowValues.ContainsKey(field.ExcelColumn)) excelRowValues.Add(field.ExcelColumn, excelCell == null ? "NULL" : excelCell.ToString());
                                                // A null cell is inserted as SQL NULL without
                                                // quotes, and it skips the date and code page
                                                // handling.
                                                if (excelCell == null)
                                                {
                                                    sqlPart2 += "NULL";
                                                }
                                                else
                                                {
                                                    string cellValue = excelCell.ToString();
                                                    // Date fields are rewritten as MM/dd/yyyy text in
                                                    // the en-US culture. The branch taken depends on
                                                    // IsMiladi and on the cell's runtime type.
                                                    if (field.DataType.ToLower() == "datetime")
                                                    {
                                                        if (field.IsMiladi)
                                                        {
                                                            // A cell that already holds a DateTime is
                                                            // reformatted directly, without DateFormat.
                                                            if (excelCell.GetType() == Type.GetType("System.DateTime"))
                                                            {
                                                                cellValue = DateTime.Parse(Convert.ToString(excelCell)).ToString("MM/dd/yyyy", new CultureInfo("en-US"));
                                                                if (!otherValues.ContainsKey($"{field.ExcelColumn} Date Time Converted from {excelCell}")) otherValues.Add($"{field.ExcelColumn} Date Time Converted from {excelCell}", cellValue);
                                                            }
                                                            else if (double.TryParse(cellValue, out double d))
                                                            {
                                                                // A numeric value is read as an OLE Automation date;
                                                                // for example, 2 becomes 01/01/1900.
                                                                cellValue = DateTime.FromOADate(d).ToString("MM/dd/yyyy", new CultureInfo("en-US"));
                                                                if (!otherValues.ContainsKey($"{field.ExcelColumn} Date Time Converted from {d}")) otherValues.Add($"{field.ExcelColumn} Date Time Converted from {d}", cellValue);
                                                            }
                                                            else
                                                            {
                                                                // برای بهینه سازی موقت
                                                                // می دانیم که حداکثر حد الگوی تاریخ شمسی تا 20 است
                                                                var cVCut = cellValue;
                                                                // Text dates are cut to their first 20 characters
                                                                // and parsed with the field's DateFormat. A value
                                                                // that does not match throws outside the insert's
                                                                // try block, so the outer catch fails the whole
                                                                // session instead of logging this row.
                                                                if (cVCut.Length > 20)
                                                                {
                                                                    cVCut = cVCut.Substring(0, 20);
                                                                }
                                                                cellValue = DateTime.ParseExact(cVCut, field.DateFormat, new CultureInfo("en-US")).ToString("MM/dd/yyyy", new CultureInfo("en-US"));
                                                                if (!otherValues.ContainsKey($"{field.ExcelColumn} Date Time Converted from {cVCut}")) otherValues.Add($"{field.ExcelColumn} Date Time Converted from {cVCut}", cellValue);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // برای بهینه سازی موقت
                                                            // می دانیم که حداکثر حد الگوی تاریخ شمسی تا 20 است
                                                            var cVCut = cellValue;
                                                            if (cVCut.Length > 20)
                                                            {
                                                                cVCut = cVCut.Substring(0, 20);
                                                            }
                                                            // When IsMiladi is false, the text gets the same
                                                            // 20-character cut and is parsed with the fa-IR
                                                            // culture, whose calendar decides how the year,
                                                            // month and day are read. It is then written back as
                                                            // an en-US date.
                                                            cellValue = DateTime.ParseExact(cVCut, field.DateFormat, new CultureInfo("fa-IR")).ToString("MM/dd/yyyy", new CultureInfo("en-US"));
                                                            if (!otherValues.ContainsKey($"{field.ExcelColumn} Date Time Converted from {cVCut}")) otherValues.Add($"{field.ExcelColumn} Date Time Converted from {cVCut}", cellValue);
                                                        }
                                                    }
                                                    else if (field.ConvertCodePage)
                                                    {
                                                        cellValue = _codepageService.fromLanlafen(cellValue);
                                                        if (!otherValues.ContainsKey($"{field.ExcelColumn} Codepage Converted")) otherValues.Add($"{field.ExcelColumn} Codepage Converted", cellValue);
                                                    }
                                                    // Every non-null column value is wrapped in single
                                                    // quotes with embedded quotes doubled; for example,
                                                    // O'Neil becomes 'O''Neil'.
                                                    sqlPart2 += "'" + cellValue.Replace("'", "''") + "'";
                                                }
                                                break;
                                            case TWISourceValueType.Incremental:
                                                // Incremental values count from IncStart at the
                                                // first inserted row: IncStart 1000 with skipRows 2
                                                // gives 1000 at rowIdx 2 and 1001 at rowIdx 3.
                                                if (!otherValues.ContainsKey("Inc Value")) otherValues.Add("Inc Value", $"{field.IncStart + rowIdx - skipRows}");
                                                sqlPart2 += $"{field.IncStart + rowIdx - skipRows}";
                                                break;
                                            case TWISourceValueType.Default:
                                                if (!otherValues.ContainsKey($"{field.Name} Def Value")) otherValues.Add($"{field.Name} Def Value", field.DefValue ?? "");
                                                // The default value is quoted as stored, and a null
                                                // DefValue becomes the empty string ''.
                                                sqlPart2 += $"'{field.DefValue}'";
                                                break;
                                            case TWISourceValueType.CurrentSessionId:
                                                if (!otherValues.ContainsKey("Session Id")) otherValues.Add("Session Id", $"{session.Id}");
                                                // The session id is written unquoted, as a number.
                                                sqlPart2 += $"{session.Id}";
                                                break;
                                        }
                                    }
                                    sql += ") VALUES (";
                                    sqlPart2 += ")";
                                    var finalSql = sql + sqlPart2;

                                    var tStart = DateTime.Now;
                                    try
                                    {
                                        // The row insert runs without parameters. res is the
                                        // affected-row count kept in the log.
                                        var res = await dapper.ExecuteAsync(finalSql);
                                        if (log)
                                        {
                                            // The import log Id is rowIdx, the zero-based row
                                            // index, so for Excel input the ids start at skipRows.
                                            await dapperSys.ExecuteAsync
                                                (
                                                    "INSERT INTO __TWIImportLog__ ( " +
                                                        "[ProjectId], " +                  // ProjectId
                                                        "[SessionId], " +                  // SessionId
                                                        "[Id], " +                         // Id
                                                        "[RowValues], " +                  // RowValues
                                                        "[OtherValues], " +                // OtherValues
                                                        "[InsertScript], " +               // InsertScript
                                                        "[StartTime], " +                  // StartTime
                                                        "[EndTime], " +                    // EndTime
                                                        "[Milliseconds], " +               // Milliseconds
                                                        "[Result], " +                     // Result
                                                        "[Exception]" +                    // Exception
                                                        ") VALUES (" + Environment.NewLine +
                                                        $"{project.Id}, {Environment.NewLine}" +   // ProjectId
                                                        $"{session.Id}, {Environment.NewLine}" +   // SessionId
                                                        $"{rowIdx}, {Environment.NewLine}" +   // Id
                                                        $"@ExcelRowValues, {Environment.NewLine}" +          // RowValues
                                                        $"@OtherValues, {Environment.NewLine}" +          // OtherValues
                                                        $"@FinalSql, {Environment.NewLine}" +          // InsertScript
                                                        $"'{tStart.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // StartTime
                                                        $"'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // EndTime
                                                        $"{(int)(DateTime.Now - tStart).TotalMilliseconds}, {Environment.NewLine}" +          // Milliseconds
                                                        $"{res}, {Environment.NewLine}" +          // Result
                                                        "'' -- Exception" + Environment.NewLine +          // Exception
                                                    ")"
                                                 ,
                                                    new { ExcelRowValues = JsonConvert.SerializeObject(excelRowValues), OtherValues = JsonConvert.SerializeObject(otherValues), FinalSql = finalSql }
                                                );
                                        }
                                    }
                                    catch(Exception exp)
                                    {
                                        // A failed insert stops the whole import. The session is
                                        // marked Failed with the SQL text and the exception, the
                                        // row is logged if logging is on, and the job returns.
                                        // Rows inserted earlier were sent as separate commands and
                                        // remain in the intermediate table.
                                        await UpdateTWSession(session.Id, 100, "خطا در انتقال از فایل به جدول میانی", TWISessionStage.None, TWISessionStatus.Failed, sql + sqlPart2 + Environment.NewLine + exp.ToString());
                                        if (log)
                                        {
                                            await dapperSys.ExecuteAsync
                                                (
                                                    "INSERT INTO __TWIImportLog__ ( " +
                                                        "[ProjectId], " +                  // ProjectId
                                                        "[SessionId], " +                  // SessionId
                                                        "[Id], " +                         // Id
                                                        "[RowValues], " +                  // RowValues
                                                        "[OtherValues], " +                // OtherValues
                                                        "[InsertScript], " +               // InsertScript
                                                        "[StartTime], " +                  // StartTime
                                                        "[EndTime], " +                    // EndTime
                                                        "[Milliseconds], " +               // Milliseconds
                                                        "[Result], " +                     // Result
                                                        "[Exception]" +                    // Exception
                                                        ") VALUES (" + Environment.NewLine +
                                                        $"{project.Id}, {Environment.NewLine}" +   // ProjectId
                                                        $"{session.Id}, {Environment.NewLine}" +   // SessionId
                                                        $"{rowIdx}, {Environment.NewLine}" +   // Id
                                                        $"@ExcelRowValues, {Environment.NewLine}" +          // RowValues
                                                        $"@OtherValues, {Environment.NewLine}" +          // OtherValues
                                                        $"@FinalSql, {Environment.NewLine}" +          // InsertScript
                                                        $"'{tStart.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // StartTime
                                                        $"'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // EndTime
                                                        $"{(int)(DateTime.Now - tStart).TotalMilliseconds}, {Environment.NewLine}" +          // Milliseconds
                                                        "0, " + Environment.NewLine +          // Result
                                                        "@Exception -- Exception" + Environment.NewLine +          // Exception
                                                    ")"
                                                 ,
                                                    new { ExcelRowValues = JsonConvert.SerializeObject(excelRowValues), OtherValues = JsonConvert.SerializeObject(otherValues), FinalSql = finalSql , Exception = exp.ToString() }
                                                );
                                        }
                                        return;
                                    }
                                    // The row index only advances after a successful insert,
                                    // because a failure returns above.
                                    rowIdx += 1;
                                }

                                ////// Final
                                if (project.SourceType == TWISourceType.ExcelFile)
                                {
                                    // The workbook is disposed before its file is deleted. Text
                                    // input is left to the finally block, and File.Delete there
                                    // does nothing when the file is already gone.
                                    wb.Dispose();
                                    File.Delete(fileName);
                                }

                                #endregion

                                #region Transfer validation scripts

                                progressPart = 50;
                                //// اجرای اسکریپت‌های اعتبارسنجی
                                var r4 = await UpdateTWSession(session.Id, progressPart, "اجرای اسکریپت‌های اعتبارسنجی", TWISessionStage.Validation, TWISessionStatus.Running, "");
                                // The validation stage covers 50 to 75 percent.
                                if (r4.Result.Status == TWISessionStatus.Canceling)
                                {
                                    await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Canceled, "");
                                    return;
                                }
                                // Two flags sort the validation outcomes. Any rows returned by a
                                // non-ignorable script set validationErrors, and rows from an
                                // ignorable one set pauseRunningImport. All validation scripts run
                                // before either flag is acted on.
                                var validationErrors = false;
                                var pauseRunningImport = false;
                                // validationRowId numbers the __TWIVerificationResult__ rows
                                // across all validation scripts of the session.
                                int validationRowId = 1;
                                // Log numbering continues after the pre-transfer entries: the next
                                // id is 1 plus the highest Id already logged for this project and
                                // session, or 1 when there is none, as when logging is off.
                                scriptLogId = await dapperSys.QuerySingleAsync<int>($"SELECT 1 + COALESCE(MAX(Id), 0) FROM __TWIScriptLog__ WHERE ProjectId = {project.Id} AND SessionId = {session.Id}");
                                scriptNumber = 0.0;
                                var vScripts = project.Scripts
                                                      .Where(s => s.ScriptType == TWIScriptType.Validation)
                                                      .OrderBy(s => s.ScriptOrder)
                                                      .ToList();
                                foreach (var s in vScripts)
                                {
                                    var script = s;
                                    // Validation progress is 50 + n * 25 / count, with n scripts
                                    // done so far; for example, 2 scripts report 50 and 62.5.
                                    var r44 = await UpdateTWSession(session.Id, progressPart + scriptNumber * 25 / vScripts.Count, (_ScriptTypeDesc(script.ScriptType) + ": " + script.Description), TWISessionStage.Validation, TWISessionStatus.Running, "");
                                    if (r44.Result.Status == TWISessionStatus.Canceling)
                                    {
                                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Canceled, "");
                                        return;
                                    }

                                    scriptNumber++;
                                    var sql = script.SQL;
                                    var sqlLines = sql.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                    sql = "";
                                    foreach (var l in sqlLines)
                                    {
                                        if (l.ToUpper() != "GO")
                                        {
                                            sql += l;
                                            sql += Environment.NewLine;
                                        }
                                    }
                                    foreach (var kv in builtInParamValues)
                                    {
                                        sql = sql.Replace(kv.Key, kv.Value);
                                    }
                                    var tStart = DateTime.Now;
                                    try
                                    {
                                        // A validation script is a query whose returned rows are
                                        // findings, so zero rows means it passed. cnt, the row
                                        // count, is stored as the log Result.
                                        var resValidation = await dapper.QueryAsync(sql, scriptParams);
                                        var cnt = resValidation.Count();
                                        if (log)
                                        {
                                            await dapperSys.ExecuteAsync
                                                (
                                                    "INSERT INTO __TWIScriptLog__ ( " +
                                                        "[ProjectId], " +               // ProjectId
                                                        "[SessionId], " +               // SessionId
                                                        "[Id], " +                      // Id
                                                        "[ScriptId], " +                // ScriptId
                                                        "[ScriptDesc], " +              // ScriptDesc
                                                        "[UnprocessedSQL], " +          // UnprocessedSQL
                                                        "[ParamValues], " +             // ParamValues
                                                        "[SQL], " +                     // SQL
                                                        "[StartTime], " +               // StartTime
                                                        "[EndTime], " +                 // EndTime
                                                        "[Milliseconds], " +            // Milliseconds
                                                        "[Result], " +                  // Result
                                                        "[Exception]" +                 // Exception
                                                        ") VALUES (" + Environment.NewLine +
                                                        $"{project.Id}, {Environment.NewLine}" +   // ProjectId
                                                        $"{session.Id}, {Environment.NewLine}" +   // SessionId
                                                        $"{scriptLogId}, {Environment.NewLine}" +   // Id
                                                        $"{script.Id}, {Environment.NewLine}" +   // ScriptId
                                                        $"N'{_ScriptTypeDesc(script.ScriptType)}: {script.Description}', {Environment.NewLine}" +          // ScriptDesc
                                                        $"@UnprocessedSQL, {Environment.NewLine}" +          // UnprocessedSQL
                                                        $"@ParamValues, {Environment.NewLine}" +          // ParamValues
                                                        $"@Sql, {Environment.NewLine}" +          // SQL
                                                        $"'{tStart.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // StartTime
                                                        $"'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // EndTime
                                                        $"{(int)(DateTime.Now - tStart).TotalMilliseconds}, {Environment.NewLine}" +          // Milliseconds
                                                        $"{cnt}, {Environment.NewLine}" +          // Result
                                                        "N'' -- Exception" + Environment.NewLine +          // Exception
                                                    ")"
                                                 ,
                                                    new { UnprocessedSQL = script.SQL, ParamValues = JsonConvert.SerializeObject(dicParamValues), SQL = sql }
                                                );
                                        }
                                        // Findings are stored whether or not logging is on.
                                        if (cnt != 0)
                                        {
                                            foreach (var resRow in resValidation)
                                            {
                                                // Each row Dapper returns here can be cast to a
                                                // dictionary of column name to value. It is
                                                // serialized to JSON and stored as one finding with
                                                // Ignored set to 0.
                                                var row = (IDictionary<string, object>)resRow;
                                                await dapperSys.ExecuteAsync
                                                        (
                                                            "INSERT INTO __TWIVerificationResult__ ( " +
                                                                "[ProjectId], " +           // ProjectId
                                                                "[SessionId], " +           // SessionId
                                                                "[Id], " +                  // Id
                                                                "[ScriptId], " +            // ScriptId
                                                                "[ScriptDesc], " +          // ScriptDesc
                                                                "[Result], " +              // Result
                                                                "[Ignored]" +               // Ignored
                                                            ") VALUES (" + Environment.NewLine +
                                                                $"{project.Id}, {Environment.NewLine}" +               // ProjectId
                                                                $"{session.Id}, {Environment.NewLine}" +               // SessionId
                                                                $"{validationRowId}, {Environment.NewLine}" +           // Id
                                                                $"{script.Id}, {Environment.NewLine}" +                 // ScriptId
                                                                $"N'{script.Description}', {Environment.NewLine}" +     // ScriptDesc
                                                                $"@Row, {Environment.NewLine}" +        // Result
                                                                "0 -- Ignored" + Environment.NewLine +                  // Ignored
                                                            ")"
                                                        , 
                                                            new { Row = JsonConvert.SerializeObject(row) }
                                                        );
                                                validationRowId += 1;
                                            }
                                            // Findings from an ignorable script pause the import
                                            // for review instead of failing it.
                                            if (script.Ignorable)
                                            {
                                                pauseRunningImport = true;
                                            }
                                            else
                                            {
                                                validationErrors = true;
                                            }
                                        }
                                    }
                                    catch (Exception scriptExp)
                                    {
                                        if (log)
                                        {
                                            await dapperSys.ExecuteAsync
                                                (
                                                    "INSERT INTO __TWIScriptLog__ ( " +
                                                        "[ProjectId], " +               // ProjectId
                                                        "[SessionId], " +               // SessionId
                                                        "[Id], " +                      // Id
                                                        "[ScriptId], " +                // ScriptId
                                                        "[ScriptDesc], " +              // ScriptDesc
                                                        "[UnprocessedSQL], " +          // UnprocessedSQL
                                                        "[ParamValues], " +             // ParamValues
                                                        "[SQL], " +                     // SQL
                                                        "[StartTime], " +               // StartTime
                                                        "[EndTime], " +                 // EndTime
                                                        "[Milliseconds], " +            // Milliseconds
                                                        "[Result], " +                  // Result
                                                        "[Exception]" +                 // Exception
                                                        ") VALUES (" + Environment.NewLine +
                                                        $"{project.Id}, {Environment.NewLine}" +   // ProjectId
                                                        $"{session.Id}, {Environment.NewLine}" +   // SessionId
                                                        $"{scriptLogId}, {Environment.NewLine}" +   // Id
                                                        $"{script.Id}, {Environment.NewLine}" +   // ScriptId
                                                        $"N'{_ScriptTypeDesc(script.ScriptType)}: {script.Description}', {Environment.NewLine}" +          // ScriptDesc
                                                        $"@UnprocessedSQL, {Environment.NewLine}" +          // UnprocessedSQL
                                                        $"@ParamValues, {Environment.NewLine}" +          // ParamValues
                                                        $"@Sql, {Environment.NewLine}" +          // SQL
                                                        $"'{tStart.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // StartTime
                                                        $"'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // EndTime
                                                        $"{(int)(DateTime.Now - tStart).TotalMilliseconds}, {Environment.NewLine}" +          // Milliseconds
                                                        $"0, {Environment.NewLine}" +          // Result
                                                        "@Exception -- Exception" + Environment.NewLine +          // Exception
                                                    ")",
                                                    new { UnprocessedSQL = script.SQL, ParamValues = JsonConvert.SerializeObject(dicParamValues), SQL = sql, Exception = scriptExp.ToString() }
                                                );
                                        }
                                        // An exception from a validation query fails the session
                                        // at once; findings stored for earlier scripts remain.
                                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Failed, scriptExp.ToString());
                                        return;
                                    }
                                    scriptLogId += 1;
                                }
                                // Errors take precedence over pauses: if any non-ignorable script
                                // returned rows, the session fails even when ignorable ones did
                                // too. The findings stay stored in either case.
                                if (validationErrors)
                                {
                                    await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Failed, "توقف به دلیل خطاهای اعتبارسنجی");
                                    return;
                                }
                                if (pauseRunningImport)
                                {
                                    // A paused session stops here with stage
                                    // WaitingForReviewValidation, and this job does not run the
                                    // final scripts.
                                    await UpdateTWSession(session.Id, 100, "", TWISessionStage.WaitingForReviewValidation, TWISessionStatus.PausedOnValidaion, "");
                                    return;
                                }

                                #endregion

                                #region Transfer final scripts

                                //// اجرای اسکریپت‌های نهایی
                                progressPart = 75;
                                // The final stage reports 75 to 100, and scriptNumber restarts at
                                // 0.
                                scriptNumber = 0.0;
                                var r5 = await UpdateTWSession(session.Id, progressPart, "اجرای اسکریپت‌های نهایی", TWISessionStage.Final, TWISessionStatus.Running, "");
                                if (r5.Result.Status == TWISessionStatus.Canceling)
                                {
                                    await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Canceled, "");
                                    return;
                                }
                                // Log numbering continues after the validation entries, in the
                                // same way as at the start of validation.
                                scriptLogId = await dapperSys.QuerySingleAsync<int>($"SELECT 1 + COALESCE(MAX(Id), 0) FROM __TWIScriptLog__ WHERE ProjectId = {project.Id} AND SessionId = {session.Id}");
                                var fScripts = project.Scripts
                                                      .Where(s => s.ScriptType == TWIScriptType.Final)
                                                      .OrderBy(s => s.ScriptOrder)
                                                      .ToList();
                                foreach (var s in fScripts)
                                {
                                    var script = s;
                                    // Final-script progress is 75 + n * 25 / count.
                                    var r55 = await UpdateTWSession(session.Id, progressPart + scriptNumber * 25 / fScripts.Count, (_ScriptTypeDesc(script.ScriptType) + ": " + script.Description), TWISessionStage.Final, TWISessionStatus.Running, "");
                                    if (r55.Result.Status == TWISessionStatus.Canceling)
                                    {
                                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Canceled, "");
                                        return;
                                    }

                                    scriptNumber++;
                                    var sql = script.SQL;
                                    var sqlLines = sql.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                    sql = "";
                                    foreach (var l in sqlLines)
                                    {
                                        if (l.ToUpper() != "GO")
                                        {
                                            sql += l;
                                            sql += Environment.NewLine;
                                        }
                                    }
                                    foreach (var kv in builtInParamValues)
                                    {
                                        sql = sql.Replace(kv.Key, kv.Value);
                                    }
                                    var tStart = DateTime.Now;
                                    try
                                    {
                                        // Final scripts get the same GO stripping, built-in text
                                        // substitution and user parameters as pre-transfer
                                        // scripts.
                                        var res = await dapper.ExecuteAsync(sql, scriptParams);
                                        if (log)
                                        {
                                            await dapperSys.ExecuteAsync
                                                (
                                                    "INSERT INTO __TWIScriptLog__ ( " +
                                                        "[ProjectId], " +               // ProjectId
                                                        "[SessionId], " +               // SessionId
                                                        "[Id], " +                      // Id
                                                        "[ScriptId], " +                // ScriptId
                                                        "[ScriptDesc], " +              // ScriptDesc
                                                        "[UnprocessedSQL], " +          // UnprocessedSQL
                                                        "[ParamValues], " +             // ParamValues
                                                        "[SQL], " +                     // SQL
                                                        "[StartTime], " +               // StartTime
                                                        "[EndTime], " +                 // EndTime
                                                        "[Milliseconds], " +            // Milliseconds
                                                        "[Result], " +                  // Result
                                                        "[Exception]" +                 // Exception
                                                        ") VALUES (" + Environment.NewLine +
                                                        $"{project.Id}, {Environment.NewLine}" +   // ProjectId
                                                        $"{session.Id}, {Environment.NewLine}" +   // SessionId
                                                        $"{scriptLogId}, {Environment.NewLine}" +   // Id
                                                        $"{script.Id}, {Environment.NewLine}" +   // ScriptId
                                                        $"N'{_ScriptTypeDesc(script.ScriptType)}: {script.Description}', {Environment.NewLine}" +          // ScriptDesc
                                                        $"@UnprocessedSQL, {Environment.NewLine}" +          // UnprocessedSQL
                                                        $"@ParamValues, {Environment.NewLine}" +          // ParamValues
                                                        $"@Sql, {Environment.NewLine}" +          // SQL
                                                        $"'{tStart.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // StartTime
                                                        $"'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // EndTime
                                                        $"{(int)(DateTime.Now - tStart).TotalMilliseconds}, {Environment.NewLine}" +          // Milliseconds
                                                        $"{res}, {Environment.NewLine}" +          // Result
                                                        "N'' -- Exception" + Environment.NewLine +          // Exception
                                                    ")",
                                                    new { UnprocessedSQL = script.SQL, ParamValues = JsonConvert.SerializeObject(dicParamValues), SQL = sql }
                                                );
                                        }

                                    }
                                    catch (Exception scriptExp)
                                    {
                                        // A failing final script ends the job as Failed after its
                                        // log row is written. Changes made by earlier final
                                        // scripts are not undone here.
                                        if (log)
                                        {
                                            await dapperSys.ExecuteAsync
                                                (
                                                    "INSERT INTO __TWIScriptLog__ ( " +
                                                        "[ProjectId], " +               // ProjectId
                                                        "[SessionId], " +               // SessionId
                                                        "[Id], " +                      // Id
                                                        "[ScriptId], " +                // ScriptId
                                                        "[ScriptDesc], " +              // ScriptDesc
                                                        "[UnprocessedSQL], " +          // UnprocessedSQL
                                                        "[ParamValues], " +             // ParamValues
                                                        "[SQL], " +                     // SQL
                                                        "[StartTime], " +               // StartTime
                                                        "[EndTime], " +                 // EndTime
                                                        "[Milliseconds], " +            // Milliseconds
                                                        "[Result], " +                  // Result
                                                        "[Exception]" +                 // Exception
                                                        ") VALUES (" + Environment.NewLine +
                                                        $"{project.Id}, {Environment.NewLine}" +   // ProjectId
                                                        $"{session.Id}, {Environment.NewLine}" +   // SessionId
                                                        $"{scriptLogId}, {Environment.NewLine}" +   // Id
                                                        $"{script.Id}, {Environment.NewLine}" +   // ScriptId
                                                        $"N'{_ScriptTypeDesc(script.ScriptType)}: {script.Description}', {Environment.NewLine}" +          // ScriptDesc
                                                        $"@UnprocessedSQL, {Environment.NewLine}" +          // UnprocessedSQL
                                                        $"@ParamValues, {Environment.NewLine}" +          // ParamValues
                                                        $"@Sql, {Environment.NewLine}" +          // SQL
                                                        $"'{tStart.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // StartTime
                                                        $"'{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US"))}', {Environment.NewLine}" +          // EndTime
                                                        $"{(int)(DateTime.Now - tStart).TotalMilliseconds}, {Environment.NewLine}" +          // Milliseconds
                                                        $"0, {Environment.NewLine}" +          // Result
                                                        "@Exception -- Exception" + Environment.NewLine +          // Exception
                                                    ")",
                                                    new { UnprocessedSQL = script.SQL, ParamValues = JsonConvert.SerializeObject(dicParamValues), SQL = sql, Exception = scriptExp.ToString() }
                                                );
                                        }
                                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Failed, scriptExp.ToString());
                                        return;
                                    }
                                    scriptLogId += 1;
                                }

                                #endregion
                            }
                        }

                        // This is reached only after every stage has completed. The session is
                        // marked Succeeded after both connections are disposed.
                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Succeeded, "");

                        #endregion
                    }
                    catch (Exception exp)
                    {
                        // Any exception not handled inside a stage marks the session Failed with
                        // the exception text. Examples are a date that fails to parse, a cell
                        // lookup error, a duplicate parameter name or a null status read.
                        await UpdateTWSession(session.Id, 100, "", TWISessionStage.None, TWISessionStatus.Failed, exp.ToString());
                    }
                    finally
                    {
                        // The uploaded file is deleted whether the job succeeds, fails, pauses or
                        // is canceled.
                        File.Delete(fileName);
                    }

                });
                // This returns right after queuing, so the outcome has to be read from the session
                // row.
                return new LanlafenServiceResult<int>(sessionId, "");
            }
            catch(Exception exp)
            {
                // An exception raised before this method returns gives session id 0 with the
                // exception text.
                return new LanlafenServiceResult<int>(0, exp.ToString());
            }
        }

    }
}
