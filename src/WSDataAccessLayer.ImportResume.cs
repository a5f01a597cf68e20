/*
 * Continues an import paused on validation. It checks that the session exists, belongs to the
 * caller and is paused, then loads the saved parameter values, marks the verification results
 * ignored and sets the session Running at 75%. A background job then runs the project's Final
 * scripts in ScriptOrder on the target workspace, moving progress from 75 toward 100, logging each
 * script when logs are on, and ending the session as Succeeded, Failed or Canceled. The method
 * returns once the job is queued, so the outcome shows only in the session row.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using BaseServices.LanlafenImport.Models;
using Dapper;
using MinoTo;
using Newtonsoft.Json;

namespace BaseServices
{
    public partial class WSDataAccessLayer
    {
        /// <summary>
        /// Resumes a session that its validation scripts paused (ignorable scripts returned rows):
        /// its verification results are marked ignored and its final scripts run in the
        /// background, with the parameter values the session started with. Only the user who
        /// started the session may resume it.
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> ResumeImportingFileAsync(int sessionId, int userId)
        {
            try
            {
                var rSession = await GetSessionByIdAsync(sessionId);
                if (!string.IsNullOrEmpty(rSession.ExceptionString))
                    return new LanlafenServiceResult<bool>(false, rSession.ExceptionString);
                var session = rSession.Result;
                if (session == null)
                    return new LanlafenServiceResult<bool>(false, $"جلسهٔ انتقالی با شناسهٔ {sessionId} یافت نشد.");
                if (session.UserId != userId)
                    return new LanlafenServiceResult<bool>(false, "تنها کاربری که انتقال را آغاز کرده می‌تواند آن را ادامه دهد.");
                if (session.Status != TWISessionStatus.PausedOnValidaion)
                    return new LanlafenServiceResult<bool>(false, "این جلسه در انتظار بررسی نتایج اعتبارسنجی نیست.");

                var rProject = await GetImportProjectAsync(session.ProjectId);
                if (!string.IsNullOrEmpty(rProject.ExceptionString))
                    return new LanlafenServiceResult<bool>(false, rProject.ExceptionString);
                var project = rProject.Result;

                Dictionary<string, string> dicParamValues;
                using (var sysConnection = SysConnection)
                {
                    await sysConnection.OpenAsync();
                    // The tuple is filled by column position, so ParameterName becomes Name. A
                    // duplicate name makes ToDictionary throw, and the outer catch returns it as
                    // false.
                    dicParamValues = (await sysConnection.QueryAsync<(string Name, string Value)>(
                            "SELECT ParameterName, ParameterValue FROM __TWISessionParameterValue__ WHERE SessionId = @SessionId ORDER BY Id",
                            new { SessionId = sessionId }))
                        .ToDictionary(p => p.Name, p => p.Value);
                    // Every verification result of the session is marked ignored before any final
                    // script runs.
                    await sysConnection.ExecuteAsync("UPDATE __TWIVerificationResult__ SET Ignored = 1 WHERE SessionId = @SessionId",
                        new { SessionId = sessionId });
                }
                // The built-in values are put into the script text; the project's own parameters go as SQL parameters.
                string[] builtIn = { "@pLanlafenFPId", "@pLanlafenUserId", "@pSessionId" };
                var scriptParams = new DynamicParameters();
                foreach (var kv in dicParamValues.Where(kv => !builtIn.Contains(kv.Key)))
                    scriptParams.Add(kv.Key, kv.Value);

                // This moves the session out of PausedOnValidaion before the work is queued; if
                // the update fails, nothing is queued.
                var r = await UpdateTWSession(sessionId, 75, "اجرای اسکریپت‌های نهایی", TWISessionStage.Final, TWISessionStatus.Running, "");
                if (!string.IsNullOrEmpty(r.ExceptionString))
                    return new LanlafenServiceResult<bool>(false, r.ExceptionString);

                // The job runs after this method has returned and uses the session, project,
                // values and parameters captured here. Cancelling goes through the session's
                // Canceling status, checked before each script.
                _backgroundTaskQueue.QueueBackgroundWorkItem(async token =>
                {
                    try
                    {
                        // With no Final scripts the loop is skipped and the session ends
                        // Succeeded.
                        var fScripts = project.Scripts.Where(s => s.ScriptType == TWIScriptType.Final).OrderBy(s => s.ScriptOrder).ToList();
                        WorkSpace targetSpace = await GetWorkspaceAsync(session.WorkspaceId, session.Payroll);
                        using (SqlConnection connection = GetConnection(targetSpace, false))
                        using (SqlConnection sysConnection = SysConnection)
                        {
                            await connection.OpenAsync();
                            await sysConnection.OpenAsync();
                            // Log ids continue from the session's highest existing log id and go
                            // up by one for each logged script.
                            int scriptLogId = await sysConnection.QuerySingleAsync<int>(
                                "SELECT 1 + COALESCE(MAX(Id), 0) FROM __TWIScriptLog__ WHERE SessionId = @SessionId", new { SessionId = sessionId });
                            for (int n = 0; n < fScripts.Count; n++)
                            {
                                var script = fScripts[n];
                                // The 25.0 keeps the division fractional: with 4 scripts, progress
                                // goes 75, 81.25, 87.5 and 93.75, and reaches 100 only at the end.
                                var rStep = await UpdateTWSession(sessionId, 75 + n * 25.0 / fScripts.Count,
                                    _ScriptTypeDesc(script.ScriptType) + ": " + script.Description, TWISessionStage.Final, TWISessionStatus.Running, "");
                                // A cancel stops the run before the current script, leaving the
                                // effects of scripts already run in place.
                                if (rStep.Result?.Status == TWISessionStatus.Canceling)
                                {
                                    await UpdateTWSession(sessionId, 100, "", TWISessionStage.None, TWISessionStatus.Canceled, "");
                                    return;
                                }
                                // Empty lines and lines that are exactly GO in any case are
                                // dropped, and the rest run as one command. "a\r\nGO\r\nb" becomes
                                // "a", a newline and "b".
                                var sql = string.Join(Environment.NewLine, script.SQL.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Where(l => l.ToUpper() != "GO"));
                                // Built-in names present in the saved values are replaced as plain
                                // text with those values.
                                foreach (var name in builtIn.Where(dicParamValues.ContainsKey))
                                    sql = sql.Replace(name, dicParamValues[name]);
                                var tStart = DateTime.Now;
                                int result = 0;
                                Exception failure = null;
                                // The error is held rather than thrown so the script's log row is
                                // written first.
                                try
                                {
                                    result = await connection.ExecuteAsync(sql, scriptParams);
                                }
                                catch (Exception scriptExp)
                                {
                                    failure = scriptExp;
                                }
                                if (session.EnableLogs)
                                    await sysConnection.ExecuteAsync(
                                        "INSERT INTO __TWIScriptLog__ ([ProjectId], [SessionId], [Id], [ScriptId], [ScriptDesc], [UnprocessedSQL], [ParamValues], [SQL], " +
                                        "[StartTime], [EndTime], [Milliseconds], [Result], [Exception]) VALUES (@ProjectId, @SessionId, @Id, @ScriptId, @ScriptDesc, " +
                                        "@UnprocessedSQL, @ParamValues, @Sql, @StartTime, @EndTime, @Milliseconds, @Result, @Exception)",
                                        new
                                        {
                                            ProjectId = project.Id, SessionId = sessionId, Id = scriptLogId++, ScriptId = script.Id,
                                            ScriptDesc = _ScriptTypeDesc(script.ScriptType) + ": " + script.Description,
                                            UnprocessedSQL = script.SQL, ParamValues = JsonConvert.SerializeObject(dicParamValues), Sql = sql,
                                            StartTime = tStart, EndTime = DateTime.Now, Milliseconds = (int)(DateTime.Now - tStart).TotalMilliseconds,
                                            Result = result, Exception = failure?.ToString() ?? ""
                                        });
                                // The first failing script ends the session as Failed, and later
                                // scripts do not run.
                                if (failure != null)
                                {
                                    await UpdateTWSession(sessionId, 100, "", TWISessionStage.None, TWISessionStatus.Failed, failure.ToString());
                                    return;
                                }
                            }
                        }
                        await UpdateTWSession(sessionId, 100, "", TWISessionStage.None, TWISessionStatus.Succeeded, "");
                    }
                    catch (Exception exp)
                    {
                        // Any other error in the job, such as opening a connection or writing a
                        // log row, also ends the session as Failed.
                        await UpdateTWSession(sessionId, 100, "", TWISessionStage.None, TWISessionStatus.Failed, exp.ToString());
                    }
                });
                // True means the job was queued, not that the scripts succeeded.
                return new LanlafenServiceResult<bool>(true, "");
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }
    }
}
