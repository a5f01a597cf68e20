/*
 * Stores and reads dashboard widgets built on financial-ratio formulas, in a per-workspace
 * database reached through Dapper over a connection opened within each call. The two Set methods
 * first confirm through GetFormula that the user may see the formula. For a new widget they then
 * insert a widget row, with id and order one above the current maxima, plus a page link row; for
 * an existing one they check ownership with IsUsersWidget, update some columns and drop its
 * drill-down nodes. In both cases they then write the widget's drill-down history, a linked list,
 * as numbered node rows, which GetFRatioValue reads back in the same order to rebuild the list.
 * Formula queries keep only active rows and, for non-admin users, rows their group may access,
 * converting text through _codepageService.fromLanlafen; exceptions come back as a result with a
 * null Result and the exception text.
 */
using BaseServices;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using MinoTo;
using LanlafenOption = BaseServices.Enums.LanlafenOption;


namespace BaseServices
{
    public partial class WSDataAccessLayer
    {

        /// <summary>Whether the widget stands on one of the user's dashboard pages.</summary>
        private static async Task<bool> IsUsersWidget(System.Data.IDbConnection connection, int userId, int widgetId) =>
            await connection.QueryFirstAsync<int>("SELECT COUNT(*) FROM __WebDashboardPageWidget__ WHERE UserId = @userId AND WidgetId = @widgetId", new { userId, widgetId }) > 0;

