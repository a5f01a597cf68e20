/*
 * Turns report rows into a draft workflow activity with an attached key/value store, and creates,
 * updates or moves accounting-chart widgets on a user's web dashboard. SendSelectedRowsToCartable
 * fetches every report row, opens the workspace connection and picks an activity type. It creates
 * a draft activity, calls _PrepareKeyValueStore to write the rows as a tree of key/value records,
 * then inserts an attachment row that ties the activity to that store. If a later step fails,
 * earlier inserts are undone by deleting rows by Id. The dashboard methods open one workspace
 * connection per call, take new ids and orders from MAX()+1, and link widgets to users through
 * __WebDashboardPageWidget__. Failures are returned as an error string inside the result rather
 * than thrown.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TadbirCodePageServices;
using TadbirColumnMetaInfo = MinoTo.LanlafenColumnMetaInfo;
using TadbirUserGroup = MinoTo.LanlafenUserGroup;
using MinoTo;
using BaseServices.Repository.Contract;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        #region Cartable Interactions

        /// <summary>
        /// Writes the report's column definitions and rows as a tree under a new
        /// __WFKeyValueStore__ row. It returns (storeId, "") on success and (0, message) on
        /// failure. Top-level nodes have ParentId 0: FormInfo (with child WriteOnlyFldCount),
        /// Fields (one Field child per column, each with Width, Format and DecimalPoint children),
        /// and Records (one Record child per row, each with one child per cell).
        /// </summary>
        private async Task<Tuple<int, string>> _PrepareKeyValueStore(SqlConnection connection, string listTitle, URReport reportInfo, string[][] data)
        {
            try
            {
                // Positions in columnsInfo line up with positions in each data row. The field loop
                // and the cell loop both index into this array, so its order must match the column
                // order of data.
                TadbirColumnMetaInfo[] columnsInfo = GetReportColumns(connection, reportInfo.Id, out string errMsg);
                if (!string.IsNullOrEmpty(errMsg))
                {
                    return new Tuple<int, string>(0, errMsg);
                }

                IDbConnection dapper = connection;
                // The next store id is the current maximum plus one. An empty table gives COALESCE
                // 0, so the first store gets Id 1.
                int lastId = await dapper.QueryFirstAsync<int>("SELECT COALESCE(MAX(Id), 0) FROM __WFKeyValueStore__");
                int storeId = lastId + 1;

                // Only the title goes through a parameter. storeId is a computed integer and is
                // written into the SQL text directly.
                string query = "INSERT INTO __WFKeyValueStore__ (Id, Title) VALUES(" + Environment.NewLine +
                    $"{storeId}, --Id" + Environment.NewLine +
                    "@Title-- Title" + Environment.NewLine +
                ")";
                await dapper.ExecuteAsync(query, new { Title = _codepageService.toTadbir(listTitle) ?? "" });

                // id numbers the __WFKeyValue__ rows inside this store, starting at 1. Every
                // insert below increments it first, so ids are unique and ascending within the
                // store. parentId 0 marks a top-level node.
                int parentId = 0;
                int id = 1;

                query = "INSERT INTO __WFKeyValue__ ( StoreId, Id, ParentId, KeyName, RecordValue) VALUES (" + Environment.NewLine +
                    $"{storeId},  --StoreId" + Environment.NewLine +
                    $"{id},  --Id" + Environment.NewLine +
                    $"{parentId},  --ParentId" + Environment.NewLine +

                    "'FormInfo',  --KeyName" + Environment.NewLine +
                    "''-- RecordValue" + Environment.NewLine +
                ")";
                await dapper.ExecuteAsync(query);

                // The FormInfo row (id 1) becomes the parent, so WriteOnlyFldCount is stored as
                // its child with id 2 and the report's HiddenFieldCount as its value.
                parentId = id;
                id++;

                query = "INSERT INTO __WFKeyValue__ ( StoreId, Id, ParentId, KeyName, RecordValue) VALUES (" + Environment.NewLine +
                    $"{storeId},  --StoreId" + Environment.NewLine +
                    $"{id},  --Id" + Environment.NewLine +
                    $"{parentId},  --ParentId" + Environment.NewLine +

                    "'WriteOnlyFldCount',  --KeyName" + Environment.NewLine +
                    $"'{reportInfo.HiddenFieldCount}'-- RecordValue" + Environment.NewLine +
                ")";
                await dapper.ExecuteAsync(query);

                // parentId goes back to 0 so that Fields (id 3) is a top-level node and not a
                // second child of FormInfo.
                parentId = 0;
                id++;

                query = "INSERT INTO __WFKeyValue__ ( StoreId, Id, ParentId, KeyName, RecordValue) VALUES (" + Environment.NewLine +
                    $"{storeId},  --StoreId" + Environment.NewLine +
                    $"{id},  --Id" + Environment.NewLine +
                    $"{parentId},  --ParentId" + Environment.NewLine +

                    "'Fields',  --KeyName" + Environment.NewLine +
                    "''-- RecordValue" + Environment.NewLine +
                ")";
                await dapper.ExecuteAsync(query);

                // The Fields node id is kept because every Field row below hangs under it, while
                // parentId itself is reused for each field's attributes.
                int fieldsId = id;

                // The loop starts at 1, so column 0 gets no Field entry; the row loop skips cell 0
                // for the same reason. Each column uses four ids. Example with three columns:
                // Fields is 3, column 1 takes 4–7 (Field, Width, Format, DecimalPoint), and column
                // 2 takes 8–11.
                for (int i = 1; i < columnsInfo.Length; i++)
                {
                    TadbirColumnMetaInfo column = columnsInfo[i];
                    // Maps the SQL type to the DbFarType value that is stored as Format. The
                    // mapping overwrites TadbirDataType on the shared column object, and the row
                    // loop later reads that overwritten value to decide which cells get float
                    // formatting.
                    switch (column.SqlDataType)
                    {
                        case "datetime":
                            // A datetime column that arrived typed as ftDouble becomes
                            // ftShamsiTime; any other datetime column becomes ftTime.
                            if (column.TadbirDataType == DbFarType.ftDouble)
                                column.TadbirDataType = DbFarType.ftShamsiTime;
                            else
                                column.TadbirDataType = DbFarType.ftTime;
                            break;
                        case "int":
                        case "smallint":
                            column.TadbirDataType = DbFarType.ftInt;
                            break;
                        case "float":
                            column.TadbirDataType = DbFarType.ftDouble;
                            break;
                        // Unlisted SQL types become ftString, except columns already typed ftInt,
                        // which keep that type.
                        default:
                            if (column.TadbirDataType != DbFarType.ftInt)
                                column.TadbirDataType = DbFarType.ftString;
                            break;
                    }

                    // Every Field is attached to the Fields node, not to the previous field's
                    // attributes.
                    parentId = fieldsId;

                    id++;
                    query = "INSERT INTO __WFKeyValue__ ( StoreId, Id, ParentId, KeyName, RecordValue) VALUES (" + Environment.NewLine +
                        $"{storeId},  --StoreId" + Environment.NewLine +
                        $"{id},  --Id" + Environment.NewLine +
                        $"{parentId},  --ParentId" + Environment.NewLine +
                        $"'Field',  --KeyName" + Environment.NewLine +
                        "@RecordValue-- RecordValue" + Environment.NewLine +
                    ")";
                    await dapper.ExecuteAsync(query, new { RecordValue = _codepageService.toTadbir(column.Name) ?? "" });

                    // The Field row's own id becomes the parent of its three attribute rows. Width
                    // is always the constant 120.
                    parentId = id;
                    id++;
                    query = "INSERT INTO __WFKeyValue__ ( StoreId, Id, ParentId, KeyName, RecordValue) VALUES (" + Environment.NewLine +
                        $"{storeId},  --StoreId" + Environment.NewLine +
                        $"{id},  --Id" + Environment.NewLine +
                        $"{parentId},  --ParentId" + Environment.NewLine +
                        $"'Width',  --KeyName" + Environment.NewLine +
                        $"'120'-- RecordValue" + Environment.NewLine +
                    ")";
                    await dapper.ExecuteAsync(query);

                    id++;
                    query = "INSERT INTO __WFKeyValue__ ( StoreId, Id, ParentId, KeyName, RecordValue) VALUES (" + Environment.NewLine +
                        $"{storeId},  --StoreId" + Environment.NewLine +
                        $"{id},  --Id" + Environment.NewLine +
                        $"{parentId},  --ParentId" + Environment.NewLine +
                        $"'Format',  --KeyName" + Environment.NewLine +
                        $"'{(int) column.TadbirDataType}'-- RecordValue" + Environment.NewLine +
                    ")";
                    // Format stores the integer value of the mapped DbFarType enum, as a quoted
                    // string.
                    await dapper.ExecuteAsync(query);

                    id++;
                    query = "INSERT INTO __WFKeyValue__ ( StoreId, Id, ParentId, KeyName, RecordValue) VALUES (" + Environment.NewLine +
                        $"{storeId},  --StoreId" + Environment.NewLine +
                        $"{id},  --Id" + Environment.NewLine +
                        $"{parentId},  --ParentId" + Environment.NewLine +
                        $"'DecimalPoint',  --KeyName" + Environment.NewLine +
                        $"'{column.DecimalCount}'-- RecordValue" + Environment.NewLine +
                    ")";
                    await dapper.ExecuteAsync(query);
                }

                // Records is another top-level node. Its id comes right after the last attribute
                // of the last field, for example 12 in the three-column example.
                parentId = 0;
                id++;
                query = "INSERT INTO __WFKeyValue__ ( StoreId, Id, ParentId, KeyName, RecordValue) VALUES (" + Environment.NewLine +
                    $"{storeId},  --StoreId" + Environment.NewLine +
                    $"{id},  --Id" + Environment.NewLine +
                    $"{parentId},  --ParentId" + Environment.NewLine +

                    "'Records',  --KeyName" + Environment.NewLine +
                    "''-- RecordValue" + Environment.NewLine +
                ")";
                await dapper.ExecuteAsync(query);

                int recordsId = id;

                // Each row gets a Record node under Records, and its cells become children of that
                // node. In the example, the first row's Record is 13 and its two kept cells are 14
                // and 15.
                foreach (string[] row in data)
                {
                    parentId = recordsId;
                    id++;
                    query = "INSERT INTO __WFKeyValue__ ( StoreId, Id, ParentId, KeyName, RecordValue) VALUES (" + Environment.NewLine +
                        $"{storeId},  --StoreId" + Environment.NewLine +
                        $"{id},  --Id" + Environment.NewLine +
                        $"{parentId},  --ParentId" + Environment.NewLine +

                        "'Record',  --KeyName" + Environment.NewLine +
                        "''-- RecordValue" + Environment.NewLine +
                    ")";
                    await dapper.ExecuteAsync(query);

                    parentId = id;
                    // This flag lets the first pass of the inner loop skip cell 0, matching the
                    // field loop that starts at column 1. Every later cell is written.
                    bool skippedRow = false;
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (!skippedRow)
                        {
                            skippedRow = true;
                            continue;
                        }

                        // Only columns that the mapping turned into ftDouble (SQL float) go
                        // through FormatValueToSql. The formatted value replaces the cell in the
                        // caller's array. A row with more cells than columnsInfo throws on this
                        // index, and the catch below turns that into (0, message).
                        if (columnsInfo[i].TadbirDataType == DbFarType.ftDouble) 
                        {
                            row[i] = FormatValueToSql(row[i], "float");
                        }
                        id++;
                        query = "INSERT INTO __WFKeyValue__ ( StoreId, Id, ParentId, KeyName, RecordValue) VALUES (" + Environment.NewLine +
                            $"{storeId},  --StoreId" + Environment.NewLine +
                            $"{id},  --Id" + Environment.NewLine +
                            $"{parentId},  --ParentId" + Environment.NewLine +

                            "@KeyName,  --KeyName" + Environment.NewLine +
                            "@RecordValue-- RecordValue" + Environment.NewLine +
                        ")";
                        // The key of each cell is its column name and the value is the cell text.
                        // Both are converted by the code-page service, and null becomes an empty
                        // string.
                        await dapper.ExecuteAsync(query, new
                        {
                            KeyName = _codepageService.toTadbir(columnsInfo[i].Name) ?? "",
                            RecordValue = _codepageService.toTadbir(row[i]) ?? ""
                        });
                    }
                }

                return new Tuple<int, string>(storeId, "");
            }
            catch (Exception exc)
            {
                // Any exception becomes (0, exception text). Rows inserted before the exception
                // are not deleted by this method; the caller only deletes the activity.
                return new Tuple<int, string>(0, exc.ToString());
            }
        }

        // This method creates a new activity with Draft=true. And creates a temporary think table to place the list into it.
        // One attachment will be inserted in __WFAttacment__ referenced to this new store.
        public async Task<Tuple<int, string>> SendSelectedRowsToCartable(SendListToCartableParams dataRetrievalParams, int userId)
        {
            dataRetrievalParams.PageSize = -1; // part of a hack to retrieve all rows.
            // GetReportData reports problems in two ways: one message in errMsg and a list in
            // errMsgs. Both are checked before any database write.
            PaginatedStringArrayData data = GetReportData(dataRetrievalParams, userId, out string[] errMsgs, out string errMsg);
            if (!string.IsNullOrEmpty(errMsg))
            {
                return new Tuple<int, string>(0, errMsg);
            }

            if (errMsgs != null)
            {
                // The loop returns on its first pass, so only the first entry of errMsgs reaches
                // the caller, and an empty array lets execution continue.
                foreach (string err in errMsgs)
                {
                    return new Tuple<int, string>(0, err);
                }
            }

            // An empty result stops here with an error message, before an activity or store is
            // created.
            if (data.Data.Length == 0)
            {
                return new Tuple<int, string>(0, "لیست نهایی اطلاعات خالی است.");
            }

            try
            {
                // When the workspace lookup returns null, the method returns the lookup's errMsg
                // (see the else branch).
                WorkSpace wsInf = GetWorkspaceInfo(dataRetrievalParams.WorkspaceId, out errMsg);
                if (wsInf != null)
                {
                    using (SqlConnection connection = GetConnection(wsInf))
                    {
                        await connection.OpenAsync();

                        IDbConnection dapper = connection;

                        // Only named, non-system activity types can be picked, ordered by Id so
                        // that the default choice is stable.
                        IEnumerable<WFActivityType> actTypes = await dapper.QueryAsync<WFActivityType>(
                            "SELECT * FROM __WFActivityType__ WHERE Name <> '' AND IsSys = 0 ORDER BY Id");
                        List<WFActivityType> types = new List<WFActivityType>(actTypes);
                        // By default the lowest-Id candidate is used, or 0 if there is none.
                        // Example: candidates 3, 5 and 9 with a user default of 5 gives 5; a user
                        // default of 7 (not a candidate) or -1 keeps 3.
                        int defTypeId = types.Count > 0 ? types[0].Id : 0;

                        int userDefId = await _GetWFActivityTypeForUser(dapper, userId);
                        if (userDefId != -1 && types.Where(t => t.Id == userDefId).SingleOrDefault() != null)
                        {
                            defTypeId = userDefId;
                        }

                        // The activity is a non-secret draft with priority 1, no receivers,
                        // appendices or forms, and fixed greeting text as content. The report list
                        // reaches it only through the attachment inserted below.
                        WFActivityNewModel activity = new WFActivityNewModel
                        {
                            Draft = true,
                            WorkspaceId = dataRetrievalParams.WorkspaceId,
                            TypeId = defTypeId,
                            Subject = dataRetrievalParams.ListTitle,
                            Content = "با سلام" + Environment.NewLine +
                            "لیست پیوست  جهت ملاحظه خدمتتان ارسال می گردد." + Environment.NewLine +
                            "با تشکر",
                            Secret = false,
                            RefType = 0,
                            RefId = 0,
                            Appendices = new int[0],
                            AttachedForms = new WFAttachment[0],
                            Priority = 1,
                            Receivers = new WFActivityNewModelReceiver[0]
                        };

                        // On success ret.Item1 is the new activity id. On failure ret is returned
                        // unchanged at the end, with no store or attachment created.
                        var ret = await _CreateNewActivity(connection, activity, userId);
                        if (string.IsNullOrEmpty(ret.Item2))
                        {
                            int activityId = ret.Item1;
                            URReport reportInfo = GetReportInfo(connection, dataRetrievalParams.ReportId, out errMsg);
                            // The store is built after the activity exists, so a store failure can
                            // be answered by deleting that activity by id.
                            var storeResult = await _PrepareKeyValueStore(connection, dataRetrievalParams.ListTitle, reportInfo, data.Data);
                            if (!string.IsNullOrEmpty(storeResult.Item2))
                            {
                                await dapper.ExecuteAsync($"DELETE FROM __WFActivity__ WHERE Id = {activityId}");
                                return new Tuple<int, string>(0, storeResult.Item2);
                            }

                            int storeId = storeResult.Item1;

                            try
                            {
                                var userOrGroupInf = await GetUserOrGroupInfoAsync(userId);
                                TadbirUserGroup userInf = userOrGroupInf.Item1;
                                // The user name is code-page converted once here, and the UserName
                                // parameter below uses this converted value directly.
                                userInf.Name = _codepageService.toTadbir(userInf.Name);

                                // A string.Format template. Numeric ids are inserted as text,
                                // while slots 2, 5 and 14 receive parameter names that Dapper
                                // fills.
                                string cmdInsertAtt = "INSERT INTO __WFAttachment__ " +
                                        "( ActivityId, Id, Name, AttachmentType, UserId, UserName, SysId, FormId, SubFormId, ObjFPId, StoreId, ImageId, ADate, ATime, ADesc) " +
                                    "VALUES (" + Environment.NewLine +
                                        "{0},  --ActivityId" + Environment.NewLine +
                                        "{1},  --Id" + Environment.NewLine +
                                        "{2},  --Name" + Environment.NewLine +
                                        "{3},  --AttachmentType" + Environment.NewLine +
                                        "{4},  --UserId" + Environment.NewLine +
                                        "{5},  --UserName" + Environment.NewLine +
                                        "{6},  --SysId" + Environment.NewLine +
                                        "{7},  --FormId" + Environment.NewLine +
                                        "{8},  --SubFormId" + Environment.NewLine +
                                        "{9},  --ObjFPId" + Environment.NewLine +
                                        "{10},  --StoreId" + Environment.NewLine +
                                        "{11},  --ImageId" + Environment.NewLine +
                                        "{12},  --ADate" + Environment.NewLine +
                                        "{13},  --ATime" + Environment.NewLine +
                                        "{14}-- ADesc" + Environment.NewLine +
                                    ")";

                                // ADate and ATime are set on the object, but the insert takes its
                                // date and time from the database server's GETDATE instead.
                                WFAttachment attachment = new WFAttachment
                                {
                                    AttachmentType = WFAttachmentType.atFormReport,
                                    ActivityId = activityId,
                                    Id = 1,
                                    StoreId = storeId,
                                    Name = dataRetrievalParams.ListTitle,
                                    UserId = userId,
                                    UserName = userInf.Name,
                                    ObjFPId = 0,
                                    SysId = reportInfo.SysId,
                                    FormId = reportInfo.FormId,
                                    ADate = DateTime.Now.Date,
                                    ATime = DateTime.Now,
                                    ImageId = 0,
                                    SubFormId = 0,
                                    ADesc = ""
                                };
                                // Slot 12 truncates GETDATE to midnight by counting whole days
                                // from day 0 and adding them back. Slot 13 keeps only the
                                // time-of-day part.
                                string cmdInsert = string.Format(cmdInsertAtt,
                                    attachment.ActivityId,  // 0
                                    attachment.Id,  // 1
                                    "@Name",   // 2
                                    (int)attachment.AttachmentType, // 3
                                    userId,  // 4
                                    "@UserName",  // 5
                                    attachment.SysId,   // 6
                                    attachment.FormId,  // 7
                                    attachment.SubFormId,   // 8
                                    attachment.ObjFPId, // 9
                                    attachment.StoreId, // 10
                                    attachment.ImageId, // 11
                                        "DATEADD(dd, DATEDIFF(dd, 0, GETDATE()), 0)", // 12
                                        "CAST(GETDATE() AS TIME)",  // 13
                                    "@ADesc");  // 14
                                // Name and ADesc are converted here; UserName was converted above.
                                // Null values are sent as empty strings.
                                await dapper.ExecuteAsync(cmdInsert, new
                                {
                                    Name = _codepageService.toTadbir(attachment.Name) ?? "",
                                    UserName = userInf.Name ?? "",
                                    ADesc = _codepageService.toTadbir(attachment.ADesc) ?? ""
                                });
                            }
                            catch (Exception postOpExp)
                            {
                                // If the attachment cannot be written, the store header row and
                                // the draft activity are deleted by id, and the exception text is
                                // returned.
                                await dapper.ExecuteAsync($"DELETE FROM __WFKeyValueStore__ WHERE Id = {storeId}");
                                await dapper.ExecuteAsync($"DELETE FROM __WFActivity__ WHERE Id = {activityId}");
                                return new Tuple<int, string>(0, postOpExp.ToString());
                            }
                        }

                        // On success the caller gets the activity-creation result: the new
                        // activity id and an empty message.
                        return ret;
                    }
                }
                else
                {
                    return new Tuple<int, string>(0, errMsg);
                }
            }
            catch (Exception exc)
            {
                // Exceptions from the workspace lookup, connection or activity steps end up here
                // as (0, exception text).
                return new Tuple<int, string>(0, exc.ToString());
            }
        }
        #endregion
        /// <summary>
        /// Inserts a new accounting-chart widget when widget.Id is 0, otherwise updates an existing
        /// widget owned by the user. In both cases it returns the chart data for the widget's id.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> SetDashboardAccChart(int workspaceId, int fpId, int userId, int pageId, WebDashboardWidget widget)
        {
            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);
                using (SqlConnection connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();

                    IDbConnection dapper = connection;
                    if (widget.Id == 0)
                    {
                        // New widget ids come from the maximum over all widgets, not only this
                        // user's. An empty table gives 1.
                        int lastId = await dapper.QueryFirstAsync<int>("SELECT COALESCE((SELECT MAX(Id) FROM __WebDashboardWidget__) , 0)");
                        widget.Id = lastId + 1;
                        // The order is counted only among widgets linked to this user, so the new
                        // widget goes last for them. Example: the user's widgets have orders 2 and
                        // 5, so the new one gets 6; a user with no widgets gets 1.
                        int lastOrder = await dapper.QueryFirstAsync<int>("SELECT COALESCE(MAX(WidgetOrder), 0) FROM __WebDashboardWidget__ WHERE Id IN (" +
                            $"SELECT WidgetId FROM __WebDashboardPageWidget__ WHERE UserId = {userId})");
                        widget.WidgetOrder = lastOrder + 1;
                        // The widget type is forced to the accounting chart whatever the caller
                        // sent.
                        widget.WidgetType = WDWidgetType.WDWTAccChart;
                        // Boolean fields are written as 1 or 0. Title, ChartType and
                        // HorizontalAxisText go through parameters and fall back to an empty
                        // string when null. All other values are written into the SQL text.
                        await dapper.ExecuteAsync("INSERT INTO __WebDashboardWidget__ ( [Id], [WidgetType], [WidgetOrder], [Title], [ReportId], [ChartType], [HorizColumnFieldNo], [HorizColumnFieldNo2], [ChartDateGroupingMethod], [HorizontalAxisText], [DiagramId], [Shamsi], [YearInLegends], [OnlyCommitted], [ShowCode], [Comparison], [NoPrice], [FormulaId], [DrillDownId], [BoundToPeriod], [FractionDigits], [ColorField], [FPId]) VALUES ( " + Environment.NewLine +
                            $"{widget.Id}, --Id" + Environment.NewLine +
                            $"{(int)widget.WidgetType}, --WidgetType" + Environment.NewLine +
                            $"{widget.WidgetOrder}, --WidgetOrder" + Environment.NewLine +
                            "@Title, --Title" + Environment.NewLine +
                            $"{widget.ReportId}, --ReportId" + Environment.NewLine +
                            "@ChartType, --ChartType" + Environment.NewLine +
                            $"{widget.HorizColumnFieldNo}, --HorizColumnFieldNo" + Environment.NewLine +
                            $"{widget.HorizColumnFieldNo2}, --HorizColumnFieldNo2" + Environment.NewLine +
                            $"{(int)widget.ChartDateGroupingMethod}, --ChartDateGroupingMethod" + Environment.NewLine +
                            "@HorizontalAxisText, --HorizontalAxisText" + Environment.NewLine +
                            $"{widget.DiagramId}, --DiagramId" + Environment.NewLine +
                            $"{(widget.Shamsi ? 1 : 0)}, --Shamsi" + Environment.NewLine +
                            $"{(widget.YearInLegends ? 1 : 0)}, --YearInLegends" + Environment.NewLine +
                            $"{widget.OnlyCommitted}, --OnlyCommitted" + Environment.NewLine +
                            $"{(widget.ShowCode ? 1 : 0)}, --ShowCode" + Environment.NewLine +
                            $"{(widget.Comparison ? 1 : 0)}, --Comparison" + Environment.NewLine +
                            $"{(widget.NoPrice ? 1 : 0)}, --NoPrice" + Environment.NewLine +
                            $"{widget.FormulaId}, --FormulaId" + Environment.NewLine +
                            $"{widget.DrillDownId}, --DrillDownId" + Environment.NewLine +
                            $"{(widget.BoundToPeriod ? 1 : 0)}, --BoundToPeriod" + Environment.NewLine +
                            $"{widget.FractionDigits},-- FractionDigits" + Environment.NewLine +
                            $"{widget.ColorField},-- ColorField" + Environment.NewLine +
                            $"{widget.FPId}-- FPId" + Environment.NewLine +
                            ")", new
                            {
                                Title = widget.Title ?? "",
                                ChartType = widget.ChartType ?? "",
                                HorizontalAxisText = widget.HorizontalAxisText ?? ""
                            });
                        // The link row puts the widget on pageId for this user. It is also what
                        // the order query above and the ownership check below rely on.
                        await dapper.ExecuteAsync("INSERT INTO __WebDashboardPageWidget__ ( [UserId], [PageId], [WidgetId]) VALUES (" + Environment.NewLine +
                            $"{userId}, --UserId" + Environment.NewLine +
                            $"{pageId}, --PageId" + Environment.NewLine +
                            $"{widget.Id}-- WidgetId" + Environment.NewLine +
                            ")");
                    }
                    else
                    {
                        // Updates are allowed only for widgets that IsUsersWidget reports as
                        // belonging to this user. Otherwise an access-denied result is returned
                        // with no data.
                        if (!await IsUsersWidget(dapper, userId, widget.Id))
                        {
                            return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی به ویجت");
                        }
                        // Only the listed columns are updated. ReportId, the axis fields,
                        // FormulaId, DrillDownId and the page link keep their stored values, and
                        // pageId is not used in this branch.
                        await dapper.ExecuteAsync($"UPDATE __WebDashboardWidget__ SET DiagramId = {widget.DiagramId}, ChartType = @ChartType, Title = @Title, Shamsi = {(widget.Shamsi ? 1 : 0)}, YearInLegends = {(widget.YearInLegends ? 1 : 0)}, OnlyCommitted = {widget.OnlyCommitted}, FractionDigits = {widget.FractionDigits}, ColorField = {widget.ColorField}, FPId = {widget.FPId}  WHERE Id = {widget.Id} ",
                            new { ChartType = widget.ChartType ?? "", Title = widget.Title ?? "" });
                    }
                }

                // The data is reread through GetAccChartData after the connection is disposed, so
                // the result reflects what was stored, using the fpId passed in.
                return await GetAccChartData(workspaceId, fpId, userId, widget.Id);
            }
            catch (Exception exc)
            {
                return new TadbirServiceResult<WebDashboardWidget>(null, exc.ToString());
            }
        }

        /// <summary>
        /// Moves a widget to another page for one user and puts it last in the ordering.
        /// </summary>
        public async Task<TadbirServiceResult<bool>> MoveDashboardWidgetToOtherPage(int workspaceId, int userId, int pageId, int widgetId)
        {
            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);
                using (SqlConnection connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();

                    IDbConnection dapper = connection;
                    // Only the link row for this user and widget changes; links held by other
                    // users are not affected.
                    await dapper.ExecuteAsync($"UPDATE __WebDashboardPageWidget__ SET [PageId] = {pageId} WHERE [UserId] = {userId} AND WidgetId = {widgetId}");


                    // The new order is one more than the highest order across every widget in the
                    // table, not just this user's. This update runs even when the statement above
                    // matched no row.
                    await dapper.ExecuteAsync("UPDATE __WebDashboardWidget__  SET WidgetOrder= (SELECT MAX(WidgetOrder) + 1 FROM __WebDashboardWidget__ )"+
                        $" WHERE Id = {widgetId}");
                    // The result is true whenever both statements complete without an exception;
                    // the affected-row counts are not checked.
                    return new TadbirServiceResult<bool>(true);
                }
            }
            catch (Exception exc)
            {
                return new TadbirServiceResult<bool>(false, exc.ToString());
            }
        }
    }
}
