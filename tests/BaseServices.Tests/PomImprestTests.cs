/*
 * Tests for two areas of the service, production statistics under api/pom and imprests under
 * api/imprest, both run in the shared "service" collection. xUnit makes a new instance for each
 * test, so each constructor seeds its fixed rows only once, behind a static lock and flag. The
 * tests then call the endpoints and check JSON fields, status codes and error messages, and now
 * and then read or change tables directly with Dapper or Execute. PomTests passes a sign-in to
 * each call, while ImprestTests signs in as its own user on the first call. Options turned on for
 * a test are deleted again in finally blocks, so other tests see the defaults.
 */
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// Production statistics (api/pom) over a station, shifts, an order with two materials and two
    /// operations made here (ids 91xx-92xx, fiscal period 2).
    /// </summary>
    [Collection("service")]
    public class PomTests
    {
        private readonly ServiceFixture _service;
        /// <summary>
        /// Static, so every instance in the run takes the same lock; _made is set only after the
        /// insert has finished.
        /// </summary>
        private static readonly object Once = new();
        private static bool _made;

        public PomTests(ServiceFixture service)
        {
            _service = service;
            lock (Once)
            {
                if (_made) return;
                // Shift 9102 is disabled so the lookup can leave it out. Order 61 has BOM lines
                // for Flour (9191) and Salt (9192); Flour has Mixing then Baking, and Salt only
                // Mixing. These are the lines behind the three consumption rows and the operation
                // checks.
                _service.Execute("Company", @"
INSERT INTO __POMShift__ (Id, Code, Name, Enable) VALUES (9101, 1, 'Shift A', 1), (9102, 2, 'Shift B', 0);
INSERT INTO __POMStation__ (Id, Code, Name) VALUES (9111, 1, 'Station X');
INSERT INTO __POMLayout__ (Id, Enable) VALUES (9121, 1);
INSERT INTO __Unit__ (Id, Name) VALUES (9131, 'kg');
INSERT INTO __Merchandise__ (Id, FPId, Code, Name, UnitId) VALUES (9141, 2, 'EP-9141', 'Bread', 9131), (9142, 2, 'M-9142', 'Flour', 9131), (9143, 2, 'M-9143', 'Salt', 9131);
INSERT INTO __POMBOM__ (Id, MerchId, Status) VALUES (9151, 9141, 1);
INSERT INTO __POMProductionOrder__ (Id, FPId, POrderNo, POName, LineId, BOMId, Status, Amount) VALUES (9161, 2, 61, 'Order 61', 1, 9151, 0, 100);
INSERT INTO __POMProductionMethods__ (Id, ProductionOrderId, IsActive, FPId) VALUES (9171, 9161, 1, 2);
INSERT INTO __POMProductionOrderOp__ (ProductionOrderId, OPId) VALUES (9161, 9181);
INSERT INTO __POMOperation__ (Id, Name) VALUES (9181, 'Mixing'), (9182, 'Baking');
INSERT INTO __POMProductionOrderBOM__ (Id, ProductionOrderId, StationId, MerchId, ProductionMethodId, Amount, FPId) VALUES (9191, 9161, 9111, 9142, 9171, 50, 2), (9192, 9161, 9111, 9143, 9171, 5, 2);
INSERT INTO __POMProductionOrderBOMOPC__ (Id, BOMId, OPId, OrdinalNo, FPId) VALUES (9201, 9191, 9181, 1, 2), (9202, 9191, 9182, 2, 2), (9203, 9192, 9181, 1, 2);");
                _made = true;
            }
        }

        /// <summary>
        /// An empty body gives null; a JSON string body comes back as a value the tests cast to
        /// string for error messages.
        /// </summary>
        private async Task<(HttpStatusCode, JToken)> SendAsync(HttpMethod method, string uri, JObject signIn, object body = null)
        {
            var response = await _service.Client.SendAsync(ServiceFixture.Request(method, uri, signIn, body));
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        /// <summary>Records a daily report for order 61 and returns it as the list gives it back.</summary>
        private async Task<JToken> NewReportAsync(JObject admin, string desc)
        {
            // Records a report in workspace 1 for shift 9101, station 9111 and order 9161 in
            // fiscal period 2.
            var (status, _) = await SendAsync(HttpMethod.Post, "api/pom/pomproducinfo/new/1", admin, new
            {
                ShiftId = 9101, StationId = 9111, DDate = "2026-12-13", SRDesc = desc, UserName = "admin", Status = 0, FPId = 2,
                OrderIdSelected = new[] { new { Id = 9161, MerchCode = "EP-9141", LineId = 1, BOMId = 9151 } }
            });
            Assert.Equal(HttpStatusCode.OK, status);
            // Status -1 lists reports in every status; Single then picks by description, so each
            // test passes a description of its own.
            var (_, list) = await SendAsync(HttpMethod.Get, "api/pom/productinfolist?workspaceId=1&fpid=2&status=-1", admin);
            return list.Single(r => (string)r["srDesc"] == desc);
        }

        [Fact]
        public async Task DailyReportIsRecordedAndListed()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            var report = await NewReportAsync(admin, "day shift 1");
            Assert.Equal("Shift A", (string)report["shiftName"]);
            Assert.Equal("Station X", (string)report["stationName"]);
            Assert.Equal("Order 61", (string)report["poName"]);
            Assert.Equal(new DateTime(2026, 12, 13), (DateTime)report["dDate"]);
            // The end-product id is what the consumption, output and operation lists of the report
            // are keyed by.
            Assert.True((int)report["endProductMainId"] > 0);
        }

        [Fact]
        public async Task ConsumptionRowsAreSavedAndDeleted()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            var report = await NewReportAsync(admin, "consumption");
            var list = $"api/pom/pinfoproductionlist?pinfoid={report["id"]}&fpid=2&stationid=9111&endproductid={report["endProductMainId"]}&workspaceId=1";
            var (_, rows) = await SendAsync(HttpMethod.Get, list, admin);
            // One row for each BOM line and operation: Flour with Mixing and with Baking, and Salt
            // with Mixing. They are sorted here because the list's own order is not checked.
            Assert.Equal(new[] { "Flour/Baking", "Flour/Mixing", "Salt/Mixing" }, rows.Select(r => $"{r["name"]}/{r["opName"]}").OrderBy(s => s).ToArray());
            // Every row has id 0 while nothing has been saved for the report.
            Assert.All(rows, r => Assert.Equal(0, (int)r["id"]));

            // Saves 12.5 of Flour for the Mixing operation; Id 0 makes it a new row.
            var (status, _) = await SendAsync(HttpMethod.Post, $"api/pom/pomproduction/new/1/2/{report["id"]}", admin,
                new { Id = 0, Name = "", MerchId = 9142, Amount = 12.5, WasteAmount = 1, SRMDesc = "ok", OPId = 9181, ProductOrderId = 9161, UnitId = 9131 });
            Assert.Equal(HttpStatusCode.OK, status);
            (_, rows) = await SendAsync(HttpMethod.Get, list, admin);
            var saved = rows.Single(r => (int)r["id"] != 0);
            Assert.Equal("Flour", (string)saved["name"]);
            Assert.Equal(12.5, (double)saved["amount"]);
            // The saved description keeps the text sent and adds a suffix that starts with "(".
            Assert.StartsWith("ok(", (string)saved["srmDesc"]);

            (status, var deleted) = await SendAsync(HttpMethod.Delete, $"api/pom/pomproduction/delete/1/2/{saved["id"]}", admin);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((bool)deleted);
            (_, rows) = await SendAsync(HttpMethod.Get, list, admin);
            Assert.All(rows, r => Assert.Equal(0, (int)r["id"]));
        }

        [Fact]
        public async Task OutputRowsAreSavedUpdatedAndDeleted()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            var report = await NewReportAsync(admin, "output");
            var list = $"api/pom/pinfooutputproductionlist?pinfoid={report["id"]}&fpid=2&stationid=9111&endproductid={report["endProductMainId"]}&workspaceId=1";
            // An anonymous object, so the later copy with another Id and Amount is made with a
            // with expression.
            var row = new { Id = 0, Name = "", MerchId = 9143, Amount = 3.0, SRMDesc = "", OPId = 9181, ProductOrderId = 9161 };
            var (_, rows) = await SendAsync(HttpMethod.Get, list, admin);
            // Salt is offered with its one operation, Mixing.
            Assert.Equal(9181, (int)rows.Single(r => (string)r["name"] == "Salt")["opId"]);
            var (_, posted) = await SendAsync(HttpMethod.Post, $"api/pom/pomoutputproduction/new/1/2/{report["id"]}", admin, row);
            (_, rows) = await SendAsync(HttpMethod.Get, list, admin);
            var saved = rows.Single(r => (int)r["id"] != 0);
            Assert.Equal((int)saved["id"], (int)posted["id"]);
            Assert.Equal("Salt", (string)saved["name"]);
            // destStationId is 0 when the row does not name a destination station.
            Assert.Equal(0, (int)saved["destStationId"]);

            // Posting with the saved id updates that row: the list still has one saved row, now
            // with amount 4.
            await SendAsync(HttpMethod.Post, $"api/pom/pomoutputproduction/new/1/2/{report["id"]}", admin, row with { Id = (int)saved["id"], Amount = 4.0 });
            (_, rows) = await SendAsync(HttpMethod.Get, list, admin);
            Assert.Equal(4.0, (double)rows.Single(r => (int)r["id"] != 0)["amount"]);

            var (status, _) = await SendAsync(HttpMethod.Delete, $"api/pom/pomoutputproduction/delete/1/2/{saved["id"]}", admin);
            Assert.Equal(HttpStatusCode.OK, status);
            (_, rows) = await SendAsync(HttpMethod.Get, list, admin);
            Assert.All(rows, r => Assert.Equal(0, (int)r["id"]));
        }

        [Fact]
        public async Task LookupsListEnabledShiftsStationsOpenOrdersAndDistinctOperations()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            var (_, shifts) = await SendAsync(HttpMethod.Get, "api/pom/pomshiftlist/1", admin);
            // Only enabled shifts are listed: 9101 but not 9102, whose Enable is 0.
            Assert.Contains(shifts, s => (int)s["id"] == 9101 && (string)s["shiftName"] == "Shift A");
            Assert.DoesNotContain(shifts, s => (int)s["id"] == 9102);
            var (_, stations) = await SendAsync(HttpMethod.Get, "api/pom/pomstationlist/1", admin);
            Assert.Contains(stations, s => (int)s["id"] == 9111);
            var (_, orders) = await SendAsync(HttpMethod.Get, "api/pom/pomorderlist/1/2/9111", admin);
            // Workspace 1, fiscal period 2 and station 9111 give the seeded order alone, together
            // with its active method 9171.
            var order = Assert.Single(orders);
            Assert.Equal("EP-9141", (string)order["merchCode"]);
            Assert.Equal(9171, (int)order["methodId"]);

            var report = await NewReportAsync(admin, "operations");
            var (_, ops) = await SendAsync(HttpMethod.Get, $"api/pom/pomoperationorderlist/9111/{report["endProductMainId"]}/1", admin);
            // Mixing appears on two BOM lines and is listed once, before Baking, following
            // OrdinalNo 1 and 2.
            Assert.Equal(new[] { "Mixing", "Baking" }, ops.Select(o => (string)o["opName"]).ToArray());
        }

        [Fact]
        public async Task OperationAndAmountChecks()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            var (status, body) = await SendAsync(HttpMethod.Get, "api/pom/pomoperationorderisvalid/9191/9182/1", admin);
            Assert.True((bool)body);
            (status, body) = await SendAsync(HttpMethod.Get, "api/pom/pomoperationorderisvalid/9192/9182/1", admin);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("عملیات انتخاب شده مربوط به این محصول نیست.", (string)body);

            // The order amount is checked only while option 1008 of user 1 is on.
            (_, body) = await SendAsync(HttpMethod.Get, "api/pom/pomoperationorderamountisvalid/9161/2/150/1", admin);
            Assert.True((bool)body);
            _service.Execute("Company", "INSERT INTO __Options__ (UserId, Id, OptionVal) VALUES (1, 1008, '1')");
            try
            {
                (_, body) = await SendAsync(HttpMethod.Get, "api/pom/pomoperationorderamountisvalid/9161/2/100/1", admin);
                Assert.True((bool)body);
                (status, body) = await SendAsync(HttpMethod.Get, "api/pom/pomoperationorderamountisvalid/9161/2/150/1", admin);
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("مقدار مورد درخواست از مقدار دستور تولید مورد نظر بیشتر است.", (string)body);
            }
            finally
            {
                // Deletes the option even when an assertion fails, so other tests run without it.
                _service.Execute("Company", "DELETE FROM __Options__ WHERE UserId = 1 AND Id = 1008");
            }
        }

        [Fact]
        public async Task AUserWithoutTheFormsRightGets403()
        {
            // user2 is signed in but lacks the right to the form, so both reading and deleting
            // answer 403.
            var user2 = await _service.SignInAsync("user2", "user2");
            var (status, _) = await SendAsync(HttpMethod.Get, "api/pom/productinfolist?workspaceId=1&fpid=2&status=-1", user2);
            Assert.Equal(HttpStatusCode.Forbidden, status);
            (status, _) = await SendAsync(HttpMethod.Delete, "api/pom/pomproduction/delete/1/2/1", user2);
            Assert.Equal(HttpStatusCode.Forbidden, status);
        }
    }

    /// <summary>
    /// Imprests (api/imprest) of a user of their own, "impuser" (id 9301), with imprest account
    /// IMP1 in workspace 1; today lies in fiscal period 2.
    /// </summary>
    [Collection("service")]
    public class ImprestTests
    {
        private readonly ServiceFixture _service;
        private static readonly object Once = new();
        private static bool _made;
        /// <summary>
        /// Held per instance, and so per test, and filled by the first SendAsync.
        /// </summary>
        private JObject _signIn;

        public ImprestTests(ServiceFixture service)
        {
            _service = service;
            lock (Once)
            {
                if (_made) return;
                // Creates the user in __Sys__ with a hashed password, access to workspace 1 and
                // rights on forms 2 and 3.
                _service.Execute("__Sys__", @"
INSERT INTO __Enroll__ (ugId, ugName, ugFlag, RealName, Password, ServiceAccess) VALUES (9301, 'impuser', 0, 'Imprest User', @hash, 2);
INSERT INTO __WSAccess__ (WSId, ugId) VALUES (1, 9301);
INSERT INTO __Rights__ (ugId, SubSystem, FormId, accessRight) VALUES (9301, 0, 2, '11110000000'), (9301, 0, 3, '11110000001');",
                    new { hash = SysDataAccessLayer.HashPassword("impuser") });
                // The same user id in the company database, with imprest account IMP1 and zero for
                // the other account fields.
                _service.Execute("Company", @"
INSERT INTO __Enroll__ (ugId, ugName, ugFlag) VALUES (9301, 'impuser', 0);
INSERT INTO __PayImprestUserAcc__ (UserId, AccId, FAccId, CCId, PrjId) VALUES (9301, 'IMP1', 0, 0, 0);");
                _made = true;
            }
        }

        private async Task<(HttpStatusCode, JToken)> SendAsync(HttpMethod method, string uri, object body = null)
        {
            _signIn ??= await _service.SignInAsync("impuser", "impuser");
            var response = await _service.Client.SendAsync(ServiceFixture.Request(method, uri, _signIn, body));
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        /// <summary>
        /// Opens a connection for each query and returns the first row's value, or the type's
        /// default when there is none.
        /// </summary>
        private T Query<T>(string sql, object param = null)
        {
            using var cn = new SqlConnection(_service.ConnectionString("Company"));
            return cn.QueryFirstOrDefault<T>(sql, param);
        }

        /// <summary>Requests an imprest and, as the accounting department would, verifies it.</summary>
        private async Task<int> NewImprestAsync(double amount, bool verify = true)
        {
            // Requests an imprest, which is recorded in fiscal period 2.
            var (status, body) = await SendAsync(HttpMethod.Post, "api/imprest", new { Amount = amount, Comments = "trip" });
            Assert.Equal(HttpStatusCode.OK, status);
            var id = (int)body["id"];
            if (verify)
                _service.Execute("Company", "UPDATE __PayImprest__ SET VerifierId = 1 WHERE Id = @id AND FPId = 2", new { id });
            return id;
        }

        /// <summary>
        /// Returns null when the imprest is not in the list for the given status, which is how the
        /// tests check a delete or a status change.
        /// </summary>
        private async Task<JToken> ImprestAsync(int id, int status = -1) =>
            (await SendAsync(HttpMethod.Get, $"api/imprest?status={status}")).Item2["payImprests"].SingleOrDefault(p => (int)p["id"] == id);

        [Fact]
        public async Task AnImprestIsRequestedListedAndDeleted()
        {
            var id = await NewImprestAsync(500000, verify: false);
            var imprest = await ImprestAsync(id);
            Assert.Equal(500000, (double)imprest["amount"]);
            Assert.Equal("trip", (string)imprest["description"]);
            // An unverified request is still in verification or payment and cannot take lines yet.
            Assert.True((bool)imprest["inVerificationOrPaymentProgress"]);
            Assert.False((bool)imprest["consumable"]);

            var (status, _) = await SendAsync(HttpMethod.Delete, $"api/imprest?id={id}&fpid=2");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Null(await ImprestAsync(id));
        }

        [Fact]
        public async Task LinesAreAddedEditedAndDeletedAndTheBalanceFollows()
        {
            var id = await NewImprestAsync(500000);
            var (status, body) = await SendAsync(HttpMethod.Post, $"api/imprest/article/{id}/2", new { Amount = 100000, Description = "taxi" });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("taxi", (string)body["payImprestArticle"]["aDesc"]);
            Assert.Equal(1, (int)body["payImprestArticle"]["rowNumber"]);
            // The first line gets row number 1, and 100000 out of 500000 leaves 400000.
            Assert.Equal(400000, (double)body["payImprests"].Single(p => (int)p["id"] == id)["totalRemaining"]);
            var line = (int)body["payImprestArticle"]["id"];

            (status, _) = await SendAsync(HttpMethod.Put, $"api/imprest/article/{id}/2/{line}", new { Amount = 150000, Description = "taxi back" });
            Assert.Equal(HttpStatusCode.OK, status);
            var imprest = await ImprestAsync(id);
            Assert.Equal(150000, (double)imprest["consumedAmount"]);
            Assert.Equal(350000, (double)imprest["remaining"]);
            Assert.Equal("taxi back", (string)imprest["articles"].Single()["aDesc"]);

            (status, body) = await SendAsync(HttpMethod.Delete, $"api/imprest/article/{line}/{id}/2");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(500000, (double)body["payImprests"].Single(p => (int)p["id"] == id)["totalRemaining"]);
        }

        [Fact]
        public async Task LinesThatBreakTheRulesGetTheCodesErrors()
        {
            var id = await NewImprestAsync(200000);
            // A line without an amount is refused with the code's message for an invalid amount.
            var (status, body) = await SendAsync(HttpMethod.Post, $"api/imprest/article/{id}/2", new { Description = "no amount" });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("مبلغ وارد شده نامعتبر است.", (string)body);
            (status, body) = await SendAsync(HttpMethod.Post, $"api/imprest/article/{id}/2", new { Amount = 250000, Description = "too much" });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("مانده با توجه به مبلغ درخواستی منفی می شود و امکان ثبت این مبلغ ردیف مصرف وجود ندارد.", (string)body);
            var unverified = await NewImprestAsync(1000, verify: false);
            (status, body) = await SendAsync(HttpMethod.Post, $"api/imprest/article/{unverified}/2", new { Amount = 10, Description = "x" });
            Assert.Equal("تنخواه تأیید نشده است.", (string)body);
        }

        [Fact]
        public async Task AClosedImprestRefusesLinesUntilItIsReopened()
        {
            var id = await NewImprestAsync(300000);
            // An imprest with no lines cannot be sent for review.
            var (status, body) = await SendAsync(HttpMethod.Put, $"api/imprest/close/{id}/2");
            Assert.Equal("امکان ثبت درخواست بررسی بدون ورود ردیف مصرف وجود ندارد.", (string)body);
            await SendAsync(HttpMethod.Post, $"api/imprest/article/{id}/2", new { Amount = 1000, Description = "lunch" });

            (status, _) = await SendAsync(HttpMethod.Put, $"api/imprest/close/{id}/2");
            Assert.Equal(HttpStatusCode.OK, status);
            // Once closed, the imprest is listed under status 1.
            Assert.NotNull(await ImprestAsync(id, status: 1));
            (status, body) = await SendAsync(HttpMethod.Post, $"api/imprest/article/{id}/2", new { Amount = 1000, Description = "dinner" });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("امکان ثبت ردیف مصرف برای تنخواه بسته شده وجود ندارد.", (string)body);

            (status, _) = await SendAsync(HttpMethod.Put, $"api/imprest/reopen/{id}/2");
            Assert.Equal(HttpStatusCode.OK, status);
            // Reopening puts it back under status 0, and lines are accepted again.
            Assert.NotNull(await ImprestAsync(id, status: 0));
            (status, _) = await SendAsync(HttpMethod.Post, $"api/imprest/article/{id}/2", new { Amount = 1000, Description = "dinner" });
            Assert.Equal(HttpStatusCode.OK, status);
            // Each imprest numbers its own log: the request for review and its withdrawal.
            Assert.Equal(2, Query<int>("SELECT MAX(Id) FROM __PayImprestLog__ WHERE ImprestId = @id AND FPId = 2", new { id }));
            // The log row keeps the name of the user who acted.
            Assert.Equal("impuser", Query<string>("SELECT UserName FROM __PayImprestLog__ WHERE ImprestId = @id AND Id = 1", new { id }));

            (status, body) = await SendAsync(HttpMethod.Put, "api/imprest/reopen/99999/2");
            Assert.Equal("تنخواه وجود ندارد یا متعلق به این حساب نیست.", (string)body);
        }

        [Fact]
        public async Task ANewRequestAfterAVerifiedOneIsInsertedOnceTheRechargeLimitsAreMet()
        {
            var earlier = await NewImprestAsync(1000);
            // With a ratio limit of 0.5, the earlier 1000 has to be at least half consumed before
            // a new request is taken.
            _service.Execute("Company", "UPDATE __PayImprest__ SET RechargeRatioLimit = 0.5 WHERE Id = @earlier AND FPId = 2", new { earlier });
            await SendAsync(HttpMethod.Post, $"api/imprest/article/{earlier}/2", new { Amount = 400, Description = "fuel" });
            // Options 839 and 837 of user 1 turn these recharge checks on.
            _service.Execute("Company", "INSERT INTO __Options__ (UserId, Id, OptionVal) VALUES (1, 839, '1'), (1, 837, '1')");
            try
            {
                var (status, body) = await SendAsync(HttpMethod.Post, "api/imprest", new { Amount = 2000, Comments = "recharge" });
                // 400 of 1000 is 40 percent, under the 0.5 limit, so the new request is refused.
                Assert.Equal((HttpStatusCode.BadRequest, "میزان مصرف ثبت شده برای تنخواه قبلی تایید شده برای این حساب به حد مبلغ آن نرسیده است."), (status, (string)body));
                // Consumption is now 600 of 1000, 60 percent, which meets the limit.
                await SendAsync(HttpMethod.Post, $"api/imprest/article/{earlier}/2", new { Amount = 200, Description = "fuel" });
                // A culture whose decimal separator is a comma writes no comma into the SQL.
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                (status, body) = await SendAsync(HttpMethod.Post, "api/imprest", new { Amount = 2000.5, Comments = "recharge" });
                Assert.Equal(HttpStatusCode.OK, status);
                // The amount survives with its fraction, 2000.5, under the comma culture.
                Assert.Equal(2000.5, (double)body["amount"]);
            }
            finally
            {
                // Resets the default culture and deletes both options, even when an assertion
                // fails.
                CultureInfo.DefaultThreadCurrentCulture = null;
                _service.Execute("Company", "DELETE FROM __Options__ WHERE UserId = 1 AND Id IN (837, 839)");
            }
        }
    }
}