        /// <summary>
        /// Creates or updates a ratio chart widget for the user and returns the fresh chart data
        /// for it; a widget Id of 0 means create, any other Id means update an existing widget that
        /// must already sit on one of this user's pages.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> SetDashboardFratioChart(int workspaceId, int fpId, int userId, int pageId, WebDashboardWidget widget)
        {
            try
            {
                WorkSpace workSpace = await GetWorkspaceAsync(workspaceId);
                using (var connection = GetConnection(workSpace))
                {
                    await connection.OpenAsync();

                    var dapper = (System.Data.IDbConnection)connection;

                    // GetFormula opens its own connection and applies the active and group-access
                    // filters, so a null Result here covers a missing, inactive or inaccessible
                    // formula as well as any failure inside it.
                    LanlafenServiceResult<FRFormula> formulaResult = await GetFormula(workspaceId, userId, widget.FormulaId);
                    if (formulaResult.Result == null)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی کاربر به شاخص");
                    }
                    // The chart variant attaches the loaded formula to the widget; the gauge
                    // variant below skips this step.
                    widget.Formula = formulaResult.Result;

                    if (widget.Id == 0)
                    {
                        // The next id is one above the largest in the whole table, e.g. a maximum
                        // of 7 gives 8; COALESCE turns an empty table's NULL into 0 so the first
                        // widget gets 1.
                        widget.Id = 1 + await dapper.QueryFirstAsync<int>("SELECT COALESCE((SELECT MAX(Id) FROM __WebDashboardWidget__) , 0)");

                        // Order is counted over every widget linked to this user on any page, not
                        // just pageId, so a user whose highest WidgetOrder is 4 gets 5 for the new
                        // widget.
                        widget.WidgetOrder = 1 + await dapper.QueryFirstAsync<int>(string.Format("SELECT COALESCE(MAX(WidgetOrder), 0) FROM __WebDashboardWidget__ WHERE Id IN (SELECT WidgetId FROM __WebDashboardPageWidget__ WHERE UserId = {0})", userId));

                        // The type is set here whatever the caller sent, so the row always records
                        // a ratio chart.
                        widget.WidgetType = WDWidgetType.Fratio;

                        // Each value is followed by a "--" SQL comment naming its column, and the
                        // Environment.NewLine after it ends that comment; dropping a newline would
                        // comment out the following values. Booleans are written as 1 or 0, and
                        // the three text fields go in as parameters with null replaced by an empty
                        // string.
                        await dapper.ExecuteAsync("INSERT INTO __WebDashboardWidget__ ( [Id], [WidgetType], [WidgetOrder], [Title], [ReportId], [ChartType], [HorizColumnFieldNo], [HorizColumnFieldNo2], [ChartDateGroupingMethod], [HorizontalAxisText], [DiagramId], [Shamsi], [YearInLegends], [OnlyCommitted], [ShowCode], [Comparison], [NoPrice], [FormulaId], [DrillDownId], [BoundToPeriod], [FractionDigits], [ColorField], [FPId]) VALUES ( " + Environment.NewLine +
                            $"{widget.Id}, --Id{Environment.NewLine}" +
                            $"{(int)widget.WidgetType}, --WidgetType{Environment.NewLine}" +
                            $"{widget.WidgetOrder}, --WidgetOrder{Environment.NewLine}" +
                            "@Title, --Title" + Environment.NewLine +
                            $"{widget.ReportId}, --ReportId{Environment.NewLine}" +
                            "@ChartType, --ChartType" + Environment.NewLine +
                            $"{widget.HorizColumnFieldNo}, --HorizColumnFieldNo{Environment.NewLine}" +
                            $"{widget.HorizColumnFieldNo2}, --HorizColumnFieldNo2{Environment.NewLine}" +
                            $"{(int)widget.ChartDateGroupingMethod}, --ChartDateGroupingMethod{Environment.NewLine}" +
                            "@HorizontalAxisText, --HorizontalAxisText" + Environment.NewLine +
                            $"{widget.DiagramId}, --DiagramId{Environment.NewLine}" +
                            $"{(widget.Shamsi ? 1 : 0)}, --Shamsi{Environment.NewLine}" +
                            $"{(widget.YearInLegends ? 1 : 0)}, --YearInLegends{Environment.NewLine}" +
                            $"{widget.OnlyCommitted}, --OnlyCommitted{Environment.NewLine}" +
                            $"{(widget.ShowCode ? 1 : 0)}, --ShowCode{Environment.NewLine}" +
                            $"{(widget.Comparison ? 1 : 0)}, --Comparison{Environment.NewLine}" +
                            $"{(widget.NoPrice ? 1 : 0)}, --NoPrice{Environment.NewLine}" +
                            $"{widget.FormulaId}, --FormulaId{Environment.NewLine}" +
                            $"{widget.DrillDownId}, --DrillDownId{Environment.NewLine}" +
                            $"{(widget.BoundToPeriod ? 1 : 0)}, --BoundToPeriod{Environment.NewLine}" +
                            $"{widget.FractionDigits},-- FractionDigits{Environment.NewLine}" +
                            $"{widget.ColorField},-- ColorField{Environment.NewLine}" +
                            $"{widget.FPId}-- FPId{Environment.NewLine}"
                            + ")",
                            new { Title = widget.Title ?? "", ChartType = Convert.ToString(widget.ChartType) ?? "", HorizontalAxisText = widget.HorizontalAxisText ?? "" });

                        // This link row ties the widget to the user and page; IsUsersWidget and
                        // the WidgetOrder query both read it, so without it the new widget would
                        // fail the later ownership check.
                        await dapper.ExecuteAsync("INSERT INTO __WebDashboardPageWidget__ ( [UserId], [PageId], [WidgetId]) VALUES (" + Environment.NewLine +
                            $"{userId}, --UserId{Environment.NewLine}" +
                            $"{pageId}, --PageId{Environment.NewLine}" +
                            $"{widget.Id}-- WidgetId{Environment.NewLine}"
                            + ")");
                    }
                    else
                    {
                        // Ownership means any page link row for this user and widget; if there is
                        // none, nothing is written and an error message is returned.
                        if (!await IsUsersWidget(dapper, userId, widget.Id))
                        {
                            return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی به ویجت");
                        }
                        // Only the listed columns change; ReportId, Shamsi, WidgetType,
                        // WidgetOrder and the other columns keep their stored values.
                        await dapper.ExecuteAsync(string.Format("UPDATE __WebDashboardWidget__ SET ChartType = @ChartType, Title = @Title, YearInLegends = {0}, FormulaId = {1}, DrillDownId = {2}, BoundToPeriod = {3}, ChartDateGroupingMethod = {4}, FractionDigits = {5}, ColorField = {6}, FPId = {7} WHERE Id = {8} ",
                            widget.YearInLegends ? 1 : 0,
                            widget.FormulaId,
                            widget.DrillDownId,
                            widget.BoundToPeriod ? 1 : 0,
                            (int)widget.ChartDateGroupingMethod,
                            widget.FractionDigits,
                            widget.ColorField,
                            widget.FPId,
                            widget.Id),
                            new { ChartType = Convert.ToString(widget.ChartType) ?? "", Title = widget.Title ?? "" });

                        // Old nodes are removed so the list written below replaces the saved
                        // history instead of mixing with it; with no new history the widget ends
                        // with none.
                        await dapper.ExecuteAsync(string.Format("DELETE FROM __WebDashboardDrillDownNode__ WHERE WidgetId = {0}", widget.Id));
                    }
                    // A null history writes no nodes; for a new widget that leaves it without
                    // nodes, for an update it leaves the history cleared by the delete above.
                    if (widget.DrillDownHistory is not null)
                    {
                        // Node Ids restart at 1 for every save and follow list order, e.g. a
                        // three-node list gives Ids 1, 2 and 3, which GetFRatioValue relies on
                        // when it reads with ORDER BY Id.
                        var idx = 0;
                        var node = widget.DrillDownHistory;
                        do
                        {
                            idx++;
                            // Dates are embedded as quoted yyyy-MM-dd text with no time part; the
                            // node's Id is stored as its string form in ValueId, and a null name
                            // becomes an empty string.
                            await dapper.ExecuteAsync("INSERT INTO __WebDashboardDrillDownNode__ ( [WidgetId], [Id], [DrillDownId], [ValueId], [ValueName], [DateType], [StartDate], [EndDate]) VALUES (" + Environment.NewLine +
                                $"{widget.Id}, --WidgetId{Environment.NewLine}" +
                                $"{idx}, --Id{Environment.NewLine}" +
                                $"{node.DrillDownId}, --DrillDownId{Environment.NewLine}" +
                                "@ValueId, --ValueId" + Environment.NewLine +
                                "@ValueName, --ValueName" + Environment.NewLine +
                                $"{(int)node.DateType}, --DateType{Environment.NewLine}" +
                                $"'{node.StartDate:yyyy-MM-dd}', --StartDate{Environment.NewLine}" +
                                $"'{node.EndDate:yyyy-MM-dd}'-- EndDate{Environment.NewLine}" +
                                " )",
                                new { ValueId = Convert.ToString(node.Id) ?? "", ValueName = node.Name ?? "" });
                            // The do-while runs at least once, which is only valid because the
                            // null check above guarantees a first node.
                            node = node.Next;
                        } while (node is not null);
                    }

                }
                // The connection is disposed before this call, so the result is read back from
                // what was just stored rather than built from the incoming widget object.
                return await GetFRatioChartData(workspaceId, fpId, userId, widget.Id);
            }
            catch (Exception exc)
            {
                // Any exception, including database errors in the inserts, is returned as text
                // instead of being thrown, so callers must test Result for null.
                return new LanlafenServiceResult<WebDashboardWidget>(null, exc.ToString());

            }
        }

