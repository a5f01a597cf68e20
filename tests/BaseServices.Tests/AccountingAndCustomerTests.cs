/*
 * Integration tests that drive the accounting look-up and customer endpoints over HTTP, against
 * data they insert themselves in period 2 of workspace 1, with codes and ids from 7. xUnit builds
 * a new instance for each test, and each constructor calls Seed, but a static flag behind a
 * semaphore lets only the first one insert, so every test starts from the same accounts tree,
 * detail accounts, documents, customers, orders and cheques. Send signs in, adds the workspace and
 * period headers and returns the status with the parsed body. Ok and Error build on Send to assert
 * success or an exact error code. Several tests also add rows of their own, through the API or
 * straight into the tables, so they check counts and lists by prefix or with Contains.
 */
using System.Data.SqlClient;
using System.Net;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// Accounting look-ups (api/accounting) and customers (api/customerGroup,
    /// api/salespurchase/customersearch) on an accounts tree, customers and documents of their own
    /// in period 2 of workspace 1 (codes from 7).
    /// </summary>
    [Collection("service")]
    public class AccountingAndCustomerTests
    {
        /// <summary>
        /// Shared host from the "service" collection; the tests use it for the HTTP client, for
        /// sign-in and for SQL run directly against the named databases.
        /// </summary>
        private readonly ServiceFixture _service;
        /// <summary>
        /// Guards Seed across the instances xUnit creates, one per test; with a single slot the
        /// semaphore works as a blocking lock.
        /// </summary>
        private static readonly SemaphoreSlim Lock = new(1, 1);
        /// <summary>
        /// Static, so it outlives each test instance; it is set when the first Seed reaches the
        /// inserts.
        /// </summary>
        private static bool _seeded;

        /// <summary>
        /// Seeding is requested on every construction and skipped after the first, because each
        /// test gets a new instance of this class.
        /// </summary>
        public AccountingAndCustomerTests(ServiceFixture service)
        {
            _service = service;
            Seed();
        }

        private void Seed()
        {
            // A blocking Wait, because a constructor cannot await.
            Lock.Wait();
            try
            {
                if (_seeded) return;
                // The flag is set before the inserts run, so only the first instance that gets the
                // lock ever runs them; the others return at once.
                _seeded = true;
                // Users 1 and 2 each get an __AndroidUser__ row in workspace 1 of the system
                // database, inserted only when the count for that user and workspace is zero, so
                // an existing row is left as it is.
                using (var sys = new SqlConnection(_service.ConnectionString("__Sys__")))
                    foreach (int user in new[] { 1, 2 })
                        if (sys.QueryFirst<int>("SELECT COUNT(*) FROM __AndroidUser__ WHERE UserId = @user AND WSId = 1", new { user }) == 0)
                            sys.Execute("INSERT INTO __AndroidUser__ (UserId, WSId, RoleId, Role) VALUES (@user, 1, 0, 0)", new { user });
                // The company rows build the tree 7 > 701, 702 > 701001, 701002, where only
                // 701001, 701002 and 702 have no children. 701001 has its modes set and is linked
                // to detail accounts 7001 and 7002, cost center 7001 and project 7001. Two
                // transactions put a debit of 1000 on 701001/7001 and a credit of 300, which
                // leaves 700. The option row's value 701001 is the account the method=1 create
                // test expects for its new customer.
                foreach (var sql in new[]
                {
                    "INSERT INTO __Account__ (FullId, FPId, Name, AccLevel) VALUES ('7', 2, 'Test assets', 1)",
                    "INSERT INTO __Account__ (FullId, FPId, Name, AccLevel) VALUES ('701', 2, 'Test receivables', 2)",
                    "INSERT INTO __Account__ (FullId, FPId, Name, AccLevel, FAccMode, CCMode, PrjMode) VALUES ('701001', 2, 'Test customers', 3, 2, 1, 1)",
                    "INSERT INTO __Account__ (FullId, FPId, Name, AccLevel) VALUES ('701002', 2, 'Test notes', 3)",
                    "INSERT INTO __Account__ (FullId, FPId, Name, AccLevel) VALUES ('702', 2, 'Test cash', 2)",
                    "INSERT INTO __DetailAcc__ (Id, FPId, Name) VALUES (7001, 2, 'Tcust one')",
                    "INSERT INTO __DetailAcc__ (Id, FPId, Name) VALUES (7002, 2, 'Tcust two')",
                    "INSERT INTO __CostCenter__ (Id, FPId, Name) VALUES (7001, 2, 'Tcc')",
                    "INSERT INTO __Project__ (Id, FPId, Name) VALUES (7001, 2, 'Tprj')",
                    "INSERT INTO __AccVsDetail__ (FullId, FAccId, FPId) VALUES ('701001', 7001, 2)",
                    "INSERT INTO __AccVsDetail__ (FullId, FAccId, FPId) VALUES ('701001', 7002, 2)",
                    "INSERT INTO __AccVsCC__ (FullId, CCId, FPId) VALUES ('701001', 7001, 2)",
                    "INSERT INTO __AccVsPrj__ (FullId, PrjId, FPId) VALUES ('701001', 7001, 2)",
                    // user2's group may use only the accounts under 702
                    "INSERT INTO __GrpAccAccess__ (ugId, FPId, AccCode) VALUES (100, 2, '702')",
                    "INSERT INTO __Transaction__ (Id, FPId, SanadNo, TDesc, TDate) VALUES (7001, 2, 71, 'Sale', '2026-04-01')",
                    "INSERT INTO __Transaction__ (Id, FPId, SanadNo, TDesc, TDate) VALUES (7002, 2, 72, 'Receipt', '2026-04-10')",
                    "INSERT INTO __Article__ (Id, TransId, FPId, AccountId, FAccId, CostCenter, Debit, Credit) VALUES (7001, 7001, 2, '701001', 7001, 7001, 1000, 0)",
                    "INSERT INTO __Article__ (Id, TransId, FPId, AccountId, Debit, Credit) VALUES (7002, 7001, 2, '702', 0, 1000)",
                    "INSERT INTO __Article__ (Id, TransId, FPId, AccountId, FAccId, Debit, Credit, ADesc) VALUES (7003, 7002, 2, '701001', 7001, 0, 300, 'Paid')",
                    "INSERT INTO __Article__ (Id, TransId, FPId, AccountId, Debit, Credit) VALUES (7004, 7002, 2, '702', 300, 0)",
                    "INSERT INTO __CustomerGroup__ (Id, FPId, Name) VALUES (7001, 2, 'Shops')",
                    "INSERT INTO __Customer__ (Id, FPId, Name, SubscriptionNo, Credit, PhoneNo, GroupId, GroupName, AccId, FAccId, CCId, PrjId, Zone) " +
                    "VALUES (7001, 2, 'Tcust one', 'S-7001', 5000, '0217001', 7001, 'Shops', '701001', 7001, 0, 0, 'North')",
                    "INSERT INTO __Customer__ (Id, FPId, Name, Active) VALUES (7002, 2, 'Tcust two', 1)",
                    "INSERT INTO __CustomerAndUser__ (CustomerId, UserId, UserName, FPId) VALUES (7002, 2, 'user2', 2)",
                    "INSERT INTO __Broker__ (Id, FPId, Name) VALUES (7001, 2, 'Tbroker')",
                    "INSERT INTO __Android__LogTrigger__ (Id, TableName, LKey1, LastModify, FPId) VALUES (7001, '__Customer__', 7001, '2026-04-01', 2)",
                    "INSERT INTO __SalesOrder__ (Id, FPId, CustomerId, Total, Discount, Expense, [Committed]) VALUES (7001, 2, 7001, 800, 100, 50, 0)",
                    "INSERT INTO __SalesOrder__ (Id, FPId, CustomerId, Total, [Committed]) VALUES (7002, 2, 7001, 999, 1)",
                    "INSERT INTO __Check__ (Id, FPId, CheckNo, CType, AccId, FAccId, Amount, DueDate, Status) VALUES (7001, 2, 'C1', 1, '701001', 7001, 300, '2026-05-01', 2)",
                    "INSERT INTO __Check__ (Id, FPId, CheckNo, CType, AccId, FAccId, Amount, DueDate, Status) VALUES (7002, 2, 'C2', 1, '701001', 7001, 100, '2026-05-02', 3)",
                    "INSERT INTO __Check__ (Id, FPId, CheckNo, CType, AccId, FAccId, Amount, DueDate, Status, IsTazmin) VALUES (7003, 2, 'C3', 1, '701001', 7001, 600, '2026-05-03', 0, 1)",
                    "INSERT INTO __Options__ (UserId, Id, OptionVal) VALUES (0, 87, '701001')",
                })
                    _service.Execute("Company", sql);
            }
            finally { Lock.Release(); }
        }

        /// <summary>
        /// Signs in again on every call, with the user name also used as the password, and sends
        /// the WSId 1 and FPId 2 headers so that each request works in the seeded period. An empty
        /// body gives null instead of a parse error. The status is returned unchecked so that
        /// callers can test failures.
        /// </summary>
        private async Task<(HttpStatusCode, JToken)> Send(HttpMethod method, string uri, object body = null, string user = "admin")
        {
            var signIn = await _service.SignInAsync(user, user);
            var request = ServiceFixture.Request(method, uri, signIn, body);
            request.Headers.Add("WSId", "1");
            request.Headers.Add("FPId", "2");
            var response = await _service.Client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        private async Task<JToken> Ok(HttpMethod method, string uri, object body = null, string user = "admin")
        {
            var (status, json) = await Send(method, uri, body, user);
            // The message holds the status and the body, so a failed assert shows what the server
            // replied.
            Assert.True(status == HttpStatusCode.OK, $"{uri}: {status} {json}");
            // A response wrapped as an object with code and data is unwrapped to its data;
            // anything else, such as a bare array, number or bool, is returned whole. A page
            // result therefore comes back as the page object, with its rows under its own data
            // key.
            return json is JObject o && o["code"] != null && o.ContainsKey("data") ? o["data"] : json;
        }

        /// <summary>
        /// Asserts a 400 whose message field equals the expected code string, such as "4209-5".
        /// </summary>
        private async Task Error(string expected, HttpMethod method, string uri, object body = null, string user = "admin")
        {
            var (status, json) = await Send(method, uri, body, user);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(expected, (string)json["message"]);
        }

        /// <summary>
        /// Reads one field of each row as a string: Id 7001 gives "7001", and a missing field gives
        /// null.
        /// </summary>
        private static string[] Values(JToken rows, string name) => rows.Select(r => (string)r[name]).ToArray();

        #region Accounting look-ups

        [Fact]
        public async Task LookupsFilterUsableAccountsAndItemsByTextAndRelations()
        {
            // The filter Test matches all five seeded accounts, but only the three without
            // sub-accounts come back, because 7 and 701 have children.
            var accounts = await Ok(HttpMethod.Get, "api/accounting/accsearch?inputFilter=Test");
            Assert.Equal(new[] { "701001", "701002", "702" }, Values(accounts["data"], "FullId"));
            // Only 701001 is linked both to detail account 7002 and to project 7001.
            Assert.Equal(new[] { "701001" }, Values((await Ok(HttpMethod.Get, "api/accounting/accsearch?fAccId=7002&projectId=7001"))["data"], "FullId"));
            Assert.Equal(new[] { "7001", "7002" }, Values((await Ok(HttpMethod.Get, "api/accounting/faccsearch?accountFullId=701001&inputFilter=Tcust"))["data"], "Id"));
            // Without an account, detail accounts are filtered by name alone; only Tcust two
            // contains "two".
            Assert.Equal(new[] { "7002" }, Values((await Ok(HttpMethod.Get, "api/accounting/faccsearch?inputFilter=two"))["data"], "Id"));
            Assert.Equal(new[] { "7001" }, Values((await Ok(HttpMethod.Get, "api/accounting/ccsearch?accountFullId=701001"))["data"], "Id"));
            // 702 has no project links, so its list is empty.
            Assert.Empty((await Ok(HttpMethod.Get, "api/accounting/prjsearch?accountFullId=702"))["data"]);
        }

        [Fact]
        public async Task TreesGoOneLevelDownByCodeLengthOrListEverythingUnder()
        {
            // With no fullId the top level is listed. Other roots may exist, so the test uses
            // Contains.
            Assert.Contains("7", Values((await Ok(HttpMethod.Get, "api/accounting/acccomponents"))["data"], "FullId"));
            // One level down from 7 means codes of the next length, 701 and 702, and not the
            // six-character leaves.
            Assert.Equal(new[] { "701", "702" }, Values((await Ok(HttpMethod.Get, "api/accounting/acccomponents?fullId=7"))["data"], "FullId"));
            // tree=0 lists everything under 7 in code order, leaves included.
            Assert.Equal(new[] { "701", "701001", "701002", "702" }, Values((await Ok(HttpMethod.Get, "api/accounting/acccomponents?fullId=7&tree=0"))["data"], "FullId"));
            // With sort=1, 7002 comes before 7001. Other detail accounts may be listed too, so
            // only the two seeded ids are kept before the comparison.
            Assert.Equal(new[] { "7002", "7001" }, Values((await Ok(HttpMethod.Get, "api/accounting/facccomponents?fullId=701001&sort=1"))["data"], "Id")
                .Where(id => id == "7001" || id == "7002").ToArray());
            Assert.Equal(new[] { "Tcc" }, Values((await Ok(HttpMethod.Get, "api/accounting/cccomponents?fullId=701001"))["data"], "Name"));
            Assert.Equal(new[] { "Tprj" }, Values((await Ok(HttpMethod.Get, "api/accounting/prjcomponents?fullId=701001"))["data"], "Name"));
            // 70 is not an account code, so the look-up fails with 4201-2.
            await Error("4201-2", HttpMethod.Get, "api/accounting/acccomponents?fullId=70");
        }

        [Fact]
        public async Task AccountVectorsAreLoadedAndCheckedAgainstTheAccountModes()
        {
            // 701001 requires a detail account and takes a cost center. The vector code joins
            // account, detail account, cost center and project with dashes, with 0 for the missing
            // project.
            var vector = await Ok(HttpMethod.Get, "api/accounting/loadAcc?AccId=701001&FAccId=7001&CCId=7001");
            Assert.Equal("Tcust one", (string)vector["detailAcc"]["Name"]);
            Assert.Equal("Tcc", (string)vector["costCenter"]["Name"]);
            Assert.Equal("701001-7001-7001-0", (string)vector["accCode"]);
            await Error("4209-5", HttpMethod.Get, "api/accounting/loadAcc?AccId=701001");             // detail account required
            await Error("4209-5", HttpMethod.Get, "api/accounting/loadAcc?AccId=702&FAccId=7001");    // none allowed
            await Error("4209-4", HttpMethod.Get, "api/accounting/loadAcc?AccId=701");                // has accounts under it
            // Cost center 1 is not linked to 701001, so the vector fails with 4209-6.
            await Error("4209-6", HttpMethod.Get, "api/accounting/loadAcc?AccId=701001&FAccId=7001&CCId=1");
            // Customer 7001 is the one stored on 701001 with detail account 7001.
            var customer = await Ok(HttpMethod.Get, "api/accounting/loadCustomerAcc?AccId=701001&FAccId=7001");
            Assert.Equal(7001, (int)customer["Customer"]["Id"]);
            // No customer is stored on 701001 with detail account 7002, so the customer look-up
            // fails with 4210-9.
            await Error("4210-9", HttpMethod.Get, "api/accounting/loadCustomerAcc?AccId=701001&FAccId=7002");
        }

        [Fact]
        public async Task ItemsAreFetchedByIdAndAnUnknownIdGetsItsError()
        {
            Assert.Equal("Test customers", (string)(await Ok(HttpMethod.Get, "api/accounting/account/getByFullId?fullId=701001"))["Name"]);
            Assert.Equal("Tcust two", (string)(await Ok(HttpMethod.Get, "api/accounting/detailAcc/getById?detId=7002"))["Name"]);
            Assert.Equal("Tcc", (string)(await Ok(HttpMethod.Get, "api/accounting/costCenter/getById?ccId=7001"))["Name"]);
            Assert.Equal("Tprj", (string)(await Ok(HttpMethod.Get, "api/accounting/project/getById?prjId=7001"))["Name"]);
            // Each unknown id gets the error code of its own kind, and each of the four codes ends
            // in -2.
            await Error("4211-2", HttpMethod.Get, "api/accounting/account/getByFullId?fullId=709");
            await Error("4212-2", HttpMethod.Get, "api/accounting/detailAcc/getById?detId=7999");
            await Error("4213-2", HttpMethod.Get, "api/accounting/costCenter/getById?ccId=7999");
            await Error("4214-2", HttpMethod.Get, "api/accounting/project/getById?prjId=7999");
        }

        [Fact]
        public async Task AccountRelationsCarryTheirBalances()
        {
            // Each part holds rows as plain arrays. For 701001 the row is code, name, debit 1000,
            // credit 300 and remainder 700, taken from articles 7001 and 7003. The third part's
            // first row has 1000 at index 2, which is the debit of article 7001, the only article
            // with a cost center.
            var parts = await Ok(HttpMethod.Get, "api/accounting/accrels?workspaceId=1&fpId=2&fullId=701001&usableAccs=true&activePart=0");
            Assert.Equal(new[] { "701001", "Test customers", "1000", "300", "700" }, parts[0]["data"][0].ToObject<string[]>());
            Assert.Equal(new[] { "7001", "Tcust one", "1000", "300", "700" }, parts[1]["data"][0].ToObject<string[]>());
            Assert.Equal(parts[1]["data"].Count(), (int)parts[1]["totalDataSize"]);   // an approved customer adds a detail account
            Assert.Equal("1000", (string)parts[2]["data"][0][2]);
            // activePart=1 reads fullId as a detail account id. 7002 reaches 701001 through
            // __AccVsDetail__ even though no article uses it.
            var byDetail = await Ok(HttpMethod.Get, "api/accounting/accrels?workspaceId=1&fpId=2&fullId=7002&activePart=1");
            Assert.Equal("701001", (string)byDetail[0]["data"][0][0]);
            // An unknown account code is refused with 400; the message is not checked.
            var (status, _) = await Send(HttpMethod.Get, "api/accounting/accrels?workspaceId=1&fpId=2&fullId=709");
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }

        [Fact]
        public async Task LookupsPageAndAGroupUsesOnlyItsAccounts()
        {
            // The three usable Test accounts at two per page make two pages. Page 2 holds the
            // remaining 702 and is the last one.
            var page = await Ok(HttpMethod.Get, "api/accounting/accsearch?inputFilter=Test&pageNumber=2&pageSize=2");
            Assert.Equal(2, (int)page["pageNumber"]);
            Assert.Equal(2, (int)page["totalPage"]);
            Assert.True((bool)page["isLastPage"]);
            Assert.Equal(new[] { "702" }, Values(page["data"], "FullId"));

            // user2's group reaches only 702, so the same search shrinks to that one account.
            Assert.Equal(new[] { "702" }, Values((await Ok(HttpMethod.Get, "api/accounting/accsearch?inputFilter=Test", user: "user2"))["data"], "FullId"));
            // In the tree, user2 still sees root 7, which lies above 702. Roots outside the seeded
            // tree are dropped by their prefix.
            Assert.Equal(new[] { "7" }, Values((await Ok(HttpMethod.Get, "api/accounting/acccomponents?inputFilter=Test", user: "user2"))["data"], "FullId")
                .Where(id => id.StartsWith("7")).ToArray());
            // Accounts outside the group's reach give access errors, 4211-3 for the fetch and
            // 4209-3 for the vector, where admin gets the item.
            await Error("4211-3", HttpMethod.Get, "api/accounting/account/getByFullId?fullId=701001", user: "user2");
            await Error("4209-3", HttpMethod.Get, "api/accounting/loadAcc?AccId=701001&FAccId=7001", user: "user2");
        }

        #endregion

        #region Customers

        [Fact]
        public async Task CustomerListsPageForTheDevice()
        {
            // The paged list is filtered by name. Other customers named Tcust may exist, so only
            // ids starting with 70 are compared.
            var dist = await Ok(HttpMethod.Post, "api/customerGroup/customer/dist/pagination?pageNumber=1&pageSize=10", new { searchFilter = "Tcust" });
            Assert.Equal(new[] { "7001", "7002" }, Values(dist["data"], "Id").Where(id => id.StartsWith("70")).ToArray());
            // With donotShowOtherCustomers, user2 sees only the customers linked to it in
            // __CustomerAndUser__, here 7002.
            var own = await Ok(HttpMethod.Post, "api/customerGroup/customer/dist/pagination", new { searchFilter = "Tcust", donotShowOtherCustomers = true }, "user2");
            Assert.Equal(new[] { "7002" }, Values(own["data"], "Id"));

            // The date range brackets the single change logged for customer 7001 in
            // __Android__LogTrigger__, so only 7001 is returned. The reply is one page, numbered
            // 0, which is also the last.
            var changed = await Ok(HttpMethod.Get, "api/customerGroup/customer/pagination?sDate=2026-03-31%2000:00:00&eDate=2026-04-02%2000:00:00");
            Assert.Equal(new[] { "7001" }, Values(changed["item2"]["data"], "Id"));
            Assert.Equal(0, (int)changed["item2"]["pageNumber"]);
            Assert.True((bool)changed["item2"]["isLastPage"]);
            // Without a range, customer 7002 is listed too, even though no change is logged for
            // it.
            Assert.Contains("7002", Values((await Ok(HttpMethod.Get, "api/customerGroup/customer/pagination"))["item2"]["data"], "Id"));
            Assert.Contains("user2", Values((await Ok(HttpMethod.Get, "api/customerGroup/customerAndUser/pagination"))["item2"]["data"], "UserName"));
            Assert.Contains("Tbroker", Values((await Ok(HttpMethod.Get, "api/customerGroup/broker/pagination"))["item2"]["data"], "Name"));
        }

        [Fact]
        public async Task ARequestedCustomerGoesThroughApproval()
        {
            // A customer requested by user2 starts pending, with Status 0.
            var posted = await Ok(HttpMethod.Post, "api/customerGroup/customer/create", new { Name = "Tnew shop", SubscriptionNo = "N1" }, "user2");
            int id = (int)posted["Id"];
            Assert.Equal(0, (int)posted["Status"]);
            var second = await Ok(HttpMethod.Post, "api/customerGroup/customer/create", new { Name = "Tnew kiosk" }, "user2");
            // user2's count, taken after both requests exist, is the base for checking the delete
            // later.
            int before = (int)await Ok(HttpMethod.Get, "api/customerGroup/customer/countOfPostedCustomersInfo", user: "user2");
            var page = await Ok(HttpMethod.Post, "api/customerGroup/customer/loadPostedCustomersInfo/pagination",
                new { Filter = 0, Sort = 1, IsAsc = true, PageNumber = 1, PageSize = 10 }, "user2");
            // Only names starting with Tnew are compared, since other pending requests may be
            // listed.
            Assert.Equal(new[] { "Tnew kiosk", "Tnew shop" }, Values(page["data"], "Name").Where(n => n.StartsWith("Tnew")).ToArray());

            // Asking again for approval of a pending customer answers 2.
            Assert.Equal(2, (int)await Ok(HttpMethod.Post, "api/customerGroup/customer/againApproveRequest", new { Id = id }, "user2"));
            // Approval is written straight into the table: status 1, checked, and flagged for
            // sync.
            _service.Execute("Company", "UPDATE __Android__Customer__ SET Status = 1, [Check] = 1, NeedSync = 1, CheckDate = '2026-04-05' WHERE Id = @id", new { id });
            // The flagged row is offered for sync. updateRowsThatNeedSync then clears the flag, so
            // the next sync call returns nothing.
            Assert.Contains(id.ToString(), Values(await Ok(HttpMethod.Get, "api/customerGroup/customer/syncPostedCustomersInfo", user: "user2"), "Id"));
            Assert.True((int)await Ok(HttpMethod.Get, "api/customerGroup/customer/updateRowsThatNeedSync?status=1", user: "user2") >= 1);
            Assert.Empty(await Ok(HttpMethod.Get, "api/customerGroup/customer/syncPostedCustomersInfo", user: "user2"));

            // Once the customer is approved, a new approval request is refused; only the code's
            // suffix -7 is checked.
            var (status, again) = await Send(HttpMethod.Post, "api/customerGroup/customer/againApproveRequest", new { Id = id }, "user2");
            Assert.Equal(HttpStatusCode.BadRequest, status);                      // approved: no longer pending
            Assert.EndsWith("-7", (string)again["message"]);
            // Deleting the still-pending second request succeeds and lowers user2's count by one.
            // Deleting the same id again fails with 1011-7.
            Assert.True((bool)await Ok(HttpMethod.Post, "api/customerGroup/customer/deletePostedCustomerInfo", new { Id = (int)second["Id"] }, "user2"));
            Assert.Equal(before - 1, (int)await Ok(HttpMethod.Get, "api/customerGroup/customer/countOfPostedCustomersInfo", user: "user2"));
            await Error("1011-7", HttpMethod.Post, "api/customerGroup/customer/deletePostedCustomerInfo", new { Id = (int)second["Id"] }, "user2");
        }

        [Fact]
        public async Task ACustomerWithNoNameOrAnotherCustomersNameIsRefused()
        {
            // A blank name is refused with 1005-3, and the name of an existing customer with
            // 1005-4.
            await Error("1005-3", HttpMethod.Post, "api/customerGroup/customer/create", new { Name = " " });
            await Error("1005-4", HttpMethod.Post, "api/customerGroup/customer/create", new { Name = "Tcust one" });
            // Tdup is made by admin and stays pending, yet it still blocks a second customer with
            // the same name.
            await Ok(HttpMethod.Post, "api/customerGroup/customer/create", new { Name = "Tdup" });
            await Error("1005-4", HttpMethod.Post, "api/customerGroup/customer/create", new { Name = "Tdup" });   // while pending
        }

        [Fact]
        public async Task CreditBalanceBillAndChequesComeFromTheDocuments()
        {
            // The balance of 700 is the 1000 debit less the 300 credit on 701001/7001. Open orders
            // of 750 come from order 7001: 800 less a discount of 100 plus an expense of 50.
            // Committed order 7002 adds nothing.
            var credit = await Ok(HttpMethod.Post, "api/customerGroup/customer/credit", new { customerId = 7001, accId = "701001", faccId = 7001 });
            Assert.Equal(700, (double)credit["balance"]);
            Assert.Equal(750, (double)credit["openOrders"]);          // the committed order is not open
            Assert.Equal(3550, (double)credit["remaining"]);          // 5000 - 700 - 750
            // The balance up to a date between the two transactions counts only the sale, which
            // gives 1000.
            var early = await Ok(HttpMethod.Post, "api/customerGroup/customer/ACCVectorBalance", new { accId = "701001", faccId = 7001, date = "2026-04-05 00:00:00" });
            Assert.Equal(1000, (double)early["balance"]);
            // Unknown customer 7999 gives 1012-2.
            await Error("1012-2", HttpMethod.Post, "api/customerGroup/customer/credit", new { customerId = 7999, accId = "701001" });

            // Bill rows follow the documents with a running balance: 1000 after the sale and 700
            // after the payment. The first Desc is the transaction's text because its article has
            // none; the second is the article's own text.
            var bill = await Ok(HttpMethod.Post, "api/customerGroup/customer/CustomerBill", new { AccId = "701001", FAccId = 7001 });
            Assert.Equal(new[] { 1000.0, 700.0 }, bill.Select(r => (double)r["Balance"]).ToArray());
            Assert.Equal(new[] { "Sale", "Paid" }, Values(bill, "Desc"));
            // A start date after the sale leaves a single row. Its balance of 700 still includes
            // the earlier 1000, so the opening balance is carried forward rather than restarted.
            var later = await Ok(HttpMethod.Post, "api/customerGroup/customer/CustomerBill", new { AccId = "701001", FAccId = 7001, StartDate = "2026-04-05 00:00:00" });
            Assert.Equal(700, (double)later.Single()["Balance"]);

            // Without IncludeTazmin, cheque 7003, which has IsTazmin set, is left out: KolCheck is
            // 300 + 100 = 400, and DarsadVosoul 75 equals 300 out of 400 as a percent. With
            // IncludeTazmin the extra 600 makes 1000.
            var cheques = (await Ok(HttpMethod.Get, "api/customerGroup/customer/getChequeStatus?AccId=701001")).Single();
            Assert.Equal(400, (double)cheques["KolCheck"]);
            Assert.Equal(75, (double)cheques["DarsadVosoul"]);
            Assert.Equal(1000, (double)(await Ok(HttpMethod.Get, "api/customerGroup/customer/getChequeStatus?AccId=701001&IncludeTazmin=1")).Single()["KolCheck"]);

            // The body is a JSON array. The codes returned are 0 for 7001's full vector and 5 for
            // 7002, which has no detail account on 701001, an account that requires one.
            var checks = await Ok(HttpMethod.Post, "api/customerGroup/customer/checkACCVectorOfCustomers",
                new[] { new { Id = 7001, AccId = "701001", FAccId = 7001 }, new { Id = 7002, AccId = "701001", FAccId = 0 } });
            Assert.Equal(new[] { 0, 5 }, checks.Select(c => (int)c["code"]).ToArray());
        }

        [Fact]
        public async Task SetUpDataAndADirectCustomerOnTheDependentAccount()
        {
            // These set-up checks rest on the seeded option, detail accounts and customer group.
            // Other rows may exist, hence "at least 2" and Contains.
            Assert.True((bool)await Ok(HttpMethod.Get, "api/customerGroup/customer/isExistDependentAccount"));
            Assert.True((int)await Ok(HttpMethod.Get, "api/customerGroup/customer/countOfCostFAccs") >= 2);
            Assert.Contains("Tcust two", Values(await Ok(HttpMethod.Post, "api/customerGroup/customer/getCostFAccList"), "Name"));
            Assert.True((bool)await Ok(HttpMethod.Get, "api/customerGroup/customer/isExistCustomerGroup"));
            Assert.Equal(new[] { "Shops" }, Values(await Ok(HttpMethod.Post, "api/customerGroup/customer/getCustomerGroupList"), "Name"));

            // method=1 creates the customer directly. A new detail account named after the
            // customer is made, linked once to 701001, and the customer is stored on that pair.
            var created = await Ok(HttpMethod.Post, "api/customerGroup/customer/create?method=1", new { Name = "فروشگاه هفت", Credit = 10 });
            Assert.Equal("701001", (string)created["Customer"]["AccId"]);
            Assert.Equal("فروشگاه هفت", (string)created["DetailAcc"]["Name"]);
            // The new detail account can be found by one word of its name.
            Assert.Equal((int)created["DetailAcc"]["Id"], (int)(await Ok(HttpMethod.Get, "api/accounting/faccsearch?inputFilter=هفت"))["data"].Single()["Id"]);
            Assert.Equal((int)created["DetailAcc"]["Id"], (int)created["Customer"]["FAccId"]);
            Assert.Single(created["AccVsDetails"]);
            // With method=1, an unknown faccId is refused with 1005-6.
            await Error("1005-6", HttpMethod.Post, "api/customerGroup/customer/create?method=1&faccId=7999", new { Name = "Tother" });
        }

        [Fact]
        public async Task ACustomerHasALocationWhenAnActiveOneIsSaved()
        {
            // Selecting from the geolocation table throws a SqlException when the table is
            // missing, and the table is then created, so the test runs either way.
            try { _service.Execute("Company", "SELECT COUNT(*) FROM __Android__CustomerGeolocation__"); }
            catch (SqlException)
            {
                _service.Execute("Company", "CREATE TABLE __Android__CustomerGeolocation__ (Id int NOT NULL, CustomerId int NOT NULL, GeolocationId int NOT NULL, " +
                                            "UserId int NOT NULL DEFAULT 0, [Default] int NOT NULL DEFAULT 0, Active int NOT NULL DEFAULT 1, FPId int NOT NULL DEFAULT 0)");
            }
            // Customer 7002 has no location row yet.
            Assert.False((bool)await Ok(HttpMethod.Get, "api/customerGroup/customer/hasLocation?customerId=7002"));
            // An active, default row for customer 7001 in period 2 makes hasLocation true.
            _service.Execute("Company", "INSERT INTO __Android__CustomerGeolocation__ (Id, CustomerId, GeolocationId, UserId, [Default], Active, FPId) VALUES (7001, 7001, 7001, 1, 1, 1, 2)");
            Assert.True((bool)await Ok(HttpMethod.Get, "api/customerGroup/customer/hasLocation?customerId=7001"));
            // Unknown customer 7999 gives 1015-2.
            await Error("1015-2", HttpMethod.Get, "api/customerGroup/customer/hasLocation?customerId=7999");
        }

        [Fact]
        public async Task CustomerSearchForSalesAndPurchase()
        {
            // The search term matches customer 7001's Zone. Rows are plain arrays, with the Id at
            // 0, the Name at 1 and the Zone at 16.
            var found = await Ok(HttpMethod.Get, "api/salespurchase/customersearch?workspaceId=1&searchTerm=North&notType=-1&fpId=2");
            var row = ((JArray)found["data"]).Single();
            Assert.Equal("7001", (string)row[0]);                   // the Id, not the Zone
            Assert.Equal("Tcust one", (string)row[1]);
            Assert.Equal("North", (string)row[16]);
            // An unknown workspace is refused with 400.
            var (status, _) = await Send(HttpMethod.Get, "api/salespurchase/customersearch?workspaceId=99&fpId=2");
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }

        #endregion
    }
}
