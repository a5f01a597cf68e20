/*
 * Implements the workflow cartable on a workspace database: activities reach receivers as work
 * items, receivers and sender add operations, and read flags on work items and activities drive
 * the unread counts. Each public method looks up the workspace and opens its own connection. It
 * returns either the result or null/0 with an error text, and a caught exception becomes its text.
 * Viewing through _GetWFActivity resets the flags that CreateNewOperation sets, so the two must
 * change together. Attachments are either reports, rebuilt from stored arguments, or lists,
 * rebuilt from a key/value tree.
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
    /// The workflow cartable: creating work items and operations, the read state that drives the
    /// unread counts, folders, archive, viewing a work item and its attachments.
    /// Work item Status: 0 not seen yet, 1 seen. OpStatus (work item, and the activity for its
    /// sender): 0 an operation not seen yet, 1 none.
    /// </summary>
    public partial class WSDataAccessLayer
    {
        #region Workflow: creating

        /// <summary>
        /// Reserves the next activity id (above every activity and every reservation) for the user;
        /// AddToInboxAsync deletes the reservation once the activity is written.
        /// </summary>
        private async Task<Tuple<int, string>> _ReserverNextActivityId(IDbConnection connection, int userId)
        {
            // The next id is one above the highest id across both activities and reservations, so
            // an id that is reserved but not yet written is not handed out again. With both tables
            // empty, the first id is 1.
            int id = 1 + await connection.QueryFirstAsync<int>(
                "SELECT COALESCE(MAX(Id), 0) FROM (SELECT Id FROM __WFActivity__ UNION ALL SELECT Id FROM __WFReserved__) ids");
            // The reservation row records which user holds the id until the activity is written.
            await connection.ExecuteAsync("INSERT INTO __WFReserved__ (Id, UserId) VALUES (@id, @userId)", new { id, userId });
            // The second item is null here; the Tuple shape matches the other workflow methods,
            // whose second item is an error text.
            return new Tuple<int, string>(id, null);
        }

        /// <summary>
        /// Delegates straight to AddToInboxAsync on the connection the caller has already opened.
        /// </summary>
        private async Task<Tuple<int, string>> _CreateNewActivity(SqlConnection connection, WFActivityNewModel model, int userId) =>
            await AddToInboxAsync(connection, userId, model);

        /// <summary>
        /// Returns AddToInboxAsync's result, or 0 with the error text when the workspace lookup
        /// fails or an exception is thrown.
        /// </summary>
        public async Task<Tuple<int, string>> CreateNewActivity(WFActivityNewModel model, int userId)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(model.WorkspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        await connection.OpenAsync();
                        return await _CreateNewActivity(connection, model, userId);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }
            // Reached only when the workspace lookup failed or an exception was caught; errorMsg
            // then holds the lookup message or the exception text.
            return new Tuple<int, string>(0, errorMsg);
        }

        /// <summary>
        /// Records an operation of a receiver or the sender on a published activity. A public
        /// operation flags the activity as newly operated on for everyone else; the author's own
        /// work item counts as seen up to it.
        /// </summary>
        public async Task<Tuple<int, string>> CreateNewOperation(WFOperationNewModel model, int userId)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(model.WorkspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        await connection.OpenAsync();
                        IDbConnection dapper = connection;
                        // Only published activities can take operations; an unpublished id is
                        // reported as not found.
                        var activity = await dapper.QueryFirstOrDefaultAsync<WFActivity>(
                            "SELECT Id, SenderId FROM __WFActivity__ WHERE Id = @ActivityId AND Published <> 0", new { model.ActivityId });
                        if (activity == null)
                            return new Tuple<int, string>(0, "کار مورد نظر یافت نشد.");
                        // The user must be the sender or hold a work item as receiver; the count
                        // query runs only when the user is not the sender.
                        if (activity.SenderId != userId && await dapper.QueryFirstAsync<int>(
                                "SELECT COUNT(*) FROM __WFWorkItem__ WHERE ActivityId = @ActivityId AND ReceiverId = @userId", new { model.ActivityId, userId }) == 0)
                            return new Tuple<int, string>(0, "کاربر جاری فرستنده یا گیرنده این کار نیست.");

                        var opType = await dapper.QueryFirstOrDefaultAsync<WFOperationType>(
                            "SELECT * FROM __WFOperationType__ WHERE Id = @TypeId", new { model.TypeId });
                        if (opType == null)
                            return new Tuple<int, string>(0, "نوع اقدام معتبر نیست.");
                        // The description is trimmed before the required check, so text made only
                        // of whitespace counts as empty.
                        string desc = (model.ODesc ?? "").Trim();
                        if (opType.DescIsReq && desc == "")
                            return new Tuple<int, string>(0, "لطفا شرح اقدام را وارد کنید.");

                        // The author's name is stored in the database code page; a user that is
                        // not found gives an empty name.
                        var user = (await GetUserOrGroupInfoAsync(userId)).Item1;
                        string userName = _codepageService.toLanlafen(user?.Name ?? "");
                        // Operation ids are numbered per activity from 1, while SeqNumber below is
                        // one above the highest over all operations, which gives an order across
                        // activities.
                        int opId = 1 + await dapper.QueryFirstAsync<int>(
                            "SELECT COALESCE(MAX(Id), 0) FROM __WFOperation__ WHERE ActivityId = @ActivityId", new { model.ActivityId });
                        // FromId/FromName and UserId/UserName both take the current user. ODate is
                        // today with the time cut off (DATEADD of the day count since 0), and
                        // OTime is the current time.
                        await dapper.ExecuteAsync(
                            "INSERT INTO __WFOperation__ (ActivityId, Id, RefOpId, TypeId, FromId, FromName, UserId, UserName, IsPrivate, ODate, OTime, ODesc, SeqNumber) VALUES " +
                            "(@ActivityId, @opId, @RefOpId, @TypeId, @userId, @userName, @userId, @userName, @isPrivate, DATEADD(dd, DATEDIFF(dd, 0, GETDATE()), 0), CAST(GETDATE() AS TIME), @desc, " +
                            "(COALESCE((SELECT MAX(SeqNumber) FROM __WFOperation__), 0) + 1))",
                            new { model.ActivityId, opId, model.RefOpId, model.TypeId, userId, userName, isPrivate = model.IsPrivate ? 1 : 0, desc = _codepageService.toLanlafen(desc) });

                        // A public operation sets OpStatus 0 on every other receiver's work item.
                        // When the author is not the sender, it also sets it on the activity, so
                        // the sender sees it in UnreadOutboxOperations. A private operation leaves
                        // all these flags alone.
                        if (!model.IsPrivate)
                        {
                            await dapper.ExecuteAsync("UPDATE __WFWorkItem__ SET OpStatus = 0 WHERE ActivityId = @ActivityId AND ReceiverId <> @userId", new { model.ActivityId, userId });
                            if (activity.SenderId != userId)
                                await dapper.ExecuteAsync("UPDATE __WFActivity__ SET OpStatus = 0 WHERE Id = @ActivityId", new { model.ActivityId });
                        }
                        // The author's own work item is marked seen up to this operation, so their
                        // own operation never counts as new to them; when the author is only the
                        // sender, no row matches and nothing changes.
                        await dapper.ExecuteAsync("UPDATE __WFWorkItem__ SET Status = 1, LastVisitedOperationId = @opId WHERE ActivityId = @ActivityId AND ReceiverId = @userId",
                            new { model.ActivityId, opId, userId });

                        // Newly uploaded appendices (ObjectId 0, SubFormId -1) move onto the activity,
                        // numbered after its appendices, with the operation's id as SubFormId.
                        foreach (int appendixId in (model.Appendices ?? new int[0]).Where(a => a > 0).OrderBy(a => a))
                        {
                            // An appendix id matches only while it is still unattached (ObjectId
                            // 0, SubFormId -1), so an id already moved updates nothing. Ids are
                            // handled in ascending order, so the new numbers follow that order:
                            // with the activity holding appendices 1 and 2, ids 7 then 9 become 3
                            // and 4.
                            await dapper.ExecuteAsync(
                                "UPDATE __BinAppendix__ SET ObjectId = @ActivityId, SubFormId = @opId, " +
                                "Id = (SELECT COALESCE(MAX(Id), 0) + 1 FROM __BinAppendix__ WHERE SysId = 155 AND FormId = 2 AND ObjectId = @ActivityId AND ObjectFPId = 0) " +
                                "WHERE SysId = 155 AND FormId = 2 AND SubFormId = -1 AND ObjectId = 0 AND ObjectFPId = 0 AND Id = @appendixId",
                                new { model.ActivityId, opId, appendixId });
                        }
                        // The returned id is the per-activity operation id.
                        return new Tuple<int, string>(opId, null);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }
            return new Tuple<int, string>(0, errorMsg);
        }

        #endregion

        #region Workflow: counts, folders, archive

        public async Task<Tuple<WFNotificationStats, string>> GetWFNotificationStats(int workspaceId, int userId)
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
                        // All three counts skip unpublished and archived activities. They count
                        // the user's unseen work items, the user's work items with an unseen
                        // operation, and the user's sent activities with an unseen operation.
                        var stats = await ((IDbConnection)connection).QueryFirstAsync<WFNotificationStats>(
                            "SELECT " +
                            "(SELECT COUNT(*) FROM __WFWorkItem__ w INNER JOIN __WFActivity__ a ON a.Id = w.ActivityId " +
                            " WHERE w.ReceiverId = @userId AND a.Published <> 0 AND a.Archived = 0 AND w.Status = 0) AS UnreadInboxWorks, " +
                            "(SELECT COUNT(*) FROM __WFWorkItem__ w INNER JOIN __WFActivity__ a ON a.Id = w.ActivityId " +
                            " WHERE w.ReceiverId = @userId AND a.Published <> 0 AND a.Archived = 0 AND w.OpStatus = 0) AS UnreadInboxOperations, " +
                            "(SELECT COUNT(*) FROM __WFActivity__ a WHERE a.SenderId = @userId AND a.Published <> 0 AND a.Archived = 0 AND a.OpStatus = 0) AS UnreadOutboxOperations",
                            new { userId });
                        return new Tuple<WFNotificationStats, string>(stats, null);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }
            return new Tuple<WFNotificationStats, string>(null, errorMsg);
        }

        public async Task<Tuple<int, string>> CreateNewFolder(int workspaceId, string name, int userId)
        {
            string errorMsg;
            var ws = GetWorkspaceInfo(workspaceId, out errorMsg);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    try
                    {
                        // The name is trimmed and checked before the connection is opened, so an
                        // empty name costs no round trip.
                        name = (name ?? "").Trim();
                        if (name == "")
                            return new Tuple<int, string>(0, "لطفا نام پوشه را وارد کنید.");
                        await connection.OpenAsync();
                        IDbConnection dapper = connection;
                        // Folder ids are one above the highest over all users' folders, not
                        // numbered per user.
                        int id = 1 + await dapper.QueryFirstAsync<int>("SELECT COALESCE(MAX(Id), 0) FROM __WFFolder__");
                        await dapper.ExecuteAsync("INSERT INTO __WFFolder__ (Id, Name, FDesc, UserId) VALUES (@id, @name, '', @userId)",
                            new { id, name = _codepageService.toLanlafen(name), userId });
                        return new Tuple<int, string>(id, null);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }
            return new Tuple<int, string>(0, errorMsg);
        }

        /// <summary>Files the user's work item in one of the user's folders; folder 0 takes it out.</summary>
        public async Task<string> ChangeWFWorkItemFolder(int workspaceId, int activityId, int workItemId, int folderId, int userId)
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
                        IDbConnection dapper = connection;
                        // Folder 0 skips the check; any other folder must belong to the user, so
                        // another user's folder is reported as not found.
                        if (folderId != 0 && await dapper.QueryFirstAsync<int>(
                                "SELECT COUNT(*) FROM __WFFolder__ WHERE Id = @folderId AND UserId = @userId", new { folderId, userId }) == 0)
                            return "پوشه مورد نظر یافت نشد.";
                        // The ReceiverId condition limits the move to the user's own work item;
                        // zero rows updated means it does not exist or belongs to someone else.
                        if (await dapper.ExecuteAsync(
                                "UPDATE __WFWorkItem__ SET FolderId = @folderId WHERE ActivityId = @activityId AND Id = @workItemId AND ReceiverId = @userId",
                                new { folderId, activityId, workItemId, userId }) == 0)
                            return "کار مورد نظر در کارتابل کاربر جاری یافت نشد.";
                        return null;
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }
            return errorMsg;
        }

        /// <summary>Archives an activity of the user (sent or received), or brings it back.</summary>
        public async Task<Tuple<WFActivity, string>> ArchiveWFActivity(int workspaceId, int activityId, int userId, bool archive)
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
                        IDbConnection dapper = connection;
                        // The user may archive when they are the sender, the FromId or a receiver.
                        // The Archived flag is on the activity, so it changes for every
                        // participant and removes the activity from all three unread counts.
                        if (await dapper.ExecuteAsync(
                                "UPDATE __WFActivity__ SET Archived = @archived WHERE Id = @activityId AND (SenderId = @userId OR FromId = @userId " +
                                "OR EXISTS (SELECT * FROM __WFWorkItem__ w WHERE w.ActivityId = @activityId AND w.ReceiverId = @userId))",
                                new { archived = archive ? 1 : 0, activityId, userId }) == 0)
                            return new Tuple<WFActivity, string>(null, "کار مورد نظر در کارتابل کاربر جاری یافت نشد.");
                        // The activity is re-read through _GetWFActivity, which also marks it seen
                        // for this user.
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

        #region Workflow: viewing

        /// <summary>
        /// The activity with its work items, operations (others' private ones left out, answers
        /// nested under what they answer), attachments and appendices; null, with no message, when
        /// the user neither sent nor received it. Viewing marks the user's work item seen up to the
        /// last operation, and, for the sender, the activity's operations as seen.
        /// </summary>
        private async Task<Tuple<WFActivity, string>> _GetWFActivity(SqlConnection connection, int userId, int activityId)
        {
            IDbConnection dapper = connection;
            // ActivityType is read by a subquery, so an unknown TypeId leaves it null instead of
            // dropping the activity.
            var activity = await dapper.QueryFirstOrDefaultAsync<WFActivity>(
                "SELECT a.Id, a.ANo, a.ADate, a.ATime, a.FromId, a.FromName, a.SenderId, a.SenderName, a.Receivers, a.CCReceivers, a.TypeId, " +
                "(SELECT t.Name FROM __WFActivityType__ t WHERE t.Id = a.TypeId) AS ActivityType, a.Subject, a.Content, a.RefId, a.RefType, " +
                "a.Priority, a.Secret, a.Published, a.Archived, a.OpStatus, a.SeqNumber FROM __WFActivity__ a WHERE a.Id = @activityId", new { activityId });
            if (activity == null)
                return new Tuple<WFActivity, string>(null, "کار مورد نظر یافت نشد.");

            activity.WorkItems = (await dapper.QueryAsync<WFWorkItem>(
                "SELECT * FROM __WFWorkItem__ WHERE ActivityId = @activityId ORDER BY Id", new { activityId })).ToArray();
            // WorkItem is the user's own work item; when the same receiver has several, the lowest
            // id is taken.
            activity.WorkItem = activity.WorkItems.FirstOrDefault(w => w.ReceiverId == userId);
            bool isSender = activity.SenderId == userId || activity.FromId == userId;
            // Unlike a missing activity, this case returns no message.
            if (activity.WorkItem == null && !isSender)
                return new Tuple<WFActivity, string>(null, null);

            foreach (var w in activity.WorkItems)
            {
                w.ReceiverName = _codepageService.fromLanlafen(w.ReceiverName);
                w.GroupName = _codepageService.fromLanlafen(w.GroupName);
            }
            // Folder 0 means unfiled, so no folder is looked up; a folder id with no row leaves
            // Folder null.
            if (activity.WorkItem != null && activity.WorkItem.FolderId != 0)
            {
                activity.WorkItem.Folder = await dapper.QueryFirstOrDefaultAsync<WFFolder>(
                    "SELECT * FROM __WFFolder__ WHERE Id = @FolderId", new { activity.WorkItem.FolderId });
                if (activity.WorkItem.Folder != null)
                    activity.WorkItem.Folder.Name = _codepageService.fromLanlafen(activity.WorkItem.Folder.Name);
            }

            var opTypes = (await dapper.QueryAsync<WFOperationType>("SELECT * FROM __WFOperationType__")).ToDictionary(t => t.Id);
            foreach (var t in opTypes.Values)
            {
                t.Name = _codepageService.fromLanlafen(t.Name);
                t.ODesc = _codepageService.fromLanlafen(t.ODesc);
            }
            // When the user has no work item (a sender only), lastVisited is int.MaxValue, so no
            // operation is flagged as new.
            int lastVisited = activity.WorkItem?.LastVisitedOperationId ?? int.MaxValue;
            // Other users' private operations are filtered out in SQL, so they are also absent
            // from replies and from lastOpId.
            var operations = (await dapper.QueryAsync<WFOperation>(
                "SELECT ActivityId, Id, RefOpId, TypeId, FromId, FromName, UserId, UserName, IsPrivate, ODate, OTime, ODesc, SeqNumber " +
                "FROM __WFOperation__ WHERE ActivityId = @activityId AND (IsPrivate = 0 OR UserId = @userId) ORDER BY Id",
                new { activityId, userId })).ToList();
            foreach (var op in operations)
            {
                op.FromName = _codepageService.fromLanlafen(op.FromName);
                op.UserName = _codepageService.fromLanlafen(op.UserName);
                op.ODesc = _codepageService.fromLanlafen(op.ODesc);
                op.OperationType = opTypes.TryGetValue(op.TypeId, out var opType) ? opType : null;
                // An operation is new to the user when someone else wrote it after the last one
                // the user saw: with LastVisitedOperationId 3, others' operations 4 and 5 are new.
                op.IsNew = op.UserId != userId && op.Id > lastVisited;
                // Each operation's appendices are fetched with its id, and the activity's own
                // further down with -1, in one call per operation.
                op.Appendixes = _GetBinAppendicesStructured(connection, (int)Enums.SubSystems.Cartable, 2, op.Id, activityId, 0, userId);
                // Replies point to the same objects as the flat list, so an operation nested here
                // remains in the list until the top-level filter below.
                op.Replies = operations.Where(r => r.RefOpId == op.Id && r.RefOpId != 0).ToArray();
            }
            // lastOpId counts only the operations the user can see; with none it is 0.
            int lastOpId = operations.Count == 0 ? 0 : operations.Max(o => o.Id);
            foreach (var w in activity.WorkItems)
                w.HasSeenLastOperation = w.LastVisitedOperationId >= lastOpId;
            // The top level holds operations that answer nothing and answers whose target is not
            // visible, such as a reply to another user's private operation, so no visible
            // operation is lost from the tree.
            activity.Operations = operations.Where(op => op.RefOpId == 0 || !operations.Any(o => o.Id == op.RefOpId)).ToArray();

            activity.Attachments = (await dapper.QueryAsync<WFAttachment>(
                "SELECT * FROM __WFAttachment__ WHERE ActivityId = @activityId ORDER BY Id", new { activityId })).ToArray();
            // All of the activity's arguments are read once and split among the attachments in
            // memory by AttachmentId.
            var arguments = (await dapper.QueryAsync<WFArgument>(
                "SELECT * FROM __WFArgument__ WHERE ActivityId = @activityId ORDER BY AttachmentId, Id", new { activityId })).ToList();
            foreach (var att in activity.Attachments)
            {
                att.Name = _codepageService.fromLanlafen(att.Name);
                att.UserName = _codepageService.fromLanlafen(att.UserName);
                att.ADesc = _codepageService.fromLanlafen(att.ADesc);
                att.Arguments = arguments.Where(a => a.AttachmentId == att.Id).ToArray();
            }
            // Passes -1 in the place where the per-operation calls pass the operation id.
            activity.Appendixes = _GetBinAppendicesStructured(connection, (int)Enums.SubSystems.Cartable, 2, -1, activityId, 0, userId);

            activity.Subject = _codepageService.fromLanlafen(activity.Subject);
            activity.Content = _codepageService.fromLanlafen(activity.Content);
            activity.FromName = _codepageService.fromLanlafen(activity.FromName);
            activity.SenderName = _codepageService.fromLanlafen(activity.SenderName);
            activity.Receivers = _codepageService.fromLanlafen(activity.Receivers);
            activity.CCReceivers = _codepageService.fromLanlafen(activity.CCReceivers);
            activity.ActivityType = _codepageService.fromLanlafen(activity.ActivityType);

            // Viewing marks the user's work item seen with no unseen operation and moves
            // LastVisitedOperationId to lastOpId. The returned objects were read before this
            // update, so IsNew, HasSeenLastOperation and the status fields still show the state
            // before this visit.
            if (activity.WorkItem != null)
                await dapper.ExecuteAsync(
                    "UPDATE __WFWorkItem__ SET Status = 1, OpStatus = 1, LastVisitedOperationId = @last WHERE ActivityId = @activityId AND ReceiverId = @userId",
                    new { last = lastOpId, activityId, userId });
            // A sender (or FromId) who views the activity clears its OpStatus, which removes it
            // from UnreadOutboxOperations.
            if (isSender)
                await dapper.ExecuteAsync("UPDATE __WFActivity__ SET OpStatus = 1 WHERE Id = @activityId", new { activityId });
            return new Tuple<WFActivity, string>(activity, null);
        }

        public async Task<Tuple<WFAttachment, string>> PrepareFormWFAttachmentRecord(int workspaceId, int userId, int sysId, int formId, int fpId, string entityNo)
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
                        // The record itself is built by _PrepareFormWFAttachmentRecord on this
                        // connection.
                        return new Tuple<WFAttachment, string>(
                            await _PrepareFormWFAttachmentRecord(connection, userId, sysId, formId, fpId, entityNo), null);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }
            return new Tuple<WFAttachment, string>(null, errorMsg);
        }

        /// <summary>
        /// A list attachment read back from its key/value store (the tree _PrepareKeyValueStore
        /// writes): the title, the fields and one array of cells a record.
        /// </summary>
        public async Task<Tuple<WFKeyValueStoreData, string>> GetKeyValueStoreData(int workspaceId, int activityId, int attachmentId)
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
                        IDbConnection dapper = connection;
                        var attachment = await dapper.QueryFirstOrDefaultAsync<WFAttachment>(
                            "SELECT * FROM __WFAttachment__ WHERE ActivityId = @activityId AND Id = @attachmentId", new { activityId, attachmentId });
                        if (attachment == null)
                            return new Tuple<WFKeyValueStoreData, string>(null, "پیوست مورد نظر یافت نشد.");
                        // The title is read before StoreId is checked; with StoreId 0 or no store
                        // row, the attachment is treated as not being a list.
                        string title = await dapper.QueryFirstOrDefaultAsync<string>(
                            "SELECT Title FROM __WFKeyValueStore__ WHERE Id = @StoreId", new { attachment.StoreId });
                        if (attachment.StoreId == 0 || title == null)
                            return new Tuple<WFKeyValueStoreData, string>(null, "پیوست مورد نظر لیست نیست.");
                        attachment.Name = _codepageService.fromLanlafen(attachment.Name);
                        attachment.UserName = _codepageService.fromLanlafen(attachment.UserName);
                        attachment.ADesc = _codepageService.fromLanlafen(attachment.ADesc);
                        attachment.Arguments = new WFArgument[0];

                        // The whole tree of the store is loaded once and walked in memory;
                        // ParentId 0 marks the root nodes.
                        var nodes = (await dapper.QueryAsync<WFKeyValueNode>(
                            "SELECT Id, ParentId, KeyName, RecordValue FROM __WFKeyValue__ WHERE StoreId = @StoreId ORDER BY Id", new { attachment.StoreId })).ToList();
                        // Children filters by parent and, when a key is given, by KeyName; Child
                        // takes the value of the first matching node, or null when none matches.
                        IEnumerable<WFKeyValueNode> Children(int parentId, string key = null) =>
                            nodes.Where(n => n.ParentId == parentId && (key == null || n.KeyName == key));
                        string Child(int parentId, string key) => Children(parentId, key).Select(n => n.RecordValue).FirstOrDefault();

                        var data = new WFKeyValueStoreData { Attachment = attachment, Title = _codepageService.fromLanlafen(title) };
                        var formInfo = Children(0, "FormInfo").FirstOrDefault();
                        // A missing FormInfo node, or a WriteOnlyFldCount that is not a number,
                        // gives 0.
                        data.WriteOnlyFldCount = formInfo != null && int.TryParse(Child(formInfo.Id, "WriteOnlyFldCount"), out var n) ? n : 0;
                        // Fields are the Field nodes under every root Fields node, in id order.
                        // Each field's value is its name in the stored code page, which is also
                        // the key of its cell in every record.
                        var fields = Children(0, "Fields").SelectMany(f => Children(f.Id, "Field")).ToList();
                        data.Fields = fields.Select(f => new WFKeyValueField
                        {
                            Name = _codepageService.fromLanlafen(f.RecordValue),
                            Width = int.TryParse(Child(f.Id, "Width"), out var w) ? w : 0,
                            Format = int.TryParse(Child(f.Id, "Format"), out var fm) ? fm : 0,
                            DecimalPoint = int.TryParse(Child(f.Id, "DecimalPoint"), out var d) ? d : 0
                        }).ToArray();
                        // Each record becomes one cell per field, in field order, looked up by the
                        // field's stored name. A missing cell gives an empty string, so every row
                        // has as many cells as there are Fields.
                        data.Records = Children(0, "Records").SelectMany(r => Children(r.Id, "Record"))
                            .Select(rec => fields.Select(f => _codepageService.fromLanlafen(Child(rec.Id, f.RecordValue) ?? "")).ToArray())
                            .ToArray();
                        return new Tuple<WFKeyValueStoreData, string>(data, null);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }
            return new Tuple<WFKeyValueStoreData, string>(null, errorMsg);
        }

        /// <summary>
        /// A report attachment's report (the one that stands for the attached form: its SysId,
        /// FormId and SubFormId) with its parameters valued from the attachment's arguments, each
        /// argument (AName "Id", ADataType "int") giving the parameter of that SysName and SysDataType
        /// ("@Id", "int").
        /// </summary>
        public async Task<Tuple<CartableUserReportInfo, string>> GetReportAttachmentArguments(int workspaceId, int activityId, int attachmentId)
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
                        IDbConnection dapper = connection;
                        var attachment = await dapper.QueryFirstOrDefaultAsync<WFAttachment>(
                            "SELECT * FROM __WFAttachment__ WHERE ActivityId = @activityId AND Id = @attachmentId", new { activityId, attachmentId });
                        if (attachment == null)
                            return new Tuple<CartableUserReportInfo, string>(null, "پیوست مورد نظر یافت نشد.");
                        var report = await dapper.QueryFirstOrDefaultAsync<URReport>(
                            "SELECT TOP 1 * FROM __URReport__ WHERE SysId = @SysId AND FormId = @FormId AND SubFormId = @SubFormId ORDER BY Id",
                            new { attachment.SysId, attachment.FormId, attachment.SubFormId });
                        if (report == null || attachment.StoreId != 0)   // a list is read back through GetKeyValueStoreData
                            return new Tuple<CartableUserReportInfo, string>(null, "گزارش پیوست مورد نظر یافت نشد.");
                        // Arguments are keyed as '@name:type', with '@' added only when the name
                        // lacks it: AName 'Id' with ADataType 'int' gives '@Id:int'. Among
                        // duplicate keys, the value of the lowest argument id is kept.
                        var arguments = (await dapper.QueryAsync<WFArgument>(
                            "SELECT * FROM __WFArgument__ WHERE ActivityId = @activityId AND AttachmentId = @attachmentId ORDER BY Id", new { activityId, attachmentId }))
                            .GroupBy(a => (a.AName.StartsWith("@") ? "" : "@") + a.AName + ":" + a.ADataType).ToDictionary(g => g.Key, g => g.First().AValue);
                        // errorMsg is reused as the out parameter, so a non-empty message from
                        // GetReportParams ends the call with that message.
                        var reportParams = GetReportParams(connection, workspaceId, report.Id, attachment.ObjFPId, attachment.UserId, arguments, out errorMsg);
                        if (!string.IsNullOrEmpty(errorMsg))
                            return new Tuple<CartableUserReportInfo, string>(null, errorMsg);
                        // ParamValues repeats each parameter's CurrentValue in the same order as
                        // Params.
                        return new Tuple<CartableUserReportInfo, string>(new CartableUserReportInfo
                        {
                            ReportId = report.Id,
                            FpId = attachment.ObjFPId,
                            Report = GetReportInfo(connection, report.Id, out _),
                            Params = reportParams,
                            ParamValues = reportParams.Select(p => p.CurrentValue).ToArray()
                        }, null);
                    }
                    catch (Exception exp)
                    {
                        errorMsg = exp.ToString();
                    }
                }
            }
            return new Tuple<CartableUserReportInfo, string>(null, errorMsg);
        }

        #endregion

        /// <summary>
        /// A row of __WFKeyValue__ and one node of the key/value tree: ParentId points at the
        /// parent node (0 for a root), KeyName is its key and RecordValue its value.
        /// </summary>
        private class WFKeyValueNode
        {
            public int Id { get; set; }
            public int ParentId { get; set; }
            public string KeyName { get; set; }
            public string RecordValue { get; set; }
        }
    }
}