        /// <summary>
        /// Loads one active formula the user may access, with its drill-down options, for display
        /// or as an access check by the Set methods.
        /// </summary>
        public async Task<LanlafenServiceResult<FRFormula>> GetFormula(int workspaceId, int userId, int id)
        {
            try
            {
                WorkSpace workSpace = await GetWorkspaceAsync(workspaceId);
                using (var connection = GetConnection(workSpace))
                {
                    await connection.OpenAsync();
                    var dapper = (System.Data.IDbConnection)connection;
                    // Only active formulas are considered, so an inactive formula is treated like
                    // a missing one.
                    string query = string.Format("SELECT * FROM __FRFormula__ WHERE Active = 1 AND Id = {0} ", id);
                    // Admins see every active formula; other users are limited to formulas granted
                    // to the group GetGroupIdHavingUser returns for them.
                    if (!IsAdmin(userId))
                    {
                        var groupId = GetGroupIdHavingUser(userId);
                        query += string.Format(" AND Id IN (SELECT FormulaId FROM __FRFormulaAccess__ WHERE GroupId = {0})", groupId);
                    }

                    // When no row passes the filters this yields null, the member access below
                    // then throws, and the catch returns a result with a null Result, which is the
                    // signal the Set methods test.
                    FRFormula formula = await dapper.QueryFirstOrDefaultAsync<FRFormula>(query);
                    formula.Name = _codepageService.fromLanlafen(formula.Name);
                    formula.FDesc = _codepageService.fromLanlafen(formula.FDesc);

                    // Drill-downs come back in Id order, and IsLayered is reported through
                    // AdditionalInfo as the text 'False' for 0 and 'True' for any other value.
                    query =
                        string.Format("SELECT Name, Id, CASE IsLayered WHEN 0 THEN 'False' ELSE 'True' END AS [AdditionalInfo]  FROM __FRFormulaDrillDown__ WHERE FormulaId = {0} ORDER BY Id", id);

                    var ddresult = await dapper.QueryAsync<NameIdModel>(query);
                    var ddlist = new List<NameIdModel>(ddresult);
                    foreach (var dd in ddlist)
                        dd.Name = _codepageService.fromLanlafen(dd.Name);

                    // A formula with no drill-down rows gets an empty array, not null.
                    formula.DrillDowns = ddlist.ToArray();

                    return new LanlafenServiceResult<FRFormula>(formula, "");

                }
            }
            catch (Exception exc)
            {
                return new LanlafenServiceResult<FRFormula>(null, exc.ToString());
            }
        }

