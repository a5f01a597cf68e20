/*
 * Builds dashboard chart data for accounting and merchandise widgets, and lists a fiscal period's
 * saved accounting diagrams with readable titles. Each method resolves the workspace, opens a SQL
 * connection and runs Dapper queries, converting stored names through
 * _codepageService.fromLanlafen before they reach the caller. The two chart methods walk the
 * fiscal period month by month, using Persian or Gregorian months according to widget.Shamsi. For
 * each month they run one aggregate query per chart item, then pack month labels, legends and one
 * value row per month into widget.GenericChartData. Missing records give a null payload with a
 * message, and exceptions are caught and returned as text instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using System.Data.SqlClient;
using MinoTo;
using BaseServices.Repository.Contract;
using System.Data;
using BaseServices;
using SubSystems = BaseServices.Enums.SubSystems;
using AccessRightPos = BaseServices.Enums.AccessRightPos;
using FiscalPeriod = BaseServices.Models.FiscalPeriod;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// Loads widget id and settles the fiscal period. It loads the diagram definition and its
        /// items, builds one legend per item, and fills one row of sums per month between the
        /// period's SDate and EDate. Each row's column order follows diagramItems, so legend i
        /// labels column i of every row.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> GetAccChartData
                    (int workspaceId, int fpId, int userId, int id)
        {
            try
            {
                WorkSpace workspace = await GetWorkspaceAsync(workspaceId);
                using (SqlConnection conn = GetConnection(workspace))
                {
                    await conn.OpenAsync();
                    WebDashboardWidget widget = await conn.QueryFirstOrDefaultAsync<WebDashboardWidget>
                        (string.Format("SELECT * FROM __WebDashboardWidget__ WHERE Id = {0}", id));
                    if (widget == null)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "");
                    }
                    // A widget FPId of 0 means the widget follows the caller's period. Any other
                    // value pins the widget to its own period and replaces the fpId argument for
                    // the rest of the method.
                    if (widget.FPId != 0)
                    {
                        fpId = widget.FPId;
                    }
                    // The access check runs after the override, so it checks the period actually
                    // used for the data.
                    if (!IsFiscalPeriodAccessibleForUser(workspaceId, fpId, userId))
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی به دورهٔ مالی");
                    }
                    AccDiagram diagram = await conn.QueryFirstOrDefaultAsync<AccDiagram>(
                        string.Format("SELECT * FROM __Diagram__ WHERE DMCode = {0} AND FPId = {1}", widget.DiagramId, fpId));
                    // If the diagram is not defined in this period, the first row found with the
                    // same DMCode in any period is used. Its own FPId is kept, and the item query
                    // below uses it.
                    if (diagram == null)
                    {
                        diagram = await conn.QueryFirstOrDefaultAsync<AccDiagram>(
                            string.Format("SELECT TOP 1 * FROM __Diagram__ WHERE DMCode = {0}", widget.DiagramId));
                        if (diagram == null)
                        {
                            return new LanlafenServiceResult<WebDashboardWidget>(null, "");
                        }
                    }
                    // The fiscal period supplies SDate and EDate, which bound the month loop, and
                    // the name used in the chart title.
                    FiscalPeriod fp = await conn.QueryFirstOrDefaultAsync<FiscalPeriod>
                        (string.Format("SELECT * FROM __FiscalPeriod__ WHERE Id = {0}", fpId));
                    fp.Name = _codepageService.fromLanlafen(fp.Name);

                    // FuId picks the function label: Balance, Net_Turn or Debit_Turn each have
                    // their own label, and any other value gets the credit-turn label.
                    string title = (diagram.FuId == AccFuncType.Balance) ? "مانده" :
                                    ((diagram.FuId == AccFuncType.Net_Turn) ? "گردش خالص" :
                                        ((diagram.FuId == AccFuncType.Debit_Turn) ? "گردش بدهکار" : "گردش بستانکار"));
                    // widget.DiagramName keeps the stored diagram name. diagram.Name is then
                    // overwritten with the generated title, which becomes the chart Title below.
                    widget.DiagramName = _codepageService.fromLanlafen(diagram.Name);
                    diagram.Name = "مقایسهٔ ماهانهٔ حسابها (" + title + ") در " + fp.Name;
                    diagram.DMDesc = _codepageService.fromLanlafen(diagram.DMDesc);

                    // Items are read with diagram.FPId, not fpId. After the fallback above they
                    // come from the period where the definition was found, while names and amounts
                    // still use fpId.
                    IEnumerable<AccDiagramItem> diagramItemsEnum = await conn.QueryAsync<AccDiagramItem>(
                        string.Format("SELECT * FROM __DiagramItems__ WHERE DMCode = {0} AND FPId = {1}", widget.DiagramId, diagram.FPId));
                    List<AccDiagramItem> diagramItems = new List<AccDiagramItem>(diagramItemsEnum);
                    if (diagramItems.Count == 0)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "تعریف نمودار کامل نیست");
                    }
                    List<string> accNames = new List<string>();
                    // Each item is classified by the first selector that is set, in this order:
                    // FullId (with "0" meaning unset), FAccId, CCId, and otherwise PrjId. The
                    // query loop below uses the same order, so each legend describes the same
                    // filter as its value column.
                    foreach (AccDiagramItem diagramItem in diagramItems)
                    {
                        if (diagramItem.FullId != "0")
                        {
                            // An account legend is the account name followed by the FullId, run
                            // through persianizeNumbers, in parentheses. FullId is passed as a
                            // Dapper parameter, not formatted into the SQL.
                            accNames.Add(_codepageService.fromLanlafen(
                                await conn.QueryFirstOrDefaultAsync<string>(
                                string.Format("SELECT Name FROM __Account__ WHERE FullId = @FullId AND FPId = {0}", fpId),
                                new { FullId = diagramItem.FullId }))
                                + " (" + _codepageService.persianizeNumbers(diagramItem.FullId) + ")");
                        }
                        else if (diagramItem.FAccId != 0)
                        {
                            // The detail account's code is produced by the database function
                            // dbo.GetFAccCode for this period and then run through
                            // persianizeNumbers, like the account code.
                            string code = _codepageService.persianizeNumbers(
                                await conn.QueryFirstOrDefaultAsync<string>(
                                string.Format("SELECT dbo.GetFAccCode({0}, {1})", diagramItem.FAccId, fpId)));
                            string faccName = _codepageService.fromLanlafen(
                                await conn.QueryFirstOrDefaultAsync<string>(
                                string.Format("SELECT Name FROM __DetailAcc__ WHERE Id = {0} AND FPId = {1}", diagramItem.FAccId, fpId)));
                            accNames.Add(faccName + " (" + code + ")");
                        }
                        else if (diagramItem.CCId != 0)
                        {
                            // Cost-center and project legends carry only the name, with no code
                            // suffix.
                            accNames.Add(_codepageService.fromLanlafen(
                                await conn.QueryFirstOrDefaultAsync<string>(
                                string.Format("SELECT Name FROM __CostCenter__ WHERE Id = {0} AND FPId = {1}", diagramItem.CCId, fpId))));
                        }
                        else
                        {
                            accNames.Add(_codepageService.fromLanlafen(
                                await conn.QueryFirstOrDefaultAsync<string>(
                                string.Format("SELECT Name FROM __Project__ WHERE Id = {0} AND FPId = {1}", diagramItem.PrjId, fpId))));
                        }
                    }

                    // monthNames and values grow in step, one label and one row per pass of the
                    // month loop.
                    List<string> monthNames = new List<string>();
                    List<double[]> values = new List<double[]>();

                    PersianCalendar pc = new PersianCalendar();
                    DateTime start = fp.SDate;
                    // The loop runs while start is before EDate, and the last month's end is not
                    // clamped to EDate. In Shamsi mode with SDate 2021-03-21 (1 Farvardin 1400, a
                    // 31-day month), the first pass covers 2021-03-21 up to 2021-04-21. The next
                    // pass starts at that date.
                    while (start < fp.EDate)
                    {
                        if (widget.Shamsi)
                        {
                            // Persian months are numbered 1 to 12, so month - 1 indexes
                            // _MonthNames from 0 to 11.
                            string monthName = _MonthNames[pc.GetMonth(start) - 1];
                            if (widget.YearInLegends)
                            {
                                monthName += " " + _codepageService.persianizeNumbers(pc.GetYear(start).ToString());
                            }
                            monthNames.Add(monthName);
                        }
                        else
                        {
                            // The Gregorian month name comes from the current culture's "MMMM"
                            // format.
                            string monthName = start.ToString("MMMM");
                            if (widget.YearInLegends)
                            {
                                monthName = string.Format("{0} {1}", monthName, start.Year);
                            }
                            monthNames.Add(monthName);
                        }

                        // end is the first day after the month (TDate < end): in Shamsi mode the
                        // day after the Persian month's last day.
                        DateTime end =
                                    widget.Shamsi ? pc.ToDateTime(pc.GetYear(start), pc.GetMonth(start),
                                                 pc.GetDaysInMonth(pc.GetYear(start), pc.GetMonth(start)), 0, 0, 0, 0).AddDays(1) :
                                    start.AddDays(DateTime.DaysInMonth(start.Year, start.Month));
                        if (pc.GetDayOfMonth(end) > 32)
                        {
                            end = end.AddDays(-1);
                        }

                        // The month's list gets one value per diagram item, in diagramItems order.
                        List<double> monthValues = new List<double>();
                        foreach (AccDiagramItem diagramItem in diagramItems)
                        {
                            // COALESCE turns an empty month, where SUM is NULL, into 0. Debit_Turn
                            // sums Debit and Credit_Turn sums Credit. Balance and Net_Turn both
                            // take the default Debit - Credit.
                            string query = "SELECT COALESCE(";
                            switch (diagram.FuId)
                            {
                                case AccFuncType.Debit_Turn:
                                    query += "SUM(a.Debit)";
                                    break;
                                case AccFuncType.Credit_Turn:
                                    query += "SUM(a.Credit)";
                                    break;
                                default:
                                    query += "SUM(a.Debit - a.Credit)";
                                    break;
                            }
                            query += String.Format(", 0) FROM __Article__ a INNER JOIN __Transaction__ t ON t.Id = a.TransId WHERE a.FPId = {0} AND ", fpId);

                            if (diagramItem.FullId != "0")
                            {
                                // Prefix match on AccountId: a FullId of "11" also matches "1101"
                                // and "1102", so a parent account's value includes its
                                // sub-accounts.
                                query += "AccountId LIKE @FullId + '%'";
                            }
                            else if (diagramItem.FAccId != 0)
                            {
                                // The same prefix rule applies to detail-account codes: each
                                // article's code is computed through dbo.GetFAccCode and compared
                                // with the selected account's code plus '%'.
                                query += string.Format("dbo.GetFAccCode(FAccId, {0}) LIKE dbo.GetFAccCode({1}, {2}) + '%'",
                                            fpId, diagramItem.FAccId, fpId);
                            }
                            else if (diagramItem.CCId != 0)
                            {
                                query += string.Format("CostCenter = {0}", diagramItem.CCId);
                            }
                            else
                            {
                                query += string.Format("Project = {0}", diagramItem.PrjId);
                            }

                            query += " AND t.TDate >= '";
                            // For Balance the lower bound stays at the fiscal period start, so
                            // each month's value is cumulative. Month 3, for example, sums
                            // everything from SDate up to the end of month 3. Other functions sum
                            // only the current month.
                            if (diagram.FuId == AccFuncType.Balance)
                            {
                                query += fp.SDate.ToString("yyyy-MM-dd");
                            }
                            else
                            {
                                query += start.ToString("yyyy-MM-dd");
                            }
                            // The upper bound is exclusive because end is the first day after the
                            // month.
                            query += string.Format("' AND t.TDate < '{0:yyyy-MM-dd}'", end);
                            query += string.Format(" AND t.[Committed] >= {0}", widget.OnlyCommitted);

                            // The FullId parameter is always supplied but only the account
                            // branch's SQL uses it. An aggregate without GROUP BY returns exactly
                            // one row, which QuerySingleAsync requires.
                            monthValues.Add(await conn.QuerySingleAsync<double>(query, new { FullId = diagramItem.FullId }));
                        }
                        values.Add(monthValues.ToArray());

                        // The next month starts where this one ends.
                        start = end;
                    }

                    // Title is the generated diagram.Name, legends are the item names, and Colors
                    // is left empty.
                    widget.GenericChartData = new LanlafenAccDashboardChartData
                    {
                        Title = diagram.Name,
                        HorizontalLabels = monthNames.ToArray(),
                        Legends = accNames.ToArray(),
                        Colors = new long[]{},
                        Values = values.ToArray()
                    };

                    return new LanlafenServiceResult<WebDashboardWidget>(widget, "");
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including its stack trace, goes back as the result
                // message with a null payload.
                return new LanlafenServiceResult<WebDashboardWidget>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Lists every diagram defined in fpId, ordered by DMCode, after checking the user's read
        /// right on the ACC Diagram form. For each diagram it builds a title from the function
        /// label and the first item found, plus a count of the other items.
        /// </summary>
        public async Task<LanlafenServiceResult<AccDiagramPublic[]>> GetAccDiagrams(int workspaceId, int fpId, int userId)
        {
            try
            {
                // Without the read right, a null payload with an empty message is returned before
                // any workspace lookup.
                if (!SEC_GetRight(SubSystems.ACC, ACC_FORM.Diagram, AccessRightPos.Read, userId))
                {
                    return new LanlafenServiceResult<AccDiagramPublic[]>(null, "");
                }

                WorkSpace workspace = await GetWorkspaceAsync(workspaceId);
                using (SqlConnection conn = GetConnection(workspace))
                {
                    await conn.OpenAsync();
                    // The CASE maps FuId 0, 1 and 2 to labels, and any other value gets the
                    // net-turn label. NumberOfItems comes from a correlated count on the same
                    // DMCode and FPId.
                    IEnumerable<AccDiagramPublic> accDiagramsEnum = await conn.QueryAsync<AccDiagramPublic>
                        ("SELECT DMCode AS [Id], CASE FuId " +
                            "WHEN 0 THEN 'مانده' " +
                            "WHEN 1 THEN 'گردش بدهکار' " +
                            "WHEN 2 THEN 'گردش بستانکار' " +
                            "ELSE 'گردش خالص' " +
                            "END AS [FuName], Name AS [Name], " +
                            "(SELECT COUNT(*) FROM __DiagramItems__ WHERE [__DiagramItems__].DMCode = [__Diagram__].DMCode AND [__DiagramItems__].FPId = [__Diagram__].FPId) AS [NumberOfItems]" +
                            string.Format(" FROM __Diagram__ WHERE FPId = {0} ORDER BY DMCode", fpId));
                    List<AccDiagramPublic> accDiagrams = new List<AccDiagramPublic>(accDiagramsEnum);
                    foreach (AccDiagramPublic accDiagram in accDiagrams)
                    {
                        accDiagram.Name = _codepageService.fromLanlafen(accDiagram.Name);
                        // A diagram with no items gets a not-defined title, and no item query is
                        // made.
                        if (accDiagram.NumberOfItems == 0)
                        {
                            accDiagram.Title = "اجزای نمودار تعریف نشده است";
                        }
                        else
                        {
                            // NumberOfItems is above zero here, so the item query returns at least
                            // one row for QueryFirstAsync.
                            AccDiagramItem diagramItem = await conn.QueryFirstAsync<AccDiagramItem>
                                (string.Format("SELECT * FROM __DiagramItems__ WHERE DMCode = {0} AND FPId = {1}"
                                        , accDiagram.Id, fpId));
                            string diagramItemName;
                            // The item kind is chosen in the same order as in the chart methods,
                            // but here each label starts with its kind. Account codes and detail
                            // codes are shown as stored, without persianizeNumbers.
                            if (diagramItem.FullId != "0")
                            {
                                diagramItemName = "حساب " + _codepageService.fromLanlafen(
                                    await conn.QueryFirstOrDefaultAsync<string>
                                    (string.Format("SELECT Name FROM __Account__ WHERE FullId = @FullId AND FPId = {0}"
                                        , fpId), new { FullId = diagramItem.FullId })) + " (" + diagramItem.FullId + ")";
                            }
                            else if (diagramItem.FAccId != 0)
                            {
                                string code = await conn.QueryFirstOrDefaultAsync<string>
                                    (string.Format("SELECT dbo.GetFAccCode({0}, {1})"
                                            , diagramItem.FAccId, fpId));
                                string detailName = _codepageService.fromLanlafen(
                                    await conn.QueryFirstOrDefaultAsync<string>
                                    (string.Format("SELECT Name FROM __DetailAcc__ WHERE Id = {0} AND FPId = {1}",
                                    diagramItem.FAccId, fpId)));
                                diagramItemName = "تفصیلی شناور " + detailName + " (" + code + ")";
                            }
                            else if (diagramItem.CCId != 0)
                            {
                                diagramItemName = "مرکز هزینه " + _codepageService.fromLanlafen(
                                    await conn.QueryFirstOrDefaultAsync<string>
                                    (string.Format("SELECT Name FROM __CostCenter__ WHERE Id = {0} AND FPId = {1}",
                                            diagramItem.CCId, fpId)));
                            }
                            else
                            {
                                diagramItemName = "پروژه " + _codepageService.fromLanlafen(
                                    await conn.QueryFirstOrDefaultAsync<string>
                                    (string.Format("SELECT Name FROM __Project__ WHERE Id = {0} AND FPId = {1}",
                                            diagramItem.PrjId, fpId)));
                            }
                            // With one item the title names only that item. With more, it names
                            // the first item and appends the count of the rest, so NumberOfItems 4
                            // adds "and 3 other parts".
                            if (accDiagram.NumberOfItems == 1)
                            {
                                accDiagram.Title = "مقایسه ماهانهٔ حسابها (" + accDiagram.FuName + " برای " + diagramItemName + ")";
                            }
                            else
                            {
                                accDiagram.Title = "مقایسه ماهانه حسابها (" + accDiagram.FuName + " برای " + diagramItemName
                                                                                                        + " و " + (accDiagram.NumberOfItems - 1) + " جزء دیگر)";
                            }
                        }
                    }
                    return new LanlafenServiceResult<AccDiagramPublic[]>(accDiagrams.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<AccDiagramPublic[]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Builds a monthly sales chart for the merchandise items attached to widget id. It uses
        /// the same widget and fiscal-period resolution and the same month stepping as
        /// GetAccChartData, and sums sales factor articles per merchandise per month.
        /// </summary>
        public async Task<LanlafenServiceResult<WebDashboardWidget>> GetMerchChartData
                (int workspaceId, int fpId, int userId, int id)
        {
            try
            {
                WorkSpace workspace = await GetWorkspaceAsync(workspaceId);
                using (SqlConnection conn = GetConnection(workspace))
                {
                    await conn.OpenAsync();
                    WebDashboardWidget widget = await conn.QueryFirstOrDefaultAsync<WebDashboardWidget>
                        (string.Format("SELECT * FROM __WebDashboardWidget__ WHERE Id = {0}", id));
                    if (widget == null)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "");
                    }
                    if (widget.FPId != 0)
                    {
                        fpId = widget.FPId;
                    }
                    if (!IsFiscalPeriodAccessibleForUser(workspaceId, fpId, userId))
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "عدم دسترسی به دورهٔ مالی");
                    }

                    FiscalPeriod fp = await conn.QueryFirstOrDefaultAsync<FiscalPeriod>
                        (string.Format("SELECT * FROM __FiscalPeriod__ WHERE Id = {0}", fpId));
                    fp.Name = _codepageService.fromLanlafen(fp.Name);

                    // Chart items are tied to the widget by WidgetId rather than to a diagram
                    // definition.
                    IEnumerable<WebDashboardMerchChartItem> merchItemsEnum =
                        await conn.QueryAsync<WebDashboardMerchChartItem>
                        (string.Format("SELECT * FROM __WebDashboardMerchChartItem__ WHERE WidgetId = {0}", widget.Id));
                    List<WebDashboardMerchChartItem> merchItems = new List<WebDashboardMerchChartItem>(merchItemsEnum);
                    if (merchItems.Count == 0)
                    {
                        return new LanlafenServiceResult<WebDashboardWidget>(null, "تعریف نمودار کامل نیست");
                    }
                    List<string> merchNames = new List<string>();
                    foreach (WebDashboardMerchChartItem chartItem in merchItems)
                    {
                        Tuple<string, string> merchInfo = await conn.QueryFirstOrDefaultAsync<Tuple<string, string>>
                                    (string.Format("SELECT Name AS [Item1], Code AS [Item2] FROM __Merchandise__ WHERE Id = {0} AND FPId = {1}"
                                                        , chartItem.MerchId, fpId));
                        // If any merchandise is missing from this period, the whole chart is
                        // abandoned with a message naming the period.
                        if (merchInfo == null)
                        {
                            return new LanlafenServiceResult<WebDashboardWidget>(null, "یک یا تعدادی از کالاهای نمودار در دورهٔ مالی "
                                                                                            + fp.Name + " وجود ندارد.");
                        }
                        string merchName = _codepageService.fromLanlafen(merchInfo.Item1);
                        // MerchName and MerchCode are written back to the items, which are
                        // returned through widget.Items.
                        chartItem.MerchName = merchName;
                        chartItem.MerchCode = merchInfo.Item2;
                        // ShowCode changes only the legend label. MerchName itself stays without
                        // the code.
                        if (widget.ShowCode)
                        {
                            merchName += " (" + chartItem.MerchCode + ")";
                        }
                        merchNames.Add(merchName);
                    }
                    widget.Items = merchItems.ToArray();

                    List<string> monthNames = new List<string>();
                    List<double[]> values = new List<double[]>();

                    PersianCalendar pc = new PersianCalendar();
                    DateTime start = fp.SDate;
                    while (start < fp.EDate)
                    {
                        if (widget.Shamsi)
                        {
                            string monthName = _MonthNames[pc.GetMonth(start) - 1];
                            if (widget.YearInLegends)
                            {
                                monthName += " " + _codepageService.persianizeNumbers(pc.GetYear(start).ToString());
                            }
                            monthNames.Add(monthName);
                        }
                        else
                        {
                            string monthName = start.ToString("MMMM");
                            if (widget.YearInLegends)
                            {
                                monthName = string.Format("{0} {1}", monthName, start.Year);
                            }
                            monthNames.Add(monthName);
                        }

                        // Month boundaries are computed the same way as in GetAccChartData: the
                        // day after the Persian month's last day, or start plus the Gregorian
                        // month length.
                        DateTime end =
                                    widget.Shamsi ? pc.ToDateTime(pc.GetYear(start), pc.GetMonth(start),
                                                 pc.GetDaysInMonth(pc.GetYear(start), pc.GetMonth(start)), 0, 0, 0, 0).AddDays(1) :
                                    start.AddDays(DateTime.DaysInMonth(start.Year, start.Month));
                        if (pc.GetDayOfMonth(end) > 32)
                        {
                            end = end.AddDays(-1);
                        }

                        List<double> monthValues = new List<double>();
                        foreach (WebDashboardMerchChartItem merch in merchItems)
                        {
                            // There are three modes. NoPrice sums quantity, Comparison sums
                            // Amount*UnitPrice, and otherwise each query returns both the sales
                            // value and the cost Amount*DRes as Item1 and Item2.
                            string query = "SELECT ";
                            if (widget.NoPrice)
                            {
                                query += "COALESCE(SUM(Amount), 0) AS [Item1] ";
                            }
                            else if (widget.Comparison)
                            {
                                query += "COALESCE(SUM(Amount*UnitPrice), 0) AS [Item1] ";
                            }
                            else
                            {
                                query += "COALESCE(SUM(Amount*UnitPrice), 0) AS [Item1], " +
                                         "COALESCE(SUM(Amount*[__SPArticle__].DRes), 0) AS [Item2] ";
                            }
                            // Only factors with FactorType 1 and Cancelled not equal to 1 count.
                            // Articles are joined on both Id and FPId.
                            query += " FROM __SPFactor__ INNER JOIN __SPArticle__ "
                                    + " ON ( [__SPFactor__].Id = [__SPArticle__].SPId AND [__SPFactor__].FPId = [__SPArticle__].FPId ) " +
                                    string.Format("WHERE FactorType = 1 AND Cancelled <> 1 AND [__SPFactor__].FPId = {0} ", fpId);

                            query += string.Format(" AND MerchandiseId = {0} ", merch.MerchId);

                            // Unlike the Balance case of the accounting chart, each month covers
                            // only its own range, from start up to the exclusive end.
                            query += " AND SPDate >= '";
                            query += start.ToString("yyyy-MM-dd");
                            query += string.Format("'  AND SPDate < '{0:yyyy-MM-dd}'", end);

                            // In the default mode each merchandise adds two numbers per month, so
                            // a row reads sales1, cost1, sales2, cost2 and so on. The other modes
                            // add one number per merchandise.
                            if (!widget.NoPrice && !widget.Comparison)
                            {
                                Tuple<double, double> monthValue = await conn.QuerySingleAsync
                                    <Tuple<double, double>>(query);
                                monthValues.Add(monthValue.Item1);
                                monthValues.Add(monthValue.Item2);
                            }
                            else
                            {
                                monthValues.Add(await conn.QuerySingleAsync<double>(query));
                            }
                        }
                        values.Add(monthValues.ToArray());

                        start = end;
                    }

                    // Legends give one name per merchandise in Comparison mode, a single sales
                    // label for NoPrice, and sales and cost labels otherwise. Colors follow the
                    // same split: each item's Color, or the first item's Color with
                    // widget.ColorField. No Title is set here.
                    widget.GenericChartData = new LanlafenAccDashboardChartData
                    {
                        HorizontalLabels = monthNames.ToArray(),
                        Legends = widget.Comparison ? merchNames.ToArray() :
                                    (widget.NoPrice ? new string[] { "فروش" } : new string[] { "فروش", "قیمت تمام شده" }),
                        Colors = widget.Comparison || widget.NoPrice ? merchItems.Select(m => m.Color).ToArray() :
                            new long[] { merchItems.Select(m => m.Color).First(), widget.ColorField },
                        Values = values.ToArray()
                    };

                    return new LanlafenServiceResult<WebDashboardWidget>(widget, "");
                }
            }
            catch (Exception ex)
            {
                // Exceptions become a null payload with the exception text, as in the other two
                // methods.
                return new LanlafenServiceResult<WebDashboardWidget>(null, ex.ToString());
            }
        }
    }
}
