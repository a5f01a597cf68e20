/*
 * Builds the user's calendar by calling each event-source table-valued function once per day of a
 * range, and attaching to every event a command that opens the system form it refers to.
 * GetCalendarEventsAsync reads the sources linked to the user's columns of one calendar and drops
 * those whose form the user may not view. It queries each remaining source on the workspace
 * connection, or on a second connection when the source's DbId is nonzero. Texts are converted
 * from the database code page, and commands come from __URReport__ through
 * _PrepareCommandToShowSysForm, which PrepareCommandToShowSysForm also serves for a single entity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MinoTo;

namespace BaseServices
{
    /// <summary>
    /// The user's calendar: events of the event sources (table-valued functions) of the user's
    /// calendar columns, each with the command that opens its system form.
    /// </summary>
    public partial class WSDataAccessLayer
    {
        /// <summary>
        /// Shared projection for every event function: the function's own columns are aliased to
        /// CalendarEventFunctionOutput property names, and the source name and day come in as
        /// parameters, so each row carries them.
        /// </summary>
        private const string CalendarEventColumns =
            "SELECT @EventSourceName AS [EventSourceName], @EDate AS [EDate], fnc.[رويداد] AS [EventText], fnc.[مبلغ/مقدار] AS [Amount], fnc.[ساعت] AS [ETime], fnc.[SysId], fnc.[FormId], fnc.[SubFormId], fnc.[UserReportId], fnc.[UserReportKeyParamId], fnc.[UserReportKeyParamId2], fnc.[EntityFPId], fnc.[EntityId], fnc.[EntityId2] ";

        /// <summary>A source may be used by whoever may view the form it names (every user when it names none).</summary>
        private bool CanUseSource(IDbConnection connection, int userId, CalendarEventsSource source) =>
            source.SysId == 0 || SEC_GetRight(source.SysId, source.FormId, (int)Enums.AccessRightPos.View, userId);

        /// <summary>
        /// The command that opens a system form (the report registered for sysId, formId and
        /// the form type as SubFormId) on one entity, or null when no report stands for the form.
        /// </summary>
        private URCommand _PrepareCommandToShowSysForm(IDbConnection connection, int sysId, int formId, int type, int fpId, int entityId, string entityId2)
        {
            // TOP 1 with ORDER BY Id takes the lowest-id report when several share the same SysId,
            // FormId and SubFormId, so the choice is stable.
            URReport report = connection.QueryFirstOrDefault<URReport>(
                "SELECT TOP 1 * FROM __URReport__ WHERE SysId = @sysId AND FormId = @formId AND SubFormId = @type ORDER BY Id",
                new { sysId, formId, type });
            if (report == null)
                return null;
            return new URCommand
            {
                ReportId = report.Id,
                Name = _codepageService.fromLanlafen(report.Name),
                CommandType = URCommandType.cmdShowSysForm,
                Args = new[]
                {
                    new URArgument { Name = "EntityFPId", SysDataType = "int", Value = fpId.ToString() },
                    new URArgument { Name = "EntityId", SysDataType = "int", Value = entityId.ToString() },
                    new URArgument { Name = "EntityId2", SysDataType = "varchar", Value = entityId2 ?? "" }
                }
            };
        }

        public URCommand PrepareCommandToShowSysForm(int workspaceId, int sysId, int formId, int fpId, int entityId, string entityId2, out string exceptionStr) =>
            OnWorkspace(workspaceId, "PrepareCommandToShowSysForm", cn =>
            {
                URCommand command = _PrepareCommandToShowSysForm(cn, sysId, formId, (int)LanlafenType.Normal, fpId, entityId, entityId2);
                // The tuple pairs the command with a message that is empty when a report was
                // found, and names the sysId and formId when none was.
                return (command, command == null ? string.Format("فرمی با کد سیستم {0} و کد فرم {1} تعریف نشده است.", sysId, formId) : "");
            }, out exceptionStr);

        /// <summary>The events of each day from start to end of the sources of the user's columns in calendarId.</summary>
        public async Task<LanlafenServiceResult<CalendarEventFunctionOutput[]>> GetCalendarEventsAsync(int workspaceId, int userId, int calendarId, DateTime start, DateTime end, int fpId)
        {
            WorkSpace ws = GetWorkspaceInfo(workspaceId, out string exceptionStr);
            if (ws == null)
                return new LanlafenServiceResult<CalendarEventFunctionOutput[]>(null, "GetCalendarEventsAsync : ws == null " + exceptionStr);
            try
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    await connection.OpenAsync();
                    var sources = (await connection.QueryAsync<CalendarEventsSource>("SELECT src.* FROM __CalendarEventsSource__ src " +
                        "WHERE src.Id IN (SELECT clmn.EventsSourceId FROM __CalendarEventsUserColumn__ clmn WHERE clmn.UserId = @userId AND clmn.CalendarId = @calendarId) ORDER BY src.Id",
                        new { userId, calendarId })).ToArray();

                    var outputs = new List<CalendarEventFunctionOutput>();
                    // CanUseSource is evaluated for each source as the loop reaches it, before any
                    // of that source's functions run.
                    foreach (CalendarEventsSource source in sources.Where(s => CanUseSource(connection, userId, s)))
                    {
                        // A source with DbId 0 reads from the workspace connection; any other gets
                        // its own connection from GetConnection(ws, true), which is disposed after
                        // all its days are queried. A using on null is allowed and disposes
                        // nothing.
                        using (SqlConnection otherConnection = source.DbId == 0 ? null : GetConnection(ws, true))
                        {
                            IDbConnection sourceConnection = (IDbConnection)otherConnection ?? connection;
                            // Days are inclusive at both ends and compared by date only: start 2
                            // Jan 18:00 with end 4 Jan 09:00 queries 2, 3 and 4 Jan, three calls
                            // per source. An end before start gives no calls.
                            for (DateTime day = start.Date; day <= end.Date; day = day.AddDays(1))
                            {
                                var events = await sourceConnection.QueryAsync<CalendarEventFunctionOutput>(
                                    CalendarEventColumns + $" FROM dbo.{source.FuncName}(@EDate, {fpId}, {userId}) fnc",
                                    new { EventSourceName = source.Name, EDate = day });
                                foreach (CalendarEventFunctionOutput ev in events)
                                {
                                    ev.EventSourceName = _codepageService.fromLanlafen(ev.EventSourceName);
                                    ev.EventText = _codepageService.fromLanlafen(ev.EventText);
                                    // The command lookup always uses the main connection, where
                                    // __URReport__ is read, even when the events came from the
                                    // other database; a null SysId is passed as 0.
                                    ev.Command = _PrepareCommandToShowSysForm(connection, ev.SysId ?? 0, ev.FormId, (int)LanlafenType.Normal, fpId, ev.EntityId, ev.EntityId2);
                                    outputs.Add(ev);
                                }
                            }
                        }
                    }
                    // Events come out in source-id order, then by day, then in the order the
                    // function yields them; on any exception the result carries null and the
                    // exception text.
                    return new LanlafenServiceResult<CalendarEventFunctionOutput[]>(outputs.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<CalendarEventFunctionOutput[]>(null, ex.ToString());
            }
        }
    }
}