        /// <summary>
        /// Lists every active formula the user may access, each with its own drill-downs; with
        /// ranged set, only formulas whose MinValue is below MaxValue are kept.
        /// </summary>
        public async Task<LanlafenServiceResult<FRFormula[]>> GetFormulaList(int workspaceId, int userId, bool ranged)
        {
            try
            {
                WorkSpace workSpace = await GetWorkspaceAsync(workspaceId);
                using (var connection = GetConnection(workSpace))
                {
                    await connection.OpenAsync();
                    var dapper = (System.Data.IDbConnection)connection;
                    string query = $"SELECT * FROM __FRFormula__ WHERE Active = 1 ";
                    if (!IsAdmin(userId))
                    {
                        var groupId = GetGroupIdHavingUser(userId);
                        query += string.Format(" AND Id IN (SELECT FormulaId FROM __FRFormulaAccess__ WHERE GroupId = {0})", groupId);
                    }
                    if (ranged)
                    {
                        // Rows with equal or reversed bounds are excluded, e.g. MinValue 10 and
                        // MaxValue 10 fails the test.
                        query += " AND MinValue < MaxValue";
                    }
                    var result = await dapper.QueryAsync<FRFormula>(query);
                    var formulas = new List<FRFormula>(result);
                    // All drill-downs are loaded in one query with FormulaId carried as text in
                    // AdditionalInfo, so they can be shared out in memory instead of querying once
                    // per formula.
                    query = "SELECT Name, Id, FormulaId AS [AdditionalInfo] FROM __FRFormulaDrillDown__ ORDER BY FormulaId, Id";

                    var ddresult = await dapper.QueryAsync<NameIdModel>(query);
                    var ddlist = new List<NameIdModel>(ddresult);
                    foreach (var dd in ddlist)
                        dd.Name = _codepageService.fromLanlafen(dd.Name);

                    foreach (var formula in formulas)
                    {
                        formula.Name = _codepageService.fromLanlafen(formula.Name);
                        formula.FDesc = _codepageService.fromLanlafen(formula.FDesc);

                        // Matching is a string comparison, e.g. formula 5 receives the rows whose
                        // AdditionalInfo is "5", sorted by Id; a formula with no match gets an
                        // empty array.
                        formula.DrillDowns = ddlist.Where(d => d.AdditionalInfo == formula.Id.ToString()).OrderBy(d => d.Id).ToArray();
                    }

                    return new LanlafenServiceResult<FRFormula[]>(formulas.ToArray(), "");

                }
            }
            catch (Exception exc)
            {
                return new LanlafenServiceResult<FRFormula[]>(null, exc.ToString());
            }
        }

