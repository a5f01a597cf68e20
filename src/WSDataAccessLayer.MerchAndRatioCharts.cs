/*
 * Saves merchandise-chart dashboard widgets and loads financial-ratio chart widgets, including the
 * drill-down history stored with them. Each public method resolves the workspace, opens its own
 * connection, and reports any exception as a result with null data and the exception text. The
 * save path writes the widget and its page link, then replaces the item rows inside a transaction,
 * and finally reloads the chart through GetMerchChartData. The private helpers walk a widget's
 * DrillDownHistory list. They narrow a reporting period, and one of them also fills in the value
 * and parameter position of each drill-down in a formula.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using System.Data;
using System.Data.SqlClient;
using SysServices;
using MinoTo;
using BaseServices.Repository.Contract;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// Adds a new merchandise chart when widget.Id is 0 and otherwise updates one the user
        /// owns. Either way it replaces all item rows and returns the freshly reloaded chart. Users
        /// outside the widget's ownership, an empty item list, and merchandise codes that do not
        /// resolve all end without committing new items.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> SetDashboardMerchChart(int workspaceId, int fpId, int userId, int pageId, WebDashboardWidget widget)
        {
            LanlafenServiceResult<WebDashboardWidget> result;
            try
            {
                WorkSpace ws = await GetWorkspaceAsync(workspaceId, false);

                using (SqlConnection connection = GetConnection(ws, false))
                {
                    await connection.OpenAsync();

                    var dapper = (IDbConnection)connection;

                    // Checked before any write, so an empty item list leaves the database
                    // untouched and returns only an error message.
                    if (widget.Items.Length == 0)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "کالایی انتخاب نشده");
                    }

                    if (widget.Id == 0) // Add new Chart
                    {
                        // The new id is one more than the table-wide maximum, so the first widget
                        // ever saved gets id 1 because COALESCE turns an empty MAX into 0.
                        widget.Id = 1 + await dapper.QueryFirstAsync<int>("SELECT COALESCE((SELECT MAX(Id) FROM __WebDashboardWidget__) , 0)");

                        // The order is counted only among widgets linked to this user on any page.
                        // For example, if the user's widgets have orders 1, 2 and 5, the new one
                        // gets 6.
                        widget.WidgetOrder = 1 + (await dapper.QueryFirstAsync<int>($@"SELECT COALESCE(MAX(WidgetOrder), 0) FROM __WebDashboardWidget__ WHERE Id IN (SELECT WidgetId FROM __WebDashboardPageWidget__ WHERE UserId = {userId})"));

                        widget.WidgetType = WDWidgetType.MerchChart;

                        // Title, ChartType and HorizontalAxisText go in as Dapper parameters and
                        // the rest are formatted inline. Booleans are written as 1 or 0, and null
                        // text is stored as an empty string. Prefixing ChartType with "" turns it
                        // into its string form.
                        await dapper.ExecuteAsync(
                            @"INSERT INTO __WebDashboardWidget__ ( [Id], [WidgetType], [WidgetOrder], [Title], [ReportId], [ChartType], [HorizColumnFieldNo], [HorizColumnFieldNo2], [ChartDateGroupingMethod], [HorizontalAxisText], [DiagramId], [Shamsi], [YearInLegends], [OnlyCommitted], [ShowCode], [Comparison], [NoPrice], [FormulaId], [DrillDownId], [BoundToPeriod], [FractionDigits], [ColorField], [FPId]) VALUES ( " + Environment.NewLine +
                            $@"{widget.Id}, --Id{Environment.NewLine}" +
                            $@"{(int)widget.WidgetType}, --WidgetType{Environment.NewLine}" +
                            $@"{widget.WidgetOrder}, --WidgetOrder{Environment.NewLine}" +
                            "@Title, --Title" + Environment.NewLine +
                            $@"{widget.ReportId}, --ReportId{Environment.NewLine}" +
                            "@ChartType, --ChartType" + Environment.NewLine +
                            $@"{widget.HorizColumnFieldNo}, --HorizColumnFieldNo{Environment.NewLine}" +
                            $@"{widget.HorizColumnFieldNo2}, --HorizColumnFieldNo2{Environment.NewLine}" +
                            $@"{(int)widget.ChartDateGroupingMethod}, --ChartDateGroupingMethod{Environment.NewLine}" +
                            $@"@HorizontalAxisText, --HorizontalAxisText{Environment.NewLine}" +
                            $@"{widget.DiagramId}, --DiagramId{Environment.NewLine}" +
                            $@"{(widget.Shamsi ? 1 : 0)}, --Shamsi{Environment.NewLine}" +
                            $@"{(widget.YearInLegends ? 1 : 0)}, --YearInLegends{Environment.NewLine}" +
                            $@"{widget.OnlyCommitted}, --OnlyCommitted{Environment.NewLine}" +
                            $@"{(widget.ShowCode ? 1 : 0)}, --ShowCode{Environment.NewLine}" +
                            $@"{(widget.Comparison ? 1 : 0)}, --Comparison{Environment.NewLine}" +
                            $@"{(widget.NoPrice ? 1 : 0)}, --NoPrice{Environment.NewLine}" +
                            $@"{widget.FormulaId}, --FormulaId{Environment.NewLine}" +
                            $@"{widget.DrillDownId}, --DrillDownId{Environment.NewLine}" +
                            $@"{(widget.BoundToPeriod ? 1 : 0)}, --BoundToPeriod{Environment.NewLine}" +
                            $@"{widget.FractionDigits},-- FractionDigits{Environment.NewLine}" +
                            $@"{widget.ColorField},-- ColorField{Environment.NewLine}" +
                            $@"{widget.FPId}-- FPId{Environment.NewLine}" +
                            ")",
                            new { Title = widget.Title ?? "", ChartType = "" + widget.ChartType, HorizontalAxisText = widget.HorizontalAxisText ?? "" }
                        );

                        // Links the new widget to the given user and page. IsUsersWidget is later
                        // passed this userId and widget id on the update path.
                        await dapper.ExecuteAsync(
                            @"INSERT INTO __WebDashboardPageWidget__ ( [UserId], [PageId], [WidgetId]) VALUES (" + Environment.NewLine +
                            $@"{userId}, --UserId{Environment.NewLine}" +
                            $@"{pageId}, --PageId{Environment.NewLine}" +
                            $@"{widget.Id}-- WidgetId{Environment.NewLine}" +
                            ")"
                        );
                    }
                    else // Update existing Chart
                    {
                        // Before an existing widget is changed, IsUsersWidget is checked with this
                        // user and widget id. A false result returns an error message with no
                        // writes.
                        if (!await IsUsersWidget(dapper, userId, widget.Id))
                        {
                            return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی به ویجت");
                        }
                        // Only display settings are updated here. ReportId, DiagramId,
                        // WidgetOrder, DrillDownId and the other columns set at insert keep their
                        // stored values.
                        await dapper.ExecuteAsync($@"UPDATE __WebDashboardWidget__ SET ChartType = @ChartType, Title = @Title, Shamsi = {(widget.Shamsi ? 1 : 0)}, YearInLegends = {(widget.YearInLegends ? 1 : 0)}, ShowCode = {(widget.ShowCode ? 1 : 0)}, Comparison = {(widget.Comparison ? 1 : 0)}, NoPrice  = {(widget.NoPrice ? 1 : 0)}, FractionDigits = {widget.FractionDigits}, ColorField = {widget.ColorField}, FPId = {widget.FPId}  WHERE Id = {widget.Id} ",
                            new { ChartType = "" + widget.ChartType, Title = widget.Title ?? "" });
                    }

                    // Only the item delete and re-inserts run in this transaction. The widget row
                    // and page link written above are already applied when it begins.
                    var transaction = dapper.BeginTransaction();
                    // All previous items are removed first, so the saved set is exactly
                    // widget.Items and no old row survives a shrink.
                    await dapper.ExecuteAsync($@"DELETE FROM __WebDashboardMerchChartItem__ WHERE WidgetId = {widget.Id}", null, transaction);

                    // Item ids restart at 1 for every save and are unique only within one widget.
                    // Three items get ids 1, 2 and 3 whatever they had before.
                    var itemId = 0;

                    foreach (WebDashboardMerchChartItem item in widget.Items)
                    {
                        itemId++;

                        // QuerySingleAsync throws unless exactly one merchandise in the fiscal
                        // period has this code. That aborts the save, and the uncommitted
                        // transaction is rolled back, keeping the old items.
                        var merchId = await dapper.QuerySingleAsync<int>($"SELECT Id FROM __Merchandise__ WHERE Code = @MerchCode AND FPId = {fpId}", new { MerchCode = "" + item.MerchCode }, transaction);

                        // Color is written inline, as its default string form, next to the
                        // merchandise id resolved from the item's code.
                        await dapper.ExecuteAsync($@"INSERT INTO __WebDashboardMerchChartItem__ ( Id, WidgetId, MerchId, Color) VALUES ({itemId}, {widget.Id}, {merchId}, {item.Color} )", null, transaction);
                    }
                    // Committing only after every item resolved means a failed lookup leaves no
                    // partial item set.
                    transaction.Commit();
                }
                // The returned chart comes from re-reading the saved widget id, so the caller sees
                // stored values rather than the object that was passed in.
                var declaredBalancesResult = await GetMerchChartData(workspaceId, fpId, userId, widget.Id);
                result = declaredBalancesResult;

                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including the lookup that aborts the item loop, is turned into a
                // result with null data and the full exception text as message.
                result = new LanlafenServiceResult<WebDashboardWidget>(null, ex.ToString());
            }
            // Reached only through the catch block, because the successful path returns inside the
            // try.
            return result;
        }

        /// <summary>
        /// Loads a ratio-chart widget by id, resolves its fiscal period, rebuilds its drill-down
        /// history as a linked list, and hands the widget to GetFRatioChartDataByWidget for the
        /// actual data.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> GetFRatioChartData(int workspaceId, int fpId, int userId, int id)
        {
            try
            {
                WorkSpace ws = await GetWorkspaceAsync(workspaceId, false);
                using (SqlConnection connection = GetConnection(ws, false))
                {
                    await connection.OpenAsync();

                    var dapper = (IDbConnection)connection;

                    WebDashboardWidget fratioChart = await dapper.QueryFirstOrDefaultAsync<WebDashboardWidget>($@"SELECT * FROM __WebDashboardWidget__ WHERE Id = {id}");

                    // An unknown id yields null data with an empty message, not an exception.
                    if (fratioChart == null)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "");
                    }

                    // A widget saved with its own FPId overrides the caller's period, and 0 means
                    // no binding. The access check below runs against whichever period results.
                    if (fratioChart.FPId != 0)
                    {
                        fpId = fratioChart.FPId;
                    }

                    if (!IsFiscalPeriodAccessibleForUser(workspaceId, fpId, userId))
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی به دورهٔ مالی");
                    }

                    // Nodes are ordered by Id so the rebuilt chain follows the order in which the
                    // drill-down steps were stored.
                    var widgetDrillDownNodes = await dapper.QueryAsync<WebDashboardDrillDownNode>(
                        $@"SELECT * FROM __WebDashboardDrillDownNode__ WHERE WidgetId = {id} ORDER BY Id");

                    var listWDDNode = new List<WebDashboardDrillDownNode>(widgetDrillDownNodes);
                    // With no stored nodes, DrillDownHistory keeps whatever the loaded widget
                    // already had.
                    if (listWDDNode.Count > 0)
                    {
                        int i = 0;

                        // The first row becomes the head. ValueId and ValueName map to the node's
                        // Id and Name.
                        fratioChart.DrillDownHistory = new DrillDownNode
                        {
                            DrillDownId = listWDDNode[i].DrillDownId,
                            Id = listWDDNode[i].ValueId,
                            Name = listWDDNode[i].ValueName,
                            DateType = listWDDNode[i].DateType,
                            StartDate = listWDDNode[i].StartDate,
                            EndDate = listWDDNode[i].EndDate
                        };

                        i++;

                        var currentDDNode = fratioChart.DrillDownHistory;

                        // Each later row is appended after the previous one. For example, three
                        // rows build head → second → third, with Next null on the last.
                        for (; i < listWDDNode.Count; i++)
                        {
                            currentDDNode.Next = new DrillDownNode
                            {
                                DrillDownId = listWDDNode[i].DrillDownId,
                                Id = listWDDNode[i].ValueId,
                                Name = listWDDNode[i].ValueName,
                                DateType = listWDDNode[i].DateType,
                                StartDate = listWDDNode[i].StartDate,
                                EndDate = listWDDNode[i].EndDate
                            };

                            currentDDNode = currentDDNode.Next;
                        }
                    }

                    return await GetFRatioChartDataByWidget(workspaceId, fpId, userId, fratioChart);
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<WebDashboardWidget>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Narrows periodStart and periodEnd to the overlap with every period node, meaning those
        /// with DrillDownId 0. Other nodes are ignored. It only tightens and never widens: with a
        /// range of days 1–365 and period nodes 30–60 and then 50–90, the result is 50–60.
        /// </summary>
        private void _FindPeriodStartAndEnd(WebDashboardWidget widget, ref DateTime periodStart, ref DateTime periodEnd)
        {
            for (DrillDownNode node = widget.DrillDownHistory; node != null; node = node.Next)
            {
                if (node.DrillDownId == 0)
                {
                    if (node.StartDate > periodStart)
                    {
                        periodStart = node.StartDate;
                    }

                    if (node.EndDate < periodEnd)
                    {
                        periodEnd = node.EndDate;
                    }
                }
            }
        }

        /// <summary>
        /// Narrows the period exactly as _FindPeriodStartAndEnd does, and for each non-period node
        /// sets Value and Index on the matching entry of allDrillDowns. These objects are mutated
        /// in place, so if two nodes name the same drill-down, the later node's values remain.
        /// </summary>
        private void _ApplyDrillDowns(
            List<FRFormulaDrillDown> allDrillDowns,
            WebDashboardWidget widget,
            string funcCode,
            ref DateTime periodStart,
            ref DateTime periodEnd
        )
        {
            for (DrillDownNode node = widget.DrillDownHistory; node != null; node = node.Next)
            {
                if (node.DrillDownId == 0) //Drill-down to period
                {
                    if (node.StartDate > periodStart)
                    {
                        periodStart = node.StartDate;
                    }

                    if (node.EndDate < periodEnd)
                    {
                        periodEnd = node.EndDate;
                    }
                    continue;
                }

                // Single throws unless exactly one drill-down in the list has this id, which stops
                // the whole pass.
                FRFormulaDrillDown drillDown = allDrillDowns.Where(d => d.Id == node.DrillDownId).Single();

                string drillDownParam = "";
                // The parameter name is chosen by base type. User searches and lookups append
                // their own id, so URSearchId 7 gives "@pDrillDownSearchId7". Types not listed
                // leave the name empty.
                switch (drillDown.BaseParam)
                {
                    case FRDrillDownBaseType.Account:
                        drillDownParam = "@pDrillDownAccId";
                        break;
                    case FRDrillDownBaseType.FloatingAccount:
                        drillDownParam = "@pDrillDownFAccCode";
                        break;
                    case FRDrillDownBaseType.CostCenter:
                        drillDownParam = "@pDrillDownCCId";
                        break;
                    case FRDrillDownBaseType.Project:
                        drillDownParam = "@pDrillDownPrjId";
                        break;
                    case FRDrillDownBaseType.Currency:
                        drillDownParam = "@pDrillDownCurId";
                        break;
                    case FRDrillDownBaseType.Merchandise:
                        drillDownParam = "@pDrillDownMerchId";
                        break;
                    case FRDrillDownBaseType.Stock:
                        drillDownParam = "@pDrillDownStockId";
                        break;
                    case FRDrillDownBaseType.Cabinet:
                        drillDownParam = "@pDrillDownCabinetId";
                        break;
                    case FRDrillDownBaseType.Customer:
                        drillDownParam = "@pDrillDownCustomerId";
                        break;
                    case FRDrillDownBaseType.Broker:
                        drillDownParam = "@pDrillDownBrokerId";
                        break;
                    case FRDrillDownBaseType.User:
                        drillDownParam = "@pDrillDownUserId";
                        break;
                    case FRDrillDownBaseType.USearch:
                        drillDownParam = $"@pDrillDownSearchId{drillDown.URSearchId}";
                        break;
                    case FRDrillDownBaseType.ULookup:
                        drillDownParam = $"@pDrillDownLookupId{drillDown.URLookupId}";
                        break;
                }

                // The node's chosen value becomes the drill-down's value.
                drillDown.Value = node.Id;
                // paramIdx counts, from zero, the occurrences of the "@pDrillDown" prefix in
                // funcCode. It stops when the occurrence found is also where the searched name
                // appears.
                int paramIdx = -1;
                int idx = 0;
                int idx2 = funcCode.IndexOf("@pDrillDown", idx);
                while (idx2 != -1)
                {
                    paramIdx = paramIdx + 1;

                    // Both searches start at the same idx, so they agree only when the current
                    // prefix occurrence begins the chosen parameter name. For example, in
                    // "f(@pDrillDownAccId, @pDrillDownCCId)" a CostCenter drill-down fails at the
                    // first occurrence and matches at the second, giving Index 1. If the name
                    // never matches, Index keeps its previous value.
                    if (idx2 == funcCode.IndexOf(drillDownParam, idx))
                    {
                        drillDown.Index = paramIdx;
                        break;
                    }

                    // Advancing one character past the current match finds the next prefix
                    // occurrence without matching the same one again.
                    idx = idx2 + 1;
                    idx2 = funcCode.IndexOf("@pDrillDown", idx);
                }
            }
        }
    }
}
