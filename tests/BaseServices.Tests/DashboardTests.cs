/*
 * Exercises the dashboard service over HTTP as the administrator, covering pages, widget ordering
 * and moves, report charts, account diagrams, merchandise sales charts, and financial ratio charts
 * and gauges. The first SignIn of any test writes the Setup rows into the Company database, once
 * per run. Every request then signs in again through SignIn, so each call carries a fresh session
 * with the service access bits the test asks for. Send builds the request under api/dashboard/, Ok
 * asserts a 200 answer and lower-cases its property names, and Error reads an answer whose body is
 * a single JSON string.
 */
using System.Data.SqlClient;
using System.Net;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// api/dashboard for the administrator (signed in with every service bit) in workspace 1, over
    /// the tests' own data in fiscal period 2 (1405, from 2026-03-21): accounts 1/101, 2/201, 3/301
    /// with three vouchers, merchandise 9501 with two sales, report 9101 on the table DBT_Sale,
    /// diagram 9201 and ratio 9401 (assets / liabilities).
    /// </summary>
    [Collection("service")]
    public class DashboardTests
    {
        private readonly ServiceFixture _service;
        /// <summary>
        /// Static because xUnit makes a new class instance for each test; it guards the
        /// check-and-run of Setup so the list cannot run twice at once.
        /// </summary>
        private static readonly SemaphoreSlim SetupLock = new SemaphoreSlim(1);
        /// <summary>
        /// Set only after every Setup statement has run. An exception leaves it false, so the next
        /// SignIn runs the whole list again.
        /// </summary>
        private static bool _setUp;

        public DashboardTests(ServiceFixture service) => _service = service;

        /// <summary>
        /// Ratio for formula 9401: debit minus credit of accounts whose id starts with 1, divided
        /// by credit minus debit of accounts starting with 2, within the period and date range. The
        /// drill-down account narrows only the numerator. With Setup's vouchers, Farvardin gives
        /// (100 + 50) / 100 = 1.5 and the whole period gives (100 + 50 + 70) / 100 = 2.2.
        /// </summary>
        private const string Ratio = "(SELECT SUM(a.Debit - a.Credit) FROM __Article__ a INNER JOIN __Transaction__ t ON t.Id = a.TransId AND t.FPId = a.FPId "
            + "WHERE a.FPId = @pFPId AND a.AccountId LIKE '1%' AND t.TDate >= @pStartDate AND t.TDate <= @pEndDate AND (@pDrillDownAccId IS NULL OR a.AccountId = @pDrillDownAccId)) / "
            + "(SELECT SUM(a.Credit - a.Debit) FROM __Article__ a INNER JOIN __Transaction__ t ON t.Id = a.TransId AND t.FPId = a.FPId "
            + "WHERE a.FPId = @pFPId AND a.AccountId LIKE '2%' AND t.TDate >= @pStartDate AND t.TDate <= @pEndDate)";

        /// <summary>
        /// Account 101 is debited 100 on 2026-03-25 and 50 on 2026-04-20, both in Farvardin, then
        /// 70 on 2026-04-25 in Ordibehesht, while 201 is credited 100 once. The two sales sell 3
        /// and 2 units at 10 each with DRes 6. DBT_Sale lies in 2025.
        /// </summary>
        private static readonly string[] Setup =
        {
            "INSERT INTO __Account__ (FullId, FPId, Name, AccLevel) VALUES ('1', 2, 'Assets', 1), ('101', 2, 'Cash', 2), ('2', 2, 'Liabilities', 1), ('201', 2, 'Loans', 2), ('3', 2, 'Equity', 1), ('301', 2, 'Capital', 2)",
            "INSERT INTO __Transaction__ (Id, FPId, SanadNo, TDate, [Committed]) VALUES (9301, 2, 1, '2026-03-25', 1), (9302, 2, 2, '2026-04-20', 1), (9303, 2, 3, '2026-04-25', 1)",
            "INSERT INTO __Article__ (Id, TransId, FPId, AccountId, Debit, Credit) VALUES (9301, 9301, 2, '101', 100, 0), (9302, 9301, 2, '201', 0, 100), "
                + "(9303, 9302, 2, '101', 50, 0), (9304, 9302, 2, '301', 0, 50), (9305, 9303, 2, '101', 70, 0), (9306, 9303, 2, '301', 0, 70)",
            "INSERT INTO __Diagram__ (DMCode, FPId, FuId, Name) VALUES (9201, 2, 1, 'Cash in')",
            "INSERT INTO __DiagramItems__ (DMCode, FPId, FullId) VALUES (9201, 2, '101')",
            "INSERT INTO __Merchandise__ (Id, FPId, Code, Name) VALUES (9501, 2, 'DBT-M1', 'Widget A')",
            "INSERT INTO __SPFactor__ (Id, FPId, FactorNo, FactorType, SPDate) VALUES (9601, 2, 1, 1, '2026-04-05'), (9602, 2, 2, 1, '2026-04-25')",
            "INSERT INTO __SPArticle__ (SPId, FPId, Id, MerchandiseId, Amount, UnitPrice, DRes) VALUES (9601, 2, 1, 9501, 3, 10, 6), (9602, 2, 1, 9501, 2, 10, 6)",
            "INSERT INTO __FRFormula__ (Id, Active, Name, FDesc, MinValue, MaxValue, FuncCode) VALUES (9401, 1, 'Current ratio', 'Assets / liabilities', 0, 3, @Ratio)",
            "INSERT INTO __FRFormulaDrillDown__ (FormulaId, Id, Name, BaseParam) VALUES (9401, 1, 'Account', 0)",
            "CREATE TABLE DBT_Sale (Id int NOT NULL PRIMARY KEY, SDate datetime NULL, Region varchar(20) NULL, Amount float NULL)",
            "INSERT INTO DBT_Sale VALUES (1, '2025-04-01', 'N', 10), (2, '2025-04-15', 'S', 20), (3, '2025-05-02', 'N', 5)",
            "CREATE PROCEDURE DBT_SalesReport @pMin float AS SELECT Id, SDate, Region, Amount FROM DBT_Sale WHERE Amount >= @pMin ORDER BY Id",
            "INSERT INTO __URReport__ (Id, Name, ProcName, FormId, DirectlyAccessible) VALUES (9101, 'Sales', 'DBT_SalesReport', -1, 1)",
            "INSERT INTO __URReportParam__ (ReportId, Id, Name, SysName, SysDataType, SearchType, DefValue) VALUES (9101, 1, 'Min', '@pMin', 'float', 29, '0')",
            "INSERT INTO __DbObj__ VALUES (9101, 'DBT_SalesReport')",
            "INSERT INTO __UserTablesFields__ VALUES (9101, 1, 'Id', 1, 4, 0), (9101, 2, 'SDate', 4, 8, 0), (9101, 3, 'Region', 3, 20, 0), (9101, 4, 'Amount', 2, 8, 2)",
            "INSERT INTO __URUserTablesFieldsEx__ VALUES (9101, 'Id', 'int', 4, 0), (9101, 'SDate', 'datetime', 8, 0), (9101, 'Region', 'varchar', 20, 0), (9101, 'Amount', 'float', 8, 0)",
        };

        /// <summary>
        /// Every statement receives Ratio as a parameter, though only the __FRFormula__ insert
        /// reads it. The default 15 holds the 8 bit that access types 2 and 7 lack.
        /// </summary>
        private async Task<JObject> SignIn(int serviceAccessType = 15)
        {
            await SetupLock.WaitAsync();
            try
            {
                if (!_setUp)
                    foreach (var sql in Setup)
                        _service.Execute("Company", sql, new { Ratio });
                _setUp = true;
            }
            finally { SetupLock.Release(); }
            return await _service.SignInAsync("admin", "admin", serviceAccessType);
        }

        /// <summary>
        /// Each call signs in anew, so a test's requests never share one session; body, when given,
        /// becomes the request content through ServiceFixture.Request.
        /// </summary>
        private async Task<(HttpStatusCode Status, string Body)> Send(HttpMethod method, string uri, object body = null, int serviceAccessType = 15)
        {
            var response = await _service.Client.SendAsync(ServiceFixture.Request(method, "api/dashboard/" + uri, await SignIn(serviceAccessType), body));
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        private async Task<JToken> Ok(HttpMethod method, string uri, object body = null)
        {
            var (status, text) = await Send(method, uri, body);
            // The failure message carries method, uri, status and body, so a non-200 answer shows
            // the service's own error text.
            Assert.True(status == HttpStatusCode.OK, $"{method} {uri}: {status} {text}");
            // Lower-casing lets tests index with names such as reportchartdata and layouttype
            // whatever casing the service used.
            return text.Length == 0 ? null : Lower(JToken.Parse(text));
        }

        /// <summary>The JSON with every property name lower-cased, so that tests read it whatever its casing.</summary>
        private static JToken Lower(JToken token) => token switch
        {
            JObject o => new JObject(o.Properties().Select(p => new JProperty(p.Name.ToLowerInvariant(), Lower(p.Value)))),
            JArray a => new JArray(a.Select(Lower)),
            _ => token
        };

        /// <summary>The status and the text of an error answer (a JSON string).</summary>
        private async Task<(HttpStatusCode, string)> Error(HttpMethod method, string uri, object body = null)
        {
            var (status, text) = await Send(method, uri, body);
            // The string cast unwraps the JSON string; a body that is an object or array would
            // make the cast throw.
            return (status, (string)JToken.Parse(text));
        }

        /// <summary>
        /// The title travels as a bare JSON string body, and the answer's id is the new page's id.
        /// </summary>
        private async Task<int> NewPage(string title) => (int)(await Ok(HttpMethod.Post, "pages/1/new", title))["id"];

        /// <summary>
        /// Ids come back in the service's listing order, which the ordering tests assert.
        /// </summary>
        private async Task<int[]> WidgetIds(int pageId) => (await Ok(HttpMethod.Get, $"widgets/1/{pageId}")).Select(w => (int)w["id"]).ToArray();

        /// <summary>
        /// Each row of values holds one number per series; rounding to four places lets results
        /// such as 220 / 100 compare exactly with 2.2.
        /// </summary>
        private static double[] Column(JToken values, int index) => values.Select(v => Math.Round((double)v[index], 4)).ToArray();

        // ---- 1. Pages
        [Fact]
        public async Task PagesAreAddedRenamedOrderedAndDeleted()
        {
            Assert.NotEmpty(await Ok(HttpMethod.Get, "pages/1"));
            int a = await NewPage("DBT pages A"), b = await NewPage("DBT pages B");
            await Ok(HttpMethod.Put, $"pages/1/{a}", "DBT pages A2");
            // Moving B with true puts it ahead of A2, as the order asserted below shows, and
            // layout 12 comes back as the text 12.
            await Ok(HttpMethod.Put, $"pages/1/{b}/true");
            await Ok(HttpMethod.Put, $"pages/layout/1/{b}/12");
            // The title prefix filters out pages that other tests in workspace 1 leave behind.
            var pages = (await Ok(HttpMethod.Get, "pages/1")).Where(p => ((string)p["title"]).StartsWith("DBT pages")).ToArray();
            Assert.Equal(new[] { "DBT pages B", "DBT pages A2" }, pages.Select(p => (string)p["title"]));
            Assert.Equal("12", (string)pages[0]["layouttype"]);
            Assert.DoesNotContain(await Ok(HttpMethod.Get, $"pages/allpagesExceptCurPage/1/{a}"), p => (int)p["id"] == a);

            await Ok(HttpMethod.Delete, $"pages/1?id={a}");
            await Ok(HttpMethod.Delete, $"pages/1?id={b}");
            Assert.DoesNotContain(await Ok(HttpMethod.Get, "pages/1"), p => (int)p["id"] == a || (int)p["id"] == b);

            // A new user's only page is the default one, and no other page is made beside it.
            _service.Execute("__Sys__", "INSERT INTO __Enroll__ (ugId, ugName, ugFlag, RealName, Password, ServiceAccess) VALUES (9702, 'dbtuser', 0, 'Dashboard User', @hash, 15); "
                + "INSERT INTO __WSAccess__ (WSId, ugId) VALUES (1, 9702)", new { hash = SysDataAccessLayer.HashPassword("dbtuser") });
            var user = await _service.SignInAsync("dbtuser", "dbtuser", 15);
            Assert.Equal(HttpStatusCode.OK, (await _service.Client.SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/dashboard/pages/1", user))).StatusCode);
            var others = await _service.Client.SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/dashboard/pages/allpagesExceptCurPage/1/0", user));
            // With current page 0, the list of other pages for this user is the empty JSON array.
            Assert.Equal((HttpStatusCode.OK, "[]"), (others.StatusCode, await others.Content.ReadAsStringAsync()));
        }

        [Fact]
        public async Task PageTitlesMustBeGivenAndUnique()
        {
            // Creating the page first makes the duplicate title fail; a title of only spaces
            // counts as empty.
            await NewPage("DBT unique");
            Assert.Equal((HttpStatusCode.BadRequest, "عنوان برگه خالی است."), await Error(HttpMethod.Post, "pages/1/new", "  "));
            Assert.Equal((HttpStatusCode.BadRequest, "عنوان برگه تکراری است."), await Error(HttpMethod.Post, "pages/1/new", "DBT unique"));
        }

        [Fact]
        public async Task UserWithoutTheDashboardBitIsRefused()
        {
            // The only bit of 15 missing from 7 is 8, and 2 lacks it too, so both are refused with
            // 403 on different routes.
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "pages/1", serviceAccessType: 2)).Status);
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "formulas?workspaceId=1", serviceAccessType: 7)).Status);
        }

        // ---- 2. Widgets
        [Fact]
        public async Task WidgetsAreOrderedMovedAndDeleted()
        {
            int page = await NewPage("DBT widgets"), other = await NewPage("DBT widgets 2");
            // Gauges of ratio 9401 serve as plain widgets here, and each post adds one and answers
            // with its id.
            var gauge = new { Title = "g", FormulaId = 9401, FPId = 2 };
            int w1 = (int)(await Ok(HttpMethod.Post, $"fratiogauge/1/2/{page}", gauge))["id"];
            int w2 = (int)(await Ok(HttpMethod.Post, $"fratiogauge/1/2/{page}", gauge))["id"];
            Assert.Equal(new[] { w1, w2 }, await WidgetIds(page));

            // true moves w2 one place up, swapping it with w1.
            await Ok(HttpMethod.Put, $"widgets/1/{w2}/true");
            Assert.Equal(new[] { w2, w1 }, await WidgetIds(page));

            await Ok(HttpMethod.Put, $"pages/movewidget/1/{other}/{w2}");
            Assert.Equal(new[] { w1 }, await WidgetIds(page));
            Assert.Equal(new[] { w2 }, await WidgetIds(other));

            // Another user's widget on a page with the same Id is no neighbour of w1.
            _service.Execute("Company", "INSERT INTO __WebDashboardWidget__ (Id, WidgetOrder, Title) SELECT 9901, WidgetOrder + 1, 'x' FROM __WebDashboardWidget__ WHERE Id = @w1; "
                + "INSERT INTO __WebDashboardPageWidget__ (UserId, PageId, WidgetId) VALUES (9701, @page, 9901)", new { w1, page });
            Assert.Equal((HttpStatusCode.BadRequest, "انتقال انجام‌پذیر نیست."), await Error(HttpMethod.Put, $"widgets/1/{w1}/false"));
            _service.Execute("Company", "DELETE FROM __WebDashboardWidget__ WHERE Id = 9901");

            // Deleting a widget also removes its page link, which is checked straight in the
            // Company database.
            await Ok(HttpMethod.Delete, $"widget?workspaceId=1&id={w2}");
            Assert.Empty(await WidgetIds(other));
            using var cn = new SqlConnection(_service.ConnectionString("Company"));
            Assert.Equal(0, cn.ExecuteScalar<int>("SELECT COUNT(*) FROM __WebDashboardPageWidget__ WHERE WidgetId = @w2", new { w2 }));
        }

        // ---- 3. Report charts
        [Fact]
        public async Task ReportChartIsPinnedAndReadGroupedByMonth()
        {
            Assert.Contains(await Ok(HttpMethod.Get, "reports?workspaceId=1"), r => (int)r["id"] == 9101);
            // Sample data runs the report with @pMin 6, which keeps the rows with amounts 10 and
            // 20 and drops the 5. The columns follow the procedure's select list.
            var sample = await Ok(HttpMethod.Post, "sampledata/1/2/9101", new[] { "6" });
            Assert.Equal(2, sample["data"].Count());
            Assert.Equal(new[] { "Id", "SDate", "Region", "Amount" }, sample["columns"].Select(c => (string)c["name"]));

            var draft = await Ok(HttpMethod.Post, "report/chart/1/2/9101", new[] { "0" });
            Assert.Equal(new[] { 10.0, 20.0, 5.0 }, Column(draft["reportchartdata"]["values"], 0));

            int page = await NewPage("DBT report chart");
            // Field 2 is SDate and field 4 is Amount in __UserTablesFields__, and
            // DateGroupingMethod 2 gives the monthly axis text.
            var widget = await Ok(HttpMethod.Post, $"chart/{page}", new
            {
                WorkspaceId = 1, FpId = 2, ReportId = 9101, ChartType = "BarChart", ParamValues = new[] { "0" }, FilterExpressions = new string[0],
                SortExpressions = new string[0], HorizColumnFieldNo = 2, HorizColumnFieldNo2 = -1, DateGroupingMethod = 2, VerticalColumnFieldNos = new[] { "4" }, Title = "Sales"
            });
            Assert.Equal("SDate (ماهانه)", (string)widget["horizontalaxistext"]);
            int id = (int)widget["id"];
            var chart = await Ok(HttpMethod.Get, $"chart?workspaceId=1&fpId=2&widgetId={id}");
            Assert.Equal(new[] { "فروردین", "اردیبهشت" }, chart["horizontallabels"].Select(l => (string)l));
            // The 30 sums the 2025-04-01 and 2025-04-15 rows under Farvardin, and the 5 is the
            // 2025-05-02 row under Ordibehesht.
            Assert.Equal(new[] { 30.0, 5.0 }, Column(chart["values"], 0));
            Assert.Equal(new[] { id }, await WidgetIds(page));
        }

        [Fact]
        public async Task ReportChartPropertiesAreSavedAgain()
        {
            int page = await NewPage("DBT chart props");
            // The lower-cased draft is edited and sent back as the widget to save, and the PUT
            // accepts those names.
            var draft = (JObject)await Ok(HttpMethod.Post, "report/chart/1/2/9101", new[] { "0" });
            draft["title"] = "Sales by region";
            // Field 3 is Region, so the values group by region: N is 10 + 5 = 15 and S is 20.
            draft["horizcolumnfieldno"] = 3;
            var saved = await Ok(HttpMethod.Put, $"chart/1/2/{page}", draft);
            int id = (int)saved["id"];
            Assert.Equal(new[] { "N", "S" }, saved["reportchartdata"]["horizontallabels"].Select(l => (string)l));
            Assert.Equal(new[] { 15.0, 20.0 }, Column(saved["reportchartdata"]["values"], 0));

            saved["title"] = "Sales by region again";
            // Sending the saved object with its id updates that widget instead of adding another;
            // the single title below confirms it.
            await Ok(HttpMethod.Put, $"chart/1/2/{page}", saved);
            // One link row again: the only widget of the page has no neighbour to swap with.
            Assert.Equal((HttpStatusCode.BadRequest, "انتقال انجام‌پذیر نیست."), await Error(HttpMethod.Put, $"widgets/1/{id}/true"));
            Assert.Equal(new[] { "Sales by region again" }, (await Ok(HttpMethod.Get, $"widgets/1/{page}")).Select(w => (string)w["title"]));
        }

        // ---- 4. Account diagrams
        [Fact]
        public async Task AccountDiagramGivesEachPersianMonthsTurnover()
        {
            var diagram = (await Ok(HttpMethod.Get, "diagrams?workspaceId=1&fpId=2")).Single(d => (int)d["id"] == 9201);
            Assert.Equal(1, (int)diagram["numberofitems"]);
            int page = await NewPage("DBT diagram");
            // The widget asks for Shamsi months, so the labels below start at Farvardin and run
            // for 12 months.
            var widget = await Ok(HttpMethod.Post, $"diagram/1/2/{page}", new { Title = "Cash", DiagramId = 9201, Shamsi = true, OnlyCommitted = 1, FPId = 2 });
            var read = await Ok(HttpMethod.Get, $"diagram?workspaceId=1&fpId=2&id={(int)widget["id"]}");
            var data = read["genericchartdata"];
            Assert.Equal(12, data["horizontallabels"].Count());
            Assert.Equal("فروردین", (string)data["horizontallabels"][0]);
            // These are account 101's debits per month: 100 + 50 = 150 in Farvardin, 70 in
            // Ordibehesht, then 0.
            Assert.Equal(new[] { 150.0, 70.0, 0.0 }, Column(data["values"], 0).Take(3));
            Assert.Equal(new[] { "Cash (۱۰۱)" }, data["legends"].Select(l => (string)l));
        }

        // ---- 5. Merchandise sales
        [Fact]
        public async Task MerchandiseChartGivesSalesAndCostPerMonth()
        {
            int page = await NewPage("DBT merch");
            // The item names the merchandise by its code, not its id.
            var widget = await Ok(HttpMethod.Post, $"merchchart/1/2/{page}", new { Title = "Widget A", Shamsi = true, FPId = 2, Items = new[] { new { MerchCode = "DBT-M1", Color = 1 } } });
            var read = await Ok(HttpMethod.Get, $"merchchart?workspaceId=1&fpId=2&id={(int)widget["id"]}");
            var data = read["genericchartdata"];
            Assert.Equal(new[] { "فروش", "قیمت تمام شده" }, data["legends"].Select(l => (string)l));
            // Sales match quantity × unit price, 3 × 10 = 30 and 2 × 10 = 20. The second series
            // matches quantity × DRes, 3 × 6 = 18 and 2 × 6 = 12.
            Assert.Equal(new[] { 30.0, 20.0, 0.0 }, Column(data["values"], 0).Take(3));
            Assert.Equal(new[] { 18.0, 12.0, 0.0 }, Column(data["values"], 1).Take(3));
            Assert.Equal("Widget A", (string)read["items"][0]["merchname"]);

            // Posting with the existing Id and an unknown code is refused, and the stored widget
            // keeps its first item.
            var unknown = new { Id = (int)widget["id"], Title = "Widget A", FPId = 2, Items = new[] { new { MerchCode = "DBT-none", Color = 1 } } };
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, $"merchchart/1/2/{page}", unknown)).Status);
            read = await Ok(HttpMethod.Get, $"merchchart?workspaceId=1&fpId=2&id={(int)widget["id"]}");
            Assert.Equal("Widget A", (string)read["items"][0]["merchname"]);
        }

        [Fact]
        public async Task MerchandiseChartNeedsAnItem() =>
            Assert.Equal((HttpStatusCode.BadRequest, "کالایی انتخاب نشده"), await Error(HttpMethod.Post, "merchchart/1/2/0", new { Title = "none", Items = new object[0] }));

        // ---- 6. Financial ratios
        [Fact]
        public async Task RatioOverTwoAccountsIsChartedAndGauged()
        {
            var formula = (await Ok(HttpMethod.Get, "formulas?workspaceId=1&ranged=true")).Single(f => (int)f["id"] == 9401);
            Assert.Equal("Account", (string)formula["drilldowns"][0]["name"]);

            int page = await NewPage("DBT ratio");
            var chart = await Ok(HttpMethod.Post, $"fratiochart/1/2/{page}", new { Title = "Current", FormulaId = 9401, ChartDateGroupingMethod = 2, FPId = 2 });
            var read = await Ok(HttpMethod.Get, $"fratiochart?workspaceId=1&fpId=2&id={(int)chart["id"]}");
            Assert.Equal(12, read["genericchartdata"]["values"].Count());
            // The expected points match sums from the period start to each month's end: 150 / 100
            // = 1.5, then 220 / 100 = 2.2, and 2.2 again with no later vouchers.
            Assert.Equal(new[] { 1.5, 2.2, 2.2 }, Column(read["genericchartdata"]["values"], 0).Take(3));

            var gauge = await Ok(HttpMethod.Post, $"fratiogauge/1/2/{page}", new { Title = "Gauge", FormulaId = 9401, FPId = 2 });
            // The gauge holds one value over the whole period, 220 / 100 = 2.2, and its formula
            // keeps MaxValue 3 from Setup.
            Assert.Equal(2.2, Column(gauge["genericchartdata"]["values"], 0).Single());
            Assert.Equal(3.0, (double)(await Ok(HttpMethod.Get, $"fratiogauge?workspaceId=1&fpId=2&id={(int)gauge["id"]}"))["formula"]["maxvalue"]);

            // Giving the chart's link row to user 2 means the administrator's later update of that
            // widget id is refused.
            _service.Execute("Company", "UPDATE __WebDashboardPageWidget__ SET UserId = 2 WHERE WidgetId = @id", new { id = (int)chart["id"] });
            Assert.Equal((HttpStatusCode.BadRequest, "عدم دسترسی به ویجت"),
                await Error(HttpMethod.Post, $"fratiochart/1/2/{page}", new { Id = (int)chart["id"], Title = "Taken", FormulaId = 9401, FPId = 2 }));
        }

        [Fact]
        public async Task RatioFollowsItsDrillDownPath()
        {
            // Only Farvardin (2026-03-21..04-20), seasons, and the assets narrowed to account 101.
            var widget = new
            {
                FormulaId = 9401, ChartDateGroupingMethod = 3, BoundToPeriod = true,
                DrillDownHistory = new { DrillDownId = 0, StartDate = "2026-03-21", EndDate = "2026-04-20", Next = new { DrillDownId = 1, Id = "101" } }
            };
            // Narrowing the assets to account 101 leaves 100 + 50 = 150 over liabilities of 100,
            // which gives 1.5 under the single spring label from grouping 3.
            var read = await Ok(HttpMethod.Post, "fratiochartwidget?workspaceId=1&fpId=2", widget);
            Assert.Equal(new[] { "بهار" }, read["genericchartdata"]["horizontallabels"].Select(l => (string)l));
            Assert.Equal(new[] { 1.5 }, Column(read["genericchartdata"]["values"], 0));
        }
    }
}