        /// <summary>
        /// Reads one per-user option value through a connection the caller has already opened; a
        /// missing row or a NULL OptionVal both give defValue.
        /// </summary>
        private async Task<string> GetOptionAsync(SqlConnection openConnection, int userId, LanlafenOption option, string defValue = "")
        {
            var dapper = (System.Data.IDbConnection)openConnection;
            string value = await dapper.QueryFirstOrDefaultAsync<string>(string.Format("SELECT OptionVal FROM __Options__ WHERE UserId = {0} AND Id = {1}", userId, (int)option));
            if (value == null)
            {
                return defValue;
            }
            return value;
        }

        /// <summary>
        /// Same create-or-update flow as SetDashboardFratioChart but for a gauge: the type is
        /// FratioGauge, the formula is checked but not attached, an update touches fewer columns,
        /// and the result comes from GetFRatioValue.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> SetDashboardFratioGauge(int workspaceId, int fpId, int userId, int pageId, WebDashboardWidget widget)
        {
            try
            {
                WorkSpace workSpace = await GetWorkspaceAsync(workspaceId);
                using (var connection = GetConnection(workSpace))
                {
                    await connection.OpenAsync();

                    var dapper = (System.Data.IDbConnection)connection;

                    LanlafenServiceResult<FRFormula> formulaResult = await GetFormula(workspaceId, userId, widget.FormulaId);
                    if (formulaResult.Result == null)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی کاربر به شاخص");
                    }
                    // As in the chart method, an Id of 0 creates the widget with id and order one
                    // above the current maxima.
                    if (widget.Id == 0)
                    {
                        widget.Id = 1 + await dapper.QueryFirstAsync<int>("SELECT COALESCE((SELECT MAX(Id) FROM __WebDashboardWidget__) , 0)");

                        widget.WidgetOrder = 1 + await dapper.QueryFirstAsync<int>(string.Format("SELECT COALESCE(MAX(WidgetOrder), 0) FROM __WebDashboardWidget__ WHERE Id IN (SELECT WidgetId FROM __WebDashboardPageWidget__ WHERE UserId = {0})", userId));

                        widget.WidgetType = WDWidgetType.FratioGauge;

                        await dapper.ExecuteAsync("INSERT INTO __WebDashboardWidget__ ( [Id], [WidgetType], [WidgetOrder], [Title], [ReportId], [ChartType], [HorizColumnFieldNo], [HorizColumnFieldNo2], [ChartDateGroupingMethod], [HorizontalAxisText], [DiagramId], [Shamsi], [YearInLegends], [OnlyCommitted], [ShowCode], [Comparison], [NoPrice], [FormulaId], [DrillDownId], [BoundToPeriod], [FractionDigits], [ColorField], [FPId]) VALUES ( " + Environment.NewLine +
                            $"{widget.Id}, --Id{Environment.NewLine}" +
                            $"{(int)widget.WidgetType}, --WidgetType{Environment.NewLine}" +
                            $"{widget.WidgetOrder}, --WidgetOrder{Environment.NewLine}" +
                            "@Title, --Title" + Environment.NewLine +
                            $"{widget.ReportId}, --ReportId{Environment.NewLine}" +
                            "@ChartType, --ChartType" + Environment.NewLine +
                            $"{widget.HorizColumnFieldNo}, --HorizColumnFieldNo{Environment.NewLine}" +
                            $"{widget.HorizColumnFieldNo2}, --HorizColumnFieldNo2{Environment.NewLine}" +
                            $"{(int)widget.ChartDateGroupingMethod}, --ChartDateGroupingMethod{Environment.NewLine}" +
                            "@HorizontalAxisText, --HorizontalAxisText" + Environment.NewLine +
                            $"{widget.DiagramId}, --DiagramId{Environment.NewLine}" +
                            $"{(widget.Shamsi ? 1 : 0)}, --Shamsi{Environment.NewLine}" +
                            $"{(widget.YearInLegends ? 1 : 0)}, --YearInLegends{Environment.NewLine}" +
                            $"{widget.OnlyCommitted}, --OnlyCommitted{Environment.NewLine}" +
                            $"{(widget.ShowCode ? 1 : 0)}, --ShowCode{Environment.NewLine}" +
                            $"{(widget.Comparison ? 1 : 0)}, --Comparison{Environment.NewLine}" +
                            $"{(widget.NoPrice ? 1 : 0)}, --NoPrice{Environment.NewLine}" +
                            $"{widget.FormulaId}, --FormulaId{Environment.NewLine}" +
                            $"{widget.DrillDownId}, --DrillDownId{Environment.NewLine}" +
                            $"{(widget.BoundToPeriod ? 1 : 0)}, --BoundToPeriod{Environment.NewLine}" +
                            $"{widget.FractionDigits},-- FractionDigits{Environment.NewLine}" +
                            $"{widget.ColorField},-- ColorField{Environment.NewLine}" +
                            $"{widget.FPId}-- FPId{Environment.NewLine}"
                            + ")",
                            new { Title = widget.Title ?? "", ChartType = Convert.ToString(widget.ChartType) ?? "", HorizontalAxisText = widget.HorizontalAxisText ?? "" });

                        // The page link row is what later lets IsUsersWidget accept updates to
                        // this gauge.
                        await dapper.ExecuteAsync("INSERT INTO __WebDashboardPageWidget__ ( [UserId], [PageId], [WidgetId]) VALUES (" + Environment.NewLine +
                            $"{userId}, --UserId{Environment.NewLine}" +
                            $"{pageId}, --PageId{Environment.NewLine}" +
                            $"{widget.Id}-- WidgetId{Environment.NewLine}"
                            + ")");
                    }
                    else
                    {
                        if (!await IsUsersWidget(dapper, userId, widget.Id))
                        {
                            return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی به ویجت");
                        }
                        // Unlike the chart update, ChartType, YearInLegends, DrillDownId,
                        // BoundToPeriod and ChartDateGroupingMethod are left as stored.
                        await dapper.ExecuteAsync(string.Format("UPDATE __WebDashboardWidget__ SET Title = @Title, FormulaId = {0}, FractionDigits = {1}, ColorField = {2}, FPId = {3} WHERE Id = {4}",
                            widget.FormulaId,
                            widget.FractionDigits,
                            widget.ColorField,
                            widget.FPId,
                            widget.Id),
                            new { Title = widget.Title ?? "" });

                        // Clearing the nodes here lets the loop below renumber the saved history
                        // from 1.
                        await dapper.ExecuteAsync(string.Format("DELETE FROM __WebDashboardDrillDownNode__ WHERE WidgetId = {0}", widget.Id));
                    }
                    // Each node is written with its position as Id, so list order survives the
                    // round trip through GetFRatioValue.
                    if (widget.DrillDownHistory is not null)
                    {
                        var idx = 0;
                        var node = widget.DrillDownHistory;
                        do
                        {
                            idx++;
                            await dapper.ExecuteAsync("INSERT INTO __WebDashboardDrillDownNode__ ( [WidgetId], [Id], [DrillDownId], [ValueId], [ValueName], [DateType], [StartDate], [EndDate]) VALUES (" + Environment.NewLine +
                                $"{widget.Id}, --WidgetId{Environment.NewLine}" +
                                $"{idx}, --Id{Environment.NewLine}" +
                                $"{node.DrillDownId}, --DrillDownId{Environment.NewLine}" +
                                "@ValueId, --ValueId" + Environment.NewLine +
                                "@ValueName, --ValueName" + Environment.NewLine +
                                $"{(int)node.DateType}, --DateType{Environment.NewLine}" +
                                $"'{node.StartDate:yyyy-MM-dd}', --StartDate{Environment.NewLine}" +
                                $"'{node.EndDate:yyyy-MM-dd}'-- EndDate{Environment.NewLine}" +
                                " )",
                                new { ValueId = Convert.ToString(node.Id) ?? "", ValueName = node.Name ?? "" });
                            // The loop stops at the first node whose Next is null.
                            node = node.Next;
                        } while (node is not null);
                    }

                }
                // Returns the gauge's current value as read back from the stored widget and nodes.
                return await GetFRatioValue(workspaceId, fpId, userId, widget.Id);
            }
            catch (Exception exc)
            {
                return new LanlafenServiceResult<WebDashboardWidget>(null, exc.ToString());

            }
        }

        /// <summary>
        /// Loads a stored widget by id, settles which fiscal period to use, checks the user may see
        /// that period, rebuilds the drill-down history and passes the widget to the overload
        /// taking a widget object.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> GetFRatioValue(int workspaceId, int fpId, int userId, int id)
        {
            try
            {
                WorkSpace workSpace = await GetWorkspaceAsync(workspaceId);
                using (var connection = GetConnection(workSpace))
                {
                    await connection.OpenAsync();
                    var dapper = (System.Data.IDbConnection)connection;

                    // QueryFirstAsync throws when no row has this id, which ends in the catch with
                    // a null Result.
                    var widget = await dapper.QueryFirstAsync<WebDashboardWidget>(string.Format("SELECT * FROM __WebDashboardWidget__ WHERE Id = {0}", id));

                    // A nonzero stored FPId wins over the argument, e.g. stored 3 and argument 5
                    // gives 3; a stored 0 keeps the argument 5.
                    if (widget.FPId != 0)
                        fpId = widget.FPId;

                    // The access check uses the period chosen above, so a widget pinned to a
                    // period the user cannot see returns an error message even if the requested
                    // fpId would pass.
                    if (!IsFiscalPeriodAccessibleForUser(workspaceId, fpId, userId))
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی به دورهٔ مالی");
                    }

                    // ORDER BY Id restores the order the Set methods wrote, since they numbered
                    // nodes by list position.
                    var ddList = await dapper.QueryAsync<WebDashboardDrillDownNode>(string.Format("SELECT * FROM __WebDashboardDrillDownNode__ WHERE WidgetId = {0} ORDER BY Id", id));
                    var ddList2 = new List<WebDashboardDrillDownNode>(ddList);
                    // With no node rows the widget's DrillDownHistory is left as it came from the
                    // query.
                    if (ddList2.Count > 0)
                    {
                        var idx = 0;
                        // The head node maps ValueId back to Id and ValueName back to Name,
                        // reversing the mapping used when the nodes were written.
                        widget.DrillDownHistory = new DrillDownNode() { DrillDownId = ddList2[idx].DrillDownId, Id = ddList2[idx].ValueId, Name = ddList2[idx].ValueName, DateType = ddList2[idx].DateType, StartDate = ddList2[idx].StartDate, EndDate = ddList2[idx].EndDate };
                        idx++;
                        var node = widget.DrillDownHistory;
                        // Each further row is appended after the current tail, so three rows give
                        // a chain of three nodes in Id order.
                        while (idx < ddList2.Count)
                        {
                            node.Next = new DrillDownNode() { DrillDownId = ddList2[idx].DrillDownId, Id = ddList2[idx].ValueId, Name = ddList2[idx].ValueName, DateType = ddList2[idx].DateType, StartDate = ddList2[idx].StartDate, EndDate = ddList2[idx].EndDate };
                            node = node.Next;
                            idx++;
                        }

                    }
                    // The rebuilt widget and the resolved fpId go to the overload, which produces
                    // the returned result.
                    return await GetFRatioValue(workspaceId, fpId, userId, widget);

                }



            }
            catch (Exception exc)
            {
                // Errors, including a missing widget row, come back as text with a null Result
                // instead of being thrown.
                return new LanlafenServiceResult<WebDashboardWidget>(null, exc.ToString());
            }
        }

    }
}
