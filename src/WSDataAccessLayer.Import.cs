/*
 * Keeps import sessions in the system database's __TWISession__ table. NewSession inserts a
 * Running row, a running import calls UpdateTWSession to record its progress and end, and
 * GetSessions and GetSession read the rows back. UpdateTWSession also carries the cancel
 * handshake: a Canceling status written by someone else survives the run's Running updates and
 * comes back to it in the returned row. Each database method opens and disposes its own
 * SysConnection. Small helpers convert between spreadsheet column letters and numbers and turn a
 * ClosedXML cell value into a plain object.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BaseServices.LanlafenImport.Models;
using BaseServices.Models;
using Dapper;
using MinoTo;

namespace BaseServices
{
    /// <summary>
    /// The import sessions' rows in __TWISession__ (moved here from WSDataAccessLayer.POM.cs, whose
    /// other members are the production screens').
    /// </summary>
    public partial class WSDataAccessLayer
    {
        public async Task<LanlafenServiceResult<TWISession>> NewSession(TWIProject project, string fileName, int userId, string userName, WorkSpace workspace,
            FiscalPeriod fiscalPeriod, bool log, int sheetOrder, int ignoreTopRows, int dataRowsCount)
        {
            // StartTime and LastUpdate share one timestamp, and the stored Milliseconds starts at
            // 0.
            var startTime = DateTime.Now;
            var newSession = new TWISession
            {
                ProjectId = project.Id,
                FileName = fileName,

                UserId = userId,

                WorkspaceId = workspace.Id,
                WorkspaceName = workspace.Name,
                WorkspaceDbName = workspace.MdbPath,

                Payroll = project.Payroll,
                EnableLogs = log,

                SheetOrder = sheetOrder,
                IgnoreTopRows = ignoreTopRows,
                DataRowsCount = dataRowsCount,

                FPId = fiscalPeriod.Id,
                FPName = fiscalPeriod.Name,
                
                StartTime = startTime,
                LastUpdate = startTime,
                Milliseconds = 0,

                CurrentStep = "شروع " + project.Name,
                Progress = 0,

                Status = TWISessionStatus.Running,
                ExceptionString = ""
            };

            using (var connection = SysConnection)
            {
                await connection.OpenAsync();
                var dapper = (IDbConnection)connection;

                // The new Id is the current maximum plus one, or 1 when the table is empty.
                newSession.Id = await dapper.QuerySingleAsync<int>("SELECT 1 + COALESCE(MAX(Id), 0) FROM  __TWISession__");
                // Numbers, booleans (as 1 or 0) and enums (as int) are written into the text,
                // while text fields go as @p parameters. Stage is not set above, so it is written
                // as its default. Dates use a fixed pattern with en-US formatting so the literal
                // does not depend on the thread's culture. EndTime stays NULL until
                // UpdateTWSession records an end, and the SQL comments after each value only label
                // the column.
                var query = "INSERT INTO __TWISession__ ( [ProjectId], [Id], [FileName], [UserId], [UserName], [WorkspaceId], [WorkspaceName], " +
                            "[WorkspaceDbName], [Payroll], [EnableLogs], [SheetOrder], [IgnoreTopRows], [DataRowsCount], [FPId], [FPName], [StartTime], [LastUpdate], " +
                            "[EndTime], [Milliseconds], [Stage], [CurrentStep], [Progress], [Status], [ExceptionString]) VALUES (" + Environment.NewLine +
                    $"{newSession.ProjectId},  -- ProjectId{Environment.NewLine}" +
                    $"{newSession.Id},  -- Id{Environment.NewLine}" +
                            "@pFileName,  -- FileName" + Environment.NewLine +

                    $"{newSession.UserId},  -- UserId{Environment.NewLine}" +
                            "@pUserName,  -- UserName" + Environment.NewLine +

                    $"{newSession.WorkspaceId},  -- WorkspaceId{Environment.NewLine}" +
                            "@pWorkspaceName,  -- WorkspaceName" + Environment.NewLine +
                            "@pWorkspaceDbName,  -- WorkspaceDbName" + Environment.NewLine +

                    $"{(newSession.Payroll ? 1 : 0)},  -- Payroll{Environment.NewLine}" +
                    $"{(newSession.EnableLogs ? 1 : 0)},  -- EnableLogs{Environment.NewLine}" +

                    $"{newSession.SheetOrder},  -- SheetOrder{Environment.NewLine}" +
                    $"{newSession.IgnoreTopRows},  -- IgnoreTopRows{Environment.NewLine}" +
                    $"{newSession.DataRowsCount},  -- DataRowsCount{Environment.NewLine}" +

                    $"{newSession.FPId},  -- FPId{Environment.NewLine}" +
                            "@pFPName,  -- FPName" + Environment.NewLine +

                            "'" + newSession.StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US")) + "',  -- StartTime" + Environment.NewLine +
                            "'" + newSession.LastUpdate.ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US")) + "',  -- LastUpdate" + Environment.NewLine +
                            "NULL,  -- EndTime" + Environment.NewLine +

                    $"{newSession.Milliseconds},  -- Milliseconds{Environment.NewLine}" +

                    $"{(int)newSession.Stage},  -- Stage{Environment.NewLine}" +
                            "@pCurrentStep,  -- CurrentStep" + Environment.NewLine +

                    $"{newSession.Progress},  -- Progress{Environment.NewLine}" +

                    $"{(int)newSession.Status},  -- Status{Environment.NewLine}" +

                            "N'" + newSession.ExceptionString + "' -- ExceptionString" + Environment.NewLine +
                            " )";
                // Null text values become "" before they are written.
                await dapper.ExecuteAsync(query, new
                {
                    pFileName = newSession.FileName ?? "",
                    pUserName = userName ?? "",
                    pWorkspaceName = newSession.WorkspaceName ?? "",
                    pWorkspaceDbName = newSession.WorkspaceDbName ?? "",
                    pFPName = newSession.FPName ?? "",
                    pCurrentStep = newSession.CurrentStep ?? ""
                });
            }

            // The row is not read back: the result is the object built above, and userName was
            // written only to the row. This method has no catch, so its exceptions reach the
            // caller.
            return new LanlafenServiceResult<TWISession>(newSession, "");
        }
        public async Task<LanlafenServiceResult<TWISession[]>> GetSessions(bool succeeded = true, bool failed = true)
        {
            try
            {
                using (var connection = SysConnection)
                {
                    await connection.OpenAsync();
                    var dapper = (IDbConnection)connection;

                    // A false flag appends "AND 1 = 0" to its branch, turning that branch off.
                    // With succeeded true and failed false, only Succeeded rows come back, and
                    // with both false none do. Rows in any other status are never returned, and
                    // the oldest start comes first.
                    var tWISession = await dapper.QueryAsync<TWISession>(
                        "SELECT * FROM __TWISession__ WHERE " +
                        $"(Status = {(int)TWISessionStatus.Succeeded} {(succeeded ? "" : " AND 1 = 0")}) " +
                        $" OR (Status = {(int)TWISessionStatus.Failed} {(failed ? "" : "AND 1 = 0")}) " +
                        "ORDER BY StartTime");
                    return new LanlafenServiceResult<TWISession[]>(tWISession.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWISession[]>(null, ex.ToString());
            }
        }

        public async Task<LanlafenServiceResult<TWISession>> GetSession(int id)
        {
            try
            {
                using (var connection = SysConnection)
                {
                    await connection.OpenAsync();
                    var dapper = (IDbConnection)connection;
                    // No matching row gives a null result with an empty error string.
                    var tWISession = await dapper.QuerySingleOrDefaultAsync<TWISession>($"SELECT * FROM __TWISession__ WHERE Id = {id}");

                    return new LanlafenServiceResult<TWISession>(tWISession, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWISession>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Converts a 1-based number to letters (bijective base 26). For 28, (28-1)%26 = 1 gives
        /// 'B' and leaves (28-1)/26 = 1, then 0 gives 'A', so the result is "AB". For 26 the result
        /// is "Z", and 0 or a negative number gives "".
        /// </summary>
        private string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = String.Empty;
            int modulo;

            while (dividend > 0)
            {
                modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// Searches numbers 1 to 255 (up to "IU") and returns a zero-based index, so "A" gives 0
        /// and "AB" gives 27. A name that is not found, such as a lowercase one, also gives 0.
        /// </summary>
        private int GetExcelColumnIndex(string columnName)
        {
            for (int i = 1; i < 256; i++)
            {
                if (GetExcelColumnName(i) == columnName)
                    return (i - 1);
            }
            return 0;
        }

        /// <summary>
        /// A cell's value as the spreadsheet library's older API gave it: a DateTime, double, bool,
        /// TimeSpan or string, and "" for an empty cell.
        /// </summary>
        private static object CellObject(ClosedXML.Excel.XLCellValue value)
        {
            // A blank cell gives "" rather than null, and types not listed, such as text, come
            // back as the value's string form.
            switch (value.Type)
            {
                case ClosedXML.Excel.XLDataType.Blank: return "";
                case ClosedXML.Excel.XLDataType.Boolean: return value.GetBoolean();
                case ClosedXML.Excel.XLDataType.Number: return value.GetNumber();
                case ClosedXML.Excel.XLDataType.DateTime: return value.GetDateTime();
                case ClosedXML.Excel.XLDataType.TimeSpan: return value.GetTimeSpan();
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Writes a running session's progress, step, stage and status and returns the row as
        /// stored. A cancel asked for meanwhile (Canceling) is kept while the run still reports
        /// Running, so the run sees it in the returned Status and ends the session as Canceled.
        /// </summary>
        public async Task<LanlafenServiceResult<TWISession>> UpdateTWSession(int sessionId, double progress, string step,
            TWISessionStage stage, TWISessionStatus status, string exception = "")
        {
            try
            {
                using (var connection = SysConnection)
                {
                    await connection.OpenAsync();
                    var now = DateTime.Now;
                    // Any status other than Running or Canceling sets EndTime to now; those two
                    // set it back to NULL.
                    bool ended = status != TWISessionStatus.Running && status != TWISessionStatus.Canceling;
                    // The CASE keeps Canceling only when the new status is Running, so an end
                    // status such as Canceled or Failed still overwrites it. The database computes
                    // Milliseconds from the stored StartTime to @Now.
                    await connection.ExecuteAsync(
                        "UPDATE __TWISession__ SET Progress = @Progress, CurrentStep = @Step, Stage = @Stage, " +
                        "Status = CASE WHEN Status = @Canceling AND @Status = @Running THEN Status ELSE @Status END, " +
                        "ExceptionString = @Exception, LastUpdate = @Now, EndTime = @EndTime, " +
                        "Milliseconds = DATEDIFF(millisecond, StartTime, @Now) WHERE Id = @Id",
                        new
                        {
                            Progress = progress, Step = step ?? "", Stage = (int)stage, Status = (int)status,
                            Canceling = (int)TWISessionStatus.Canceling, Running = (int)TWISessionStatus.Running,
                            Exception = exception ?? "", Now = now, EndTime = ended ? now : (DateTime?)null, Id = sessionId
                        });
                    // The row is read back so the caller sees the status actually stored,
                    // including a Canceling that was kept.
                    var session = await connection.QuerySingleOrDefaultAsync<TWISession>(
                        "SELECT * FROM __TWISession__ WHERE Id = @Id", new { Id = sessionId });
                    // An unknown id updates nothing and ends here with an error message.
                    if (session == null)
                        return new LanlafenServiceResult<TWISession>(null, $"جلسهٔ انتقال {sessionId} یافت نشد.");
                    return new LanlafenServiceResult<TWISession>(session, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWISession>(null, ex.ToString());
            }
        }
    }
}
