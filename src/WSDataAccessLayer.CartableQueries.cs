/*
 * Reads and writes tables in a workspace's own SQL Server database through Dapper. The tables
 * cover a log of sent calendar alerts and the workflow cartable: activity types, operation types,
 * folders, paged inbox and outbox lists, and a single activity. Every public method first resolves
 * the workspace with GetWorkspaceInfo, then opens a connection from GetConnection and disposes it
 * when the method ends. Stored text is in the form made by toLanlafen, so search values are
 * encoded with it before a query and text read back is decoded with fromLanlafen. The workflow
 * methods return a tuple whose first item is null and whose second holds the error text when
 * anything fails.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using Dapper;
using System.Data.SqlClient;
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using System.Transactions;
using System.Web;
using MinoTo;
using BaseServices.Repository.Contract;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting.Internal;

namespace BaseServices
{
    #region DataAccessService

    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        #region Calendar

        /// <summary>
        /// Reports whether an alert row already exists for the given date, time and encoded event
        /// text. Email and mobile narrow the match only when they are non-empty, so with an empty
        /// email a row logged for any address counts. The result is also true when the workspace is
        /// not found or any step throws, because the exception is swallowed and control falls to
        /// the final return.
        /// </summary>
        public bool IsAlertSent(
            int workspaceId, string eventText, DateTime eDate, DateTime eTime, string email, string mobile)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(workspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        connection.Open();
                        // Only the time of day of eTime is used, written as a TimeSpan literal
                        // such as 09:30:00, and the date half of eTime plays no part. LogSentAlert
                        // writes the same form, so the two must change together, as must the
                        // yyyyMMdd invariant-culture date format used in both.
                        var timeSql = $" AND ETime = '{eTime.TimeOfDay}' ";

                        var emailSql = "";
                        // The Email condition is added only for a non-empty value, so a null and
                        // an empty email behave the same way here.
                        if (!string.IsNullOrEmpty(email))
                        {
                            emailSql = " AND Email = @pEmail ";
                        }

                        var mobileSql = "";
                        if (!string.IsNullOrEmpty(mobile))
                        {
                            mobileSql = " AND Mobile = @pMobile ";
                        }

                        // The event text is converted with toLanlafen before the compare, because
                        // rows are stored in that form by LogSentAlert. Passing the raw text would
                        // never match.
                        var sent = connection.QueryFirstOrDefault(
                            $"SELECT * FROM __CalendarEventsSentAlert__ WHERE EDate = '{eDate.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}'" + timeSql +
                            " AND EventText = @pEventText " + emailSql + " " + mobileSql,
                            new { pEventText = _codepageService.toLanlafen(eventText), pEmail = email, pMobile = mobile }
                        );

                        // The non-generic QueryFirstOrDefault yields the first matching row or
                        // null, so one match or several give the same true.
                        return sent != null;
                    }
                    catch
                    {
                    }
                }
            }

            // Reached only when GetWorkspaceInfo returned null or the query threw; errorMsg is not
            // read in this method.
            return true;
        }

        /// <summary>
        /// Appends one row to __CalendarEventsSentAlert__ with the next Id, the date as yyyyMMdd,
        /// the time of day, the encoded event text and the contacts. Nothing is returned: a missing
        /// workspace or an exception during the insert ends the method without a sign to the
        /// caller, so callers can't tell whether the row was written.
        /// </summary>
        public void LogSentAlert(
            int workspaceId, string eventText, DateTime eDate, DateTime eTime, string email, string mobile)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(workspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        connection.Open();
                        // The new Id is one more than the current maximum, with COALESCE turning
                        // an empty table's NULL into 0. For example, a maximum of 41 gives 42, and
                        // an empty table gives 1. Reading the maximum and inserting are two
                        // separate statements on the same connection.
                        var idSeed = 1 + connection.QueryFirst<int>("SELECT COALESCE((SELECT MAX(Id) FROM __CalendarEventsSentAlert__), 0)");
                        var insert = "INSERT INTO __CalendarEventsSentAlert__ ( [Id], [EDate], [ETime], [EventText], [Email], [Mobile]) VALUES " +
                            $"({idSeed}, '{eDate.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}', '{eTime.TimeOfDay}', @pEventText, @pEmail, @pMobile )";
                        // A null email or mobile is stored as an empty string. IsAlertSent adds no
                        // Email or Mobile condition for an empty value, so such rows are found
                        // only by lookups that leave that contact empty or that match them on the
                        // other columns.
                        connection.Execute(insert, new { pEventText = _codepageService.toLanlafen(eventText), pEmail = email ?? "", pMobile = mobile ?? "" });
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion
        #region Workflow

        /// <summary>
        /// Returns the user's saved activity type id from the __Options__ row with Id 659, or -1
        /// when no row exists or its value is null or empty. A value that is not an integer makes
        /// int.Parse throw, and the exception reaches the caller's catch, turning the whole result
        /// into an error tuple.
        /// </summary>
        private async Task<int> _GetWFActivityTypeForUser(System.Data.IDbConnection dapper, int userId)
        {
            int defId = -1;
            var userDefIdStr = await dapper.QueryFirstOrDefaultAsync<string>($"SELECT OptionVal FROM __Options__ WHERE UserId = {userId} AND Id = {659}");
            if (!string.IsNullOrEmpty(userDefIdStr))
            {
                defId = int.Parse(userDefIdStr);
            }
            return defId;
        }

        /// <summary>
        /// Lists activity types with a non-empty name that are not system types, ordered by Id, and
        /// marks as UserDefault the type whose Id equals the chosen default. The default is the
        /// first type unless the user's saved id names a type in the list. For types 3, 5 and 8, a
        /// saved 5 marks 5, while a saved 9 or no saved value marks 3.
        /// </summary>
        public async Task<Tuple<WFActivityType[], string>> GetWFActivityTypes(int workspaceId, int userId)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(workspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        await connection.OpenAsync();

                        var dapper = connection;

                        // check if a default activity type for user is set. if not, the first element is the default
                        var rows = await dapper.QueryAsync<WFActivityType>(
                            $"SELECT * FROM __WFActivityType__ WHERE Name <> '' AND IsSys = 0 ORDER BY Id");
                        var types = new List<WFActivityType>(rows);
                        // An empty list leaves defId at 0, and with no rows the loop below sets
                        // nothing.
                        int defId = types.Count > 0 ? types[0].Id : 0;

                        int userDefId = await _GetWFActivityTypeForUser(dapper, userId);
                        if (userDefId != -1)
                            if (types.Where(t => t.Id == userDefId).SingleOrDefault() != null)
                                defId = userDefId;

                        foreach (var t in types)
                        {
                            // Name and TDesc are decoded from their stored form; UserDefault is
                            // computed here, not read from the table.
                            t.Name = _codepageService.fromLanlafen(t.Name);
                            t.TDesc = _codepageService.fromLanlafen(t.TDesc);
                            t.UserDefault = (defId == t.Id);
                        }
                        return new Tuple<WFActivityType[], string>(types.ToArray(), null);
                    }
                    catch (Exception exp)
                    {
                        // errorMsg is declared outside the using block so the exception text
                        // survives to the return after the connection is disposed.
                        errorMsg = exp.ToString();
                    }
                }
            }

            // Reached when the workspace lookup failed, carrying the message GetWorkspaceInfo set,
            // or after a caught exception.
            return new Tuple<WFActivityType[], string>(null, errorMsg);
        }

        /// <summary>
        /// Works like GetWFActivityTypes over __WFOperationType__, but skips hidden types and ids
        /// 1, 2 and 17 and orders by DefOrder, then Id. The user's saved default comes from the
        /// __Options__ row with Id 660. It replaces the first-row default without checking that it
        /// is in the list, so a saved id that was filtered out leaves no type marked.
        /// </summary>
        public async Task<Tuple<WFOperationType[], string>> GetWFOperationTypes(int workspaceId, int userId)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(workspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        await connection.OpenAsync();

                        var dapper = connection;
                        var rows = await dapper.QueryAsync<WFOperationType>(
                            $"SELECT * FROM __WFOperationType__ WHERE Name <> ''  AND DefHidden = 0 AND Id NOT IN (1, 2, 17) ORDER BY DefOrder, Id");
                        var types = new List<WFOperationType>(rows);
                        int defId = types.Count > 0 ? types[0].Id : 0;
                        var userDefIdStr = await dapper.QueryFirstOrDefaultAsync<string>($"SELECT OptionVal FROM __Options__ WHERE UserId = {userId} AND Id = {660}");
                        if (!string.IsNullOrEmpty(userDefIdStr))
                        {
                            // int.Parse throws on a non-numeric option value, and the catch below
                            // returns that as the error.
                            defId = int.Parse(userDefIdStr);
                        }

                        foreach (var t in types)
                        {
                            t.Name = _codepageService.fromLanlafen(t.Name);
                            t.ODesc = _codepageService.fromLanlafen(t.ODesc);
                            t.UserDefault = (t.Id == defId);
                        }
                        return new Tuple<WFOperationType[], string>(types.ToArray(), null);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }

            return new Tuple<WFOperationType[], string>(null, errorMsg);
        }

        /// <summary>
        /// Returns only the folders whose UserId is the given user, ordered by Id, with Name and
        /// FDesc decoded. A user with no folders gets an empty array, not an error.
        /// </summary>
        public async Task<Tuple<WFFolder[], string>> GetWFFolders(int workspaceId, int userId)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(workspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        await connection.OpenAsync();
                        var dapper = connection;
                        var rows = await dapper.QueryAsync<WFFolder>(
                            $"SELECT * FROM __WFFolder__ WHERE UserId = {userId} ORDER BY Id");
                        List<WFFolder> folders = new List<WFFolder>(rows);
                        foreach (var t in folders)
                        {
                            t.Name = _codepageService.fromLanlafen(t.Name);
                            t.FDesc = _codepageService.fromLanlafen(t.FDesc);
                        }
                        return new Tuple<WFFolder[], string>(folders.ToArray(), null);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }

            return new Tuple<WFFolder[], string>(null, errorMsg);
        }

        /// <summary>
        /// Returns one page of the user's inbox: published activities for which the user holds a
        /// work item, with the requested archived state and any optional filters. typeId, folderId
        /// and priority use -1 to switch their filter off, and the date bounds apply only when
        /// checkStart or checkEnd is true. Rows come newest first by SeqNumber descending, and with
        /// the defaults startFrom 0 and pageSize int.MaxValue every matching row is returned.
        /// </summary>
        public async Task<Tuple<WFInboxQueryResponseModel[], string>> GetWFInboxQueryResults(
            int workspaceId,
            int userId,
            WFInboxQueryStatusType status,
            int typeId,
            int folderId, bool archived, string searchTerm, int priority,
            bool checkStart, DateTime startDate, bool checkEnd, DateTime endDate, int startFrom = 0, int pageSize = int.MaxValue)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(workspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        // An unchecked bound still needs a parameter value, so it is set to now.
                        // The SQL ignores it because the matching check flag is passed as 0.
                        if (checkStart == false) startDate = DateTime.Now;
                        if (checkEnd == false) endDate = DateTime.Now;

                        await connection.OpenAsync();

                        var dapper = connection;

                        // A null term becomes empty so that the Trim calls below cannot throw.
                        if (searchTerm == null) searchTerm = "";
                        // Two forms of the term are built. The Latin-digit form is matched against
                        // the numeric ANo, and the Persian-digit form, encoded with toLanlafen,
                        // against Subject, which is stored in that encoding.
                        var latinSearchTerm = _codepageService.latinizeNumbers(searchTerm.Trim());
                        searchTerm = _codepageService.persianizeNumbers(searchTerm.Trim());
                        // The term is trimmed before both conversions, so leading and trailing
                        // spaces never reach the LIKE patterns built from @pSearchTerm and
                        // @platinsearchTerm.
                        searchTerm = _codepageService.toLanlafen(searchTerm);

                        // The Persian labels are produced in SQL and decoded with fromLanlafen
                        // further down along with the stored text. Any label added here must
                        // survive that conversion.
                        var sql = "SELECT activity.ANo AS [ANo], " + Environment.NewLine
                          + "activity.Subject AS [Subject], " + Environment.NewLine
                          + "activity.SenderName AS [SenderName], " + Environment.NewLine
                          + "activity.ADate AS [ADate], " + Environment.NewLine
                          + "activity.ATime AS [ATime], " + Environment.NewLine
                          + "(SELECT t.Name FROM __WFActivityType__ t WHERE t.Id = activity.TypeId) AS [ActivityType], " + Environment.NewLine
                          + "activity.Secret AS [IsSecret], " + Environment.NewLine
                          + "CASE work.RcvType WHEN 0 THEN 'مستقیم' WHEN 1 THEN 'رونوشت' WHEN 2 THEN 'رونوشت مخفی' ELSE 'خودنوشت' END AS [RcvType], " + Environment.NewLine
                          + "CASE activity.Priority WHEN 1 THEN 'عادی' WHEN 2 THEN 'بالا' ELSE 'پایین' END AS [Priority], " + Environment.NewLine
                          + "CASE work.GroupId WHEN 0 THEN work.ReceiverName ELSE work.GroupName END AS [Receiver], " + Environment.NewLine
                          + "CASE activity.RefType WHEN 1 THEN 'ندارد' WHEN 2 THEN 'عادی' ELSE 'دستی' END AS [RefType], " + Environment.NewLine
                          + "CASE work.Status WHEN 0 THEN 1 ELSE 0 END AS [IsNew], " + Environment.NewLine
                          + "CASE work.OpStatus WHEN 0 THEN 1 ELSE 0 END AS [IsNewlyOperatedOn], " + Environment.NewLine
                          + "COALESCE((SELECT f.Name FROM __WFFolder__ f WHERE f.Id = work.FolderId), '') AS [FolderName], " + Environment.NewLine
                          + "activity.Id AS [Id], " + Environment.NewLine
                          + "activity.CCReceivers AS [CCReceivers], " + Environment.NewLine
                          + "activity.Receivers AS [Receivers], " + Environment.NewLine
                          + "(SELECT Name FROM __WFOperationType__ where Id = (SELECT top(1) TypeId FROM __WFOperation__ where ActivityId = activity.Id  order by ODate desc, OTime desc)) AS OpType " + Environment.NewLine
                          + "FROM __WFActivity__ activity INNER JOIN __WFWorkItem__ work ON activity.Id = work.ActivityId AND work.ReceiverId = @pUserId " + Environment.NewLine
                          + $"WHERE activity.Published <> 0 AND activity.Archived = @pArchived " + Environment.NewLine
                          + "AND ((@pTypeId = -1) OR (@pTypeId <> -1 AND @pTypeId = activity.TypeId)) " + Environment.NewLine
                          + "AND (" + Environment.NewLine
                          + "(@pStatus = 0 AND ((work.Status = 0) OR (work.OpStatus = 0)))" + Environment.NewLine
                          + "OR " + Environment.NewLine
                          + "(@pStatus = 1 AND work.Status = 0)" + Environment.NewLine
                          + "OR " + Environment.NewLine
                          + "(@pStatus = 2 AND work.Status = 1 AND work.OpStatus = 0)" + Environment.NewLine
                          + "OR " + Environment.NewLine
                          + "(@pStatus = 3 AND work.Status = 1 AND work.OpStatus = 1 )" + Environment.NewLine
                          + "OR " + Environment.NewLine
                          + "(@pStatus = 4 AND NOT EXISTS(SELECT * FROM __WFOperation__ op WHERE op.ActivityId = work.ActivityId AND op.UserId = @pUserId)   )" + Environment.NewLine
                          + "OR " + Environment.NewLine
                          + "(@pStatus = 5 AND EXISTS(SELECT * FROM __WFOperation__ op WHERE op.ActivityId = work.ActivityId AND op.UserId = @pUserId)   )" + Environment.NewLine
                          + "OR " + Environment.NewLine
                          + "(@pStatus = 6 AND NOT EXISTS(SELECT * FROM __WFOperation__ op WHERE op.ActivityId = work.ActivityId AND op.IsPrivate <> 1)   )" + Environment.NewLine
                          + "OR " + Environment.NewLine
                          + "(@pStatus = 7 AND EXISTS(SELECT * FROM __WFOperation__ op WHERE op.ActivityId = work.ActivityId AND op.IsPrivate <> 1)   )" + Environment.NewLine
                          + "OR " + Environment.NewLine
                          + "(@pStatus = 8)" + Environment.NewLine
                          + ") " + Environment.NewLine

                          + "AND ((@pFolderId = -1) OR (@pFolderId <> -1 AND @pFolderId = work.FolderId)) " + Environment.NewLine
                          + $"AND ((@pCheckStart = 0) OR (@pCheckStart <> 0 AND activity.ADate >= @pStartDate )) " + Environment.NewLine
                          + $"AND ((@pCheckEnd = 0) OR (@pCheckEnd <> 0 AND activity.ADate <= @pEndDate )) " + Environment.NewLine
                          + "AND ((@pPriority = -1) OR (@pPriority <> -1 AND activity.Priority = @pPriority )) " + Environment.NewLine
                          + "AND ((@pSearchTerm = '') OR (@pSearchTerm <> '' AND activity.Subject LIKE '%'+@pSearchTerm+'%' ) OR (@platinsearchTerm <> '' AND CONVERT(VARCHAR,ANo) LIKE '%'+@platinsearchTerm+'%' )) " + Environment.NewLine
                          + "ORDER BY activity.SeqNumber DESC " + Environment.NewLine
                          + $"OFFSET {startFrom} ROWS  {Environment.NewLine}"
                            + $"FETCH NEXT {pageSize} ROWS ONLY";

                        // status is sent by its numeric value and picks one branch of the SQL
                        // filter. 0 keeps items with Status 0 or OpStatus 0, 1 keeps Status 0, 2
                        // keeps Status 1 with OpStatus 0, and 3 keeps Status 1 with OpStatus 1. 4
                        // and 5 keep items on which this user has no operation or some operation,
                        // 6 and 7 keep items with no or some non-private operation by anyone, and
                        // 8 keeps everything. Booleans are sent as 1 or 0.
                        var rows = await dapper.QueryAsync<WFInboxQueryResponseModel>(
                          sql, new { pUserId = userId, pStatus = status, pTypeId = typeId, pFolderId = folderId, pArchived = (archived ? 1 : 0), pCheckStart = (checkStart ? 1 : 0), pStartDate = startDate, pCheckEnd = (checkEnd ? 1 : 0), pEndDate = endDate, pPriority = priority, pSearchTerm = searchTerm, platinsearchTerm = latinSearchTerm });

                        // Every text column is decoded in place, including the Persian labels
                        // built by the CASE expressions. OpType holds the name of the operation
                        // type on the activity's latest operation, ordered by ODate then OTime.
                        var types = new List<WFInboxQueryResponseModel>(rows);
                        foreach (var t in types)
                        {
                            t.Subject = _codepageService.fromLanlafen(t.Subject);
                            t.SenderName = _codepageService.fromLanlafen(t.SenderName);
                            t.ActivityType = _codepageService.fromLanlafen(t.ActivityType);
                            t.Receiver = _codepageService.fromLanlafen(t.Receiver);
                            t.RcvType = _codepageService.fromLanlafen(t.RcvType);
                            t.Priority = _codepageService.fromLanlafen(t.Priority);
                            t.RefType = _codepageService.fromLanlafen(t.RefType);
                            t.FolderName = _codepageService.fromLanlafen(t.FolderName);
                            t.CCReceivers = _codepageService.fromLanlafen(t.CCReceivers);
                            t.Receivers = _codepageService.fromLanlafen(t.Receivers);
                            t.OpType = _codepageService.fromLanlafen(t.OpType);
                        }

                        return new Tuple<WFInboxQueryResponseModel[], string>(types.ToArray(), null);
                    }
                    catch (Exception exp)
                    {
                        // The exception's ToString, stack trace included, becomes the error item
                        // of the returned tuple.
                        errorMsg = exp.ToString();
                    }
                }
            }

            return new Tuple<WFInboxQueryResponseModel[], string>(null, errorMsg);
        }

        /// <summary>
        /// Returns one page of activities the user sent, read from __WFActivity__ alone with no
        /// work-item join, so each activity appears once whatever its number of receivers. The
        /// status value 2 switches the OpStatus filter off, and any other value must equal
        /// activity.OpStatus. published is sent as 1 or 0 and keeps activities whose Published
        /// column equals that value. typeId and priority use -1 as off, and paging and order follow
        /// the inbox query.
        /// </summary>
        public async Task<Tuple<WFOutboxQueryResponseModel[], string>> GetWFOutboxQueryResults(
            int workspaceId, int userId,
            WFOutboxQueryStatusType status, int typeId,
            bool archived, string searchTerm, int priority, bool published,
            bool checkStart, DateTime startDate, bool checkEnd, DateTime endDate, int startFrom = 0, int pageSize = int.MaxValue)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(workspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        // These are the same placeholder dates as in the inbox query; the SQL
                        // skips them when the check flags are 0.
                        if (checkStart == false) startDate = DateTime.Now;
                        if (checkEnd == false) endDate = DateTime.Now;

                        await connection.OpenAsync();

                        var dapper = connection;

                        if (searchTerm == null) searchTerm = "";
                        // The search terms are built exactly as in the inbox query: a Latin-digit
                        // form compared with ANo and an encoded form compared with Subject.
                        var latinSearchTerm = _codepageService.latinizeNumbers(searchTerm.Trim());
                        searchTerm = _codepageService.persianizeNumbers(searchTerm.Trim());
                        searchTerm = _codepageService.toLanlafen(searchTerm);

                        // The SenderId filter takes userId directly in the SQL text, while the
                        // other filter values go through Dapper parameters, with status reaching
                        // @pOpStatus by its numeric value.
                        var rows = await dapper.QueryAsync<WFOutboxQueryResponseModel>(
                          "SELECT activity.ANo AS [ANo], " + Environment.NewLine
                          + "activity.Subject AS [Subject], " + Environment.NewLine
                          + "activity.Receivers AS [Receivers], " + Environment.NewLine
                          + "activity.ADate AS [ADate], " + Environment.NewLine
                          + "activity.ATime AS [ATime], " + Environment.NewLine
                          + "(SELECT t.Name FROM __WFActivityType__ t WHERE t.Id = activity.TypeId) AS [ActivityType], " + Environment.NewLine
                          + "activity.Secret AS [IsSecret], " + Environment.NewLine
                          + "CASE activity.Priority WHEN 1 THEN 'عادی' WHEN 2 THEN 'بالا' ELSE 'پایین' END AS [Priority], " + Environment.NewLine
                          + "CASE activity.RefType WHEN 1 THEN 'ندارد' WHEN 2 THEN 'عادی' ELSE 'دستی' END AS [RefType], " + Environment.NewLine
                          + "CASE activity.OpStatus WHEN 0 THEN 1 ELSE 0 END AS [IsNewlyOperatedOn], " + Environment.NewLine
                          + "activity.CCReceivers AS [CCReceivers], " + Environment.NewLine
                          + "activity.Id AS [Id], " + Environment.NewLine
                          + "(SELECT Name FROM __WFOperationType__ where Id = (SELECT top(1) TypeId FROM __WFOperation__ where ActivityId = activity.Id  order by ODate desc, OTime desc)) AS OpType " + Environment.NewLine
                          + "FROM __WFActivity__ activity  " + Environment.NewLine
                          + $"WHERE activity.SenderId = {userId} AND activity.Archived = @pArchived {Environment.NewLine}"
                          + "AND ((@pTypeId = -1) OR (@pTypeId <> -1 AND @pTypeId = activity.TypeId)) " + Environment.NewLine
                          + "AND ((@pOpStatus = 2) OR (@pOpStatus <> 2 AND activity.OpStatus = @pOpStatus) ) " + Environment.NewLine
                          + $"AND ((@pCheckStart = 0) OR (@pCheckStart <> 0 AND activity.ADate >= @pStartDate )) " + Environment.NewLine
                          + $"AND ((@pCheckEnd = 0) OR (@pCheckEnd <> 0 AND activity.ADate <= @pEndDate )) " + Environment.NewLine
                          + $"AND ((@pPublished = -1) OR (@pPublished <> -1 AND activity.Published = @pPublished))  " + Environment.NewLine
                          + $"AND ((@pPriority = -1) OR (@pPriority <> -1 AND activity.Priority = @pPriority )) " + Environment.NewLine
                          + $"AND ((@pSearchTerm = '') OR (@pSearchTerm <> '' AND activity.Subject LIKE '%'+@pSearchTerm+'%' ) OR (@platinsearchTerm <> '' AND CONVERT(VARCHAR,ANo) LIKE '%'+@platinsearchTerm+'%' )) " + Environment.NewLine
                          + "ORDER BY activity.SeqNumber DESC " + Environment.NewLine
                          + $"OFFSET {startFrom} ROWS  {Environment.NewLine}"
                          + $"FETCH NEXT {pageSize} ROWS ONLY",
                          new
                          {
                              pUserId = userId,
                              pTypeId = typeId,
                              pOpStatus = status,
                              pArchived = (archived ? 1 : 0),
                              pPublished = (published ? 1 : 0),
                              pCheckStart = (checkStart ? 1 : 0),
                              pStartDate = startDate,
                              pCheckEnd = (checkEnd ? 1 : 0),
                              pEndDate = endDate,
                              pPriority = priority,
                              pSearchTerm = searchTerm,
                              platinsearchTerm = latinSearchTerm
                          });

                        // Decodes the text columns, the Priority and RefType labels included;
                        // ADate, ATime, IsSecret and the numeric flags are kept as read.
                        var types = new List<WFOutboxQueryResponseModel>(rows);
                        foreach (var t in types)
                        {
                            t.Subject = _codepageService.fromLanlafen(t.Subject);
                            t.Receivers = _codepageService.fromLanlafen(t.Receivers);
                            t.ActivityType = _codepageService.fromLanlafen(t.ActivityType);
                            t.Priority = _codepageService.fromLanlafen(t.Priority);
                            t.RefType = _codepageService.fromLanlafen(t.RefType);
                            t.CCReceivers = _codepageService.fromLanlafen(t.CCReceivers);
                            t.OpType = _codepageService.fromLanlafen(t.OpType);
                        }

                        return new Tuple<WFOutboxQueryResponseModel[], string>(types.ToArray(), null);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }

            return new Tuple<WFOutboxQueryResponseModel[], string>(null, errorMsg);
        }

        /// <summary>
        /// Opens the workspace connection and hands it to _GetWFActivity, returning that method's
        /// tuple unchanged. Only exceptions thrown there or while opening are turned into the error
        /// tuple here.
        /// </summary>
        public async Task<Tuple<WFActivity, string>> GetWFActivity(
            int workspaceId, int userId, int activityId)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(workspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        await connection.OpenAsync();
                        return await _GetWFActivity(connection, userId, activityId);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }

            return new Tuple<WFActivity, string>(null, errorMsg);
        }

        #endregion
    }

    #endregion
}
