/*
 * Exercises the urreports HTTP API end to end against a shared company database. The first sign-in
 * of any test runs the Setup script once, seeding a table, procedures, functions and the report
 * metadata that points at them. After that, each request signs in again and goes through Send or
 * Ok. Tests share that database, so those that change rows or rights put them back before
 * finishing, keeping the seeded amounts 10, 20, 30 and 5 that the other expectations are worked
 * from.
 */
using System.Net;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// api/urreports over a report of the tests' own (7001, "Items") on the table URT_Item of the
    /// company database "Company" (workspace 1); user2 (group 100) may view it and nothing more.
    /// </summary>
    [Collection("service")]
    public class ReportsTests
    {
        private readonly ServiceFixture _service;
        /// <summary>
        /// Static, so the one-time seeding is shared by every test instance xunit creates; the
        /// semaphore makes a second concurrent first sign-in wait rather than run Setup again.
        /// </summary>
        private static readonly SemaphoreSlim SetupLock = new SemaphoreSlim(1);
        private static bool _setUp;

        public ReportsTests(ServiceFixture service) => _service = service;

        /// <summary>
        /// Runs in order: the table and rows first, then the procedures and functions that later
        /// metadata rows name, then the rows tying report 7001 to them. Row 9 takes the current
        /// date so the alerts test finds exactly one event for today.
        /// </summary>
        private static readonly string[] Setup =
        {
            "CREATE TABLE URT_Item (Id int NOT NULL PRIMARY KEY, Name varchar(50) NULL, Amount float NULL, Grp varchar(20) NULL, IDate datetime NULL)",
            "INSERT INTO URT_Item VALUES (1, 'Apple', 10, 'A', '2025-04-01'), (2, 'Banana', 20, 'A', '2025-04-02'), (3, 'Cherry', 30, 'B', '2025-05-01')",
            "INSERT INTO URT_Item VALUES (9, 'Today', 5, 'C', CAST(GETDATE() AS date))",
            "CREATE PROCEDURE URT_ItemsReport @pMinAmount float AS SELECT Id, Name, Amount, Grp FROM URT_Item WHERE Amount >= @pMinAmount ORDER BY Id",
            "CREATE PROCEDURE URT_AddAmount @id int, @delta float AS UPDATE URT_Item SET Amount = Amount + @delta WHERE Id = @id",
            "CREATE FUNCTION URT_CheckMin (@v varchar(20)) RETURNS varchar(100) AS BEGIN RETURN (CASE WHEN CAST(@v AS float) < 0 THEN 'negative' ELSE '' END) END",
            "CREATE FUNCTION URT_CheckDelta (@v varchar(20)) RETURNS varchar(100) AS BEGIN RETURN (CASE WHEN CAST(@v AS float) > 1000 THEN 'too much' ELSE '' END) END",
            "CREATE FUNCTION URT_IsBig (@v varchar(20)) RETURNS int AS BEGIN RETURN (CASE WHEN CAST(@v AS float) > 15 THEN 1 ELSE 0 END) END",
            "CREATE FUNCTION URT_Double (@v varchar(20)) RETURNS varchar(20) AS BEGIN RETURN (CAST(CAST(@v AS float) * 2 AS varchar(20))) END",
            "CREATE FUNCTION URT_Events (@day datetime, @fp int, @user int) RETURNS TABLE AS RETURN (SELECT Name AS [رويداد], Amount AS [مبلغ/مقدار], IDate AS [ساعت], 7 AS SysId, 71 AS FormId, 0 AS SubFormId, 0 AS UserReportId, 0 AS UserReportKeyParamId, 0 AS UserReportKeyParamId2, 1 AS EntityFPId, Id AS EntityId, '' AS EntityId2 FROM URT_Item WHERE IDate = @day)",
            "INSERT INTO __URReport__ (Id, Name, ProcName, FormId, DirectlyAccessible, FirstColStatus) VALUES (7001, 'Items', 'URT_ItemsReport', -1, 1, 2)",
            "INSERT INTO __URReport__ (Id, Name, ProcName, SysId, FormId, SubFormId) VALUES (7002, 'Item form', 'URT_ItemsReport', 7, 71, 0)",
            "INSERT INTO __URReportParam__ (ReportId, Id, Name, SysName, SysDataType, SearchType, DefValue) VALUES (7001, 1, 'Min amount', '@pMinAmount', 'float', 29, '0')",
            "INSERT INTO __DbObj__ VALUES (7001, 'URT_ItemsReport')",
            "INSERT INTO __UserTablesFields__ VALUES (7001, 1, 'Id', 1, 4, 0), (7001, 2, 'Name', 3, 50, 0), (7001, 3, 'Amount', 2, 8, 2), (7001, 4, 'Grp', 3, 20, 0)",
            "INSERT INTO __URUserTablesFieldsEx__ VALUES (7001, 'Id', 'int', 4, 0), (7001, 'Name', 'varchar', 50, 0), (7001, 'Amount', 'float', 8, 225), (7001, 'Grp', 'varchar', 20, 0)",
            "INSERT INTO __URParamValidator__ VALUES (7001, 1, 0, 1, 'URT_CheckMin', 1)",
            "INSERT INTO __URParamValidatorParam__ VALUES (7001, 1, 1, 1, NULL, 0)",
            "INSERT INTO __URColumnStatControl__ (ReportId, Id, Name, AggFunc, ColIndex) VALUES (7001, 1, 'Total', 'SUM', 2)",
            "INSERT INTO __URReportAccess__ VALUES (100, 7001, '1000000')",
            "INSERT INTO __URRightName__ VALUES (7001, 1, 'Change')",
            "INSERT INTO __URCommand__ (ReportId, Id, Name, CommandType, IfElseFunc) VALUES (7001, 1, 'Is big', 5, 'URT_IsBig')",
            "INSERT INTO __URCommand__ (ReportId, Id, Name, CommandType, ParaValFunc) VALUES (7001, 2, 'Double', 6, 'URT_Double')",
            "INSERT INTO __URArgument__ VALUES (7001, 2, 1, 'amount', 'float')",
            "INSERT INTO __URCommand__ (ReportId, Id, Name, CommandType, ActionQueryId, RightPos) VALUES (7001, 3, 'Add', 0, 1, 1)",
            "INSERT INTO __URActionQuery__ VALUES (7001, 1, 2, 'URT_AddAmount')",
            "INSERT INTO __URActionQueryParam__ (ReportId, ActionQueryId, RunPoint, Id, SysDataType) VALUES (7001, 1, 2, 1, 'int'), (7001, 1, 2, 2, 'float')",
            "INSERT INTO __URCmdValidator__ VALUES (7001, 3, 1, 1, 'URT_CheckDelta', 1)",
            "INSERT INTO __URCmdValidatorParam__ VALUES (7001, 3, 1, 1, NULL, 3, 1, 'float')",
            "INSERT INTO __URCommand__ (ReportId, Id, Name, CommandType, TableId) VALUES (7001, 4, 'Delete', 7, 7001)",
            "INSERT INTO __URArgument__ VALUES (7001, 4, 1, 'Id', 'int')",
            "INSERT INTO __URCommand__ (ReportId, Id, Name, CommandType, EditorId, RightPos) VALUES (7001, 5, 'Edit', 4, 7001, 1)",
            "INSERT INTO __URCommand__ (ReportId, Id, Name, CommandType, ImportLayoutId, ImportTblName) VALUES (7001, 6, 'Import', 8, 7002, 'URT_Import')",
            "INSERT INTO __UserObj__ VALUES (7001, 'URT_Item'), (7002, 'URT_ImportLayout')",
            "INSERT INTO __UserTblFld__ (ObjId, Id, Name, FldType, Length, PKey) VALUES (7001, 1, 'Id', 1, 4, 1), (7001, 2, 'Name', 3, 50, 0), (7001, 3, 'Amount', 2, 8, 0), (7001, 4, 'Grp', 3, 20, 0), (7001, 5, 'IDate', 4, 8, 0)",
            "INSERT INTO __UserTblFld__ (ObjId, Id, Name, FldType, Length, PKey) VALUES (7002, 1, 'Code', 1, 4, 0), (7002, 2, 'Name', 3, 50, 0), (7002, 3, 'UserId', 1, 4, 0)",
            "INSERT INTO __URObjEditor__ VALUES (7001, 'ItemEditor', 'Item', 7001)",
            "INSERT INTO __URObjEditorCtl__ VALUES (7001, 1, 1, 'Name', 0, 2)",
            "INSERT INTO __URSearchType__ (Id, SrcTable, IDFieldName, DisplayFieldName) VALUES (5, 'URT_Item', 'Id', 'Name')",
            "INSERT INTO __URLookup__ VALUES (7001, 'Groups')",
            "INSERT INTO __URLookupItem__ VALUES (7001, 1, 'A', 'Group A'), (7001, 2, 'B', 'Group B')",
            "INSERT INTO __URBook__ (Id, SysId, FormId, TagId, Name, Selector1Name, Selector1LookupId) VALUES (7001, 7, 70, 1, 'Item book', 'Group', 7001)",
            "INSERT INTO __URBookReport__ VALUES (7001, 1, 7001)",
            "INSERT INTO __CalendarEventsSource__ (Id, Name, FuncName) VALUES (7001, 'Items', 'URT_Events')",
            "INSERT INTO __CalendarEventsUserColumn__ VALUES (0, 1, 7001, 7001, 0, 'Items', 1)",
        };

        private async Task<JObject> SignIn(string user = "admin")
        {
            // Taken before the flag is read, so checking and setting _setUp cannot interleave
            // between tests.
            await SetupLock.WaitAsync();
            try
            {
                if (!_setUp)
                    foreach (var sql in Setup)
                        _service.Execute("Company", sql);
                // Set only after the loop completes, so a statement that throws leaves the flag
                // false.
                _setUp = true;
            }
            finally { SetupLock.Release(); }
            // The fixture is called with the user name as both name and password.
            return await _service.SignInAsync(user, user);
        }

        /// <summary>
        /// Prefixes every uri with the controller route and attaches the signed-in user's token;
        /// the returned body is kept raw so tests can assert on error texts.
        /// </summary>
        private async Task<(HttpStatusCode Status, string Body)> Send(HttpMethod method, string uri, object body = null, string user = "admin", HttpContent content = null)
        {
            var request = ServiceFixture.Request(method, "api/urreports/" + uri, await SignIn(user), body);
            // Replaces the JSON body built from body; the import test uses it to send multipart
            // form data.
            if (content != null) request.Content = content;
            var response = await _service.Client.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        private async Task<JToken> Ok(HttpMethod method, string uri, object body = null, string user = "admin", HttpContent content = null)
        {
            var (status, text) = await Send(method, uri, body, user, content);
            // The message carries method, uri, status and body, so a failure shows what the
            // service answered.
            Assert.True(status == HttpStatusCode.OK, $"{method} {uri}: {status} {text}");
            // An empty body yields null rather than a parse error, for endpoints that answer with
            // no content.
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Builds a first-run data request for report 7001 with page size 10; the number of values
        /// must match the report's single parameter, which the length check in the run test relies
        /// on.
        /// </summary>
        private static object Data(params string[] paramValues) =>
            new { WorkspaceId = 1, ReportId = 7001, FpId = 1, ParamValues = paramValues, PageSize = 10, FirstRun = true };

        // ---- 1. Report definitions
        [Fact]
        public async Task DefinitionsAreRead()
        {
            // Report names come straight from the seeded __URReport__ row.
            Assert.Equal("Items", (string)(await Ok(HttpMethod.Get, "reportinfo?workspaceId=1&reportId=7001"))["name"]);
            // Report 7002 is the one registered for sysId 7, formId 71, subFormId 0, so the form
            // lookup resolves to it.
            Assert.Equal(7002, (int)(await Ok(HttpMethod.Get, "sysreportinfo?workspaceId=1&sysId=7&formId=71&subFormId=0"))["id"]);
            Assert.Contains(await Ok(HttpMethod.Get, "userreports?workspaceId=1"), r => (int)r["id"] == 7001);

            // Parameter values are keyed by the parameter's SysName and SysDataType joined with a
            // colon, matching the seeded '@pMinAmount' of type 'float'.
            var info = await Ok(HttpMethod.Post, "information", new { WorkspaceId = 1, ReportId = 7001, FPId = 1, ParameterValues = new Dictionary<string, string> { ["@pMinAmount:float"] = "15" } });
            // An extra first column is listed ahead of the four columns seeded for the procedure's
            // result.
            Assert.Equal(new[] { "ردیف", "Id", "Name", "Amount", "Grp" }, info["columns"].Select(c => (string)c["name"]));
            Assert.Equal("15", (string)info["parameters"][0]["currentValue"]);
            // Commands come back in the order of their ids 1 to 6.
            Assert.Equal(new[] { "Is big", "Double", "Add", "Delete", "Edit", "Import" }, info["commands"].Select(c => (string)c["name"]));
            Assert.Equal("A", (string)info["commands"][5]["importTbl"]["fields"][0]["defVal"]);
            Assert.Equal("Total", (string)info["columnStats"][0]["name"]);

            var command = await Ok(HttpMethod.Get, "formcmd?workspaceId=1&sysId=7&formId=71&fpId=1&entityId=3&entityId2=x");
            Assert.Equal(7002, (int)command["reportId"]);
            // The arguments are the fpId, entityId and entityId2 from the query, in that order.
            Assert.Equal(new[] { "1", "3", "x" }, command["args"].Select(a => (string)a["value"]));
            // A report id with no metadata row is answered with 400, not 404.
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Get, "reportinfo?workspaceId=1&reportId=7999")).Status);
        }

        // ---- 2. Rights, and a user without the report's right
        [Fact]
        public async Task RightsComeFromTheReportAccessFlags()
        {
            // The admin may filter; user2's group has a rights string in which only the first
            // position is set.
            Assert.True((bool)await Ok(HttpMethod.Get, "canfilter?workspaceId=1&reportId=7001"));
            Assert.False((bool)await Ok(HttpMethod.Get, "canfilter?workspaceId=1&reportId=7001", user: "user2"));
            // With rights '1000000', position 0 reads true and position 1 reads false for user2.
            Assert.True((bool)await Ok(HttpMethod.Get, "getright?workspaceId=1&reportId=7001&pos=0", user: "user2"));
            Assert.False((bool)await Ok(HttpMethod.Get, "getright?workspaceId=1&reportId=7001&pos=1", user: "user2"));

            // Command 3 has RightPos 1, so user2 is refused before the action query or its
            // validator runs.
            var denied = await Send(HttpMethod.Post, "actionquerycommand",
                new { WorkspaceId = 1, ReportId = 7001, CommandId = 3, ParamValues = new[] { "1", "1" } }, user: "user2");
            // The refusal names the right at position 1, which __URRightName__ calls 'Change'.
            Assert.Equal((HttpStatusCode.Forbidden, "\"کاربر جاری فاقد دسترسی Change است.\""), denied);
            // Clearing the view flag must be undone in finally, or later tests running as user2
            // would lose access.
            _service.Execute("Company", "UPDATE __URReportAccess__ SET Rights = '0' WHERE GroupId = 100 AND ReportId = 7001");
            try
            {
                var (status, body) = await Send(HttpMethod.Post, "data", Data("0"), user: "user2");
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Contains("دسترسی مشاهدهٔ این گزارش سفارشی را ندارد", body);
            }
            finally { _service.Execute("Company", "UPDATE __URReportAccess__ SET Rights = '1000000' WHERE GroupId = 100 AND ReportId = 7001"); }
        }

        // ---- 3. Books
        [Fact]
        public async Task BooksListTheirReportsAndSelectors()
        {
            // Selector 1 of book 7001 is bound to lookup 7001, whose two items supply these texts.
            var book = await Ok(HttpMethod.Get, "bookinfo?workspaceId=1&bookId=7001");
            Assert.Equal(new[] { "Group A", "Group B" }, book["selector1Lookup"]["items"].Select(i => (string)i["itemText"]));
            Assert.Equal(7001, (int)book["reports"][0]["id"]);
            // The book is also found by its sysId, formId and tagId.
            Assert.Equal(7001, (int)(await Ok(HttpMethod.Get, "sysbookinfo?workspaceId=1&sysId=7&formId=70&tagId=1"))["id"]);
        }

        // ---- 4. Look-ups and parameter validation
        [Fact]
        public async Task LookupsFindTextsAndValidatorsCheckParameters()
        {
            // Search type 5 searches URT_Item.Name; only 'Banana' contains 'an', and each hit
            // comes back as display text then id.
            var found = await Ok(HttpMethod.Get, "lookup?WorkspaceId=1&SearchTypeId=5&SearchTerm=an&FpId=1");
            Assert.Equal(new[] { "Banana", "2" }, found["data"].Single().Select(v => (string)v));
            // Value 3 is looked up in the Id field and answered with that row's Name.
            Assert.Equal("Cherry", (string)await Ok(HttpMethod.Get, "lookupval?workspaceId=1&searchTypeId=5&value=3&fpId=1"));

            // URT_CheckMin returns an empty string for 5, so no message comes back.
            Assert.Empty(await Ok(HttpMethod.Post, "validateparams", new { WorkspaceId = 1, ReportId = 7001, CallPoint = 0, ParamValues = new[] { "5" } }));
            // For -5 the function returns 'negative', and that text is the only message.
            Assert.Equal(new[] { "negative" }, (await Ok(HttpMethod.Post, "validateparams", new { WorkspaceId = 1, ReportId = 7001, CallPoint = 0, ParamValues = new[] { "-5" } })).Select(v => (string)v));
        }

        // ---- 5. Running a report, column widths
        [Fact]
        public async Task AReportRunsWithItsParameters()
        {
            // With minimum 15 the procedure drops Apple (10) and Today (5). Each row starts with a
            // running number before Id, and amounts are formatted with two decimals.
            var data = await Ok(HttpMethod.Post, "data", Data("15"));
            Assert.Equal(new[] { new[] { "1", "2", "Banana", "20.00", "A" }, new[] { "2", "3", "Cherry", "30.00", "B" } },
                data["data"].Select(r => r.Select(v => (string)v).ToArray()));
            // The SUM statistic on column index 2 adds 20 and 30 to give 50.00.
            Assert.Equal("50.00", (string)data["reportColumnStatsValues"][0]);

            // Minimum 0 keeps all rows; the LIKE filter on Name leaves Banana only, so the
            // descending sort has one row to order.
            var filtered = await Ok(HttpMethod.Post, "data", new { WorkspaceId = 1, ReportId = 7001, FpId = 1, ParamValues = new[] { "0" }, PageSize = 10,
                FilterExpressions = new[] { "Name$LIKE$an" }, SortExpressions = new[] { "Amount$DESC" } });
            Assert.Equal(new[] { "Banana" }, filtered["data"].Select(r => (string)r[2]));

            // No values against one declared parameter is rejected with 400 and the length
            // message.
            var (status, body) = await Send(HttpMethod.Post, "data", Data());
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("paramsInfo.Length (1) != paramValues.Count (0)", body);
            // The parameter validator runs before the report, and its messages come back as a JSON
            // array body.
            Assert.Equal(new[] { "negative" }, JArray.Parse((await Send(HttpMethod.Post, "data", Data("-1"))).Body).Select(v => (string)v));

            // Nothing is stored yet for subform 9, so the first read is empty and the read after
            // the save returns exactly what was posted.
            Assert.Empty(await Ok(HttpMethod.Get, "widths?sysId=7&formId=71&subFormId=9"));
            await Ok(HttpMethod.Post, "widths", new { SysId = 7, FormId = 71, SubFormId = 9, Widths = new[] { 40, 120 } });
            Assert.Equal(new[] { 40, 120 }, (await Ok(HttpMethod.Get, "widths?sysId=7&formId=71&subFormId=9")).Select(w => (int)w));
        }

        // ---- 6. Charts
        [Fact]
        public async Task ChartsSumTheValuesOfEachLabel()
        {
            // Minimum 10 keeps Apple, Banana and Cherry. Data column 4 is Grp, used for labels,
            // and columns 3 and 1 are Amount and Id, summed per label.
            var chart = await Ok(HttpMethod.Post, "chartdata", new { WorkspaceId = 1, FpId = 1, ReportId = 7001, ParamValues = new[] { "10" },
                HorizColumnFieldNo = 4, HorizColumnFieldNo2 = -1, VerticalColumnFieldNos = new[] { "3", "1" } });
            Assert.Equal(new[] { "A", "B" }, chart["horizontalLabels"].Select(l => (string)l));
            // Amount is a float column, Id an int one.
            Assert.Equal(new[] { new[] { 30.0, 3.0 }, new[] { 30.0, 3.0 } }, chart["values"].Select(v => v.Select(x => (double)x).ToArray()));

            // Posted directly rather than through Ok, because the answer is a workbook stream and
            // not JSON.
            var response = await _service.Client.SendAsync(ServiceFixture.Request(HttpMethod.Post, "api/urreports/chart2excel", await SignIn(),
                new { HorizontalLabels = new[] { "A", "B" }, Series = new[] { new { Name = "Amount", Values = new[] { 30.0, 30.0 } } } }));
            using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
            // The second label is expected in row 3 of the first column.
            Assert.Equal("B", workbook.Worksheet(1).Cell(3, 1).GetString());
        }

        // ---- 7. Spreadsheets
        [Fact]
        public async Task DataGoesToAndComesFromSpreadsheets()
        {
            // Minimum 25 leaves Cherry as the only row exported.
            var response = await _service.Client.SendAsync(ServiceFixture.Request(HttpMethod.Post, "api/urreports/excelexport", await SignIn(), Data("25")));
            using (var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync()))
                Assert.Equal("Cherry", workbook.Worksheet(1).Cell(1, 3).GetString());

            // The upload is built in memory: a header cell in row 1 and one data row with code 11,
            // name 'Eleven' and 1.
            using var upload = new XLWorkbook();
            var sheet = upload.Worksheets.Add("Data");
            sheet.Cell(1, 1).Value = "Code";
            sheet.Cell(2, 1).Value = 11; sheet.Cell(2, 2).Value = "Eleven"; sheet.Cell(2, 3).Value = 1;
            using var stream = new MemoryStream();
            upload.SaveAs(stream);
            // Command 6 is the import command tied to layout 7002 and table URT_Import;
            // excelColumns maps sheet columns A, B and C to the layout's fields.
            var form = new MultipartFormDataContent
            {
                { new StringContent("1"), "workspaceId" }, { new StringContent("7001"), "reportId" }, { new StringContent("6"), "commandId" },
                { new StringContent("A$B$C"), "excelColumns" }, { new StringContent("true"), "rebuildTempTable" },
                { new ByteArrayContent(stream.ToArray()), "file", "items.xlsx" }
            };
            Assert.True((bool)await Ok(HttpMethod.Post, "excelimport", content: form));
            using var cn = new System.Data.SqlClient.SqlConnection(_service.ConnectionString("Company"));
            // The imported row is read straight from the database, matching both the code and the
            // UserId value from column C.
            Assert.Equal("Eleven", Dapper.SqlMapper.QuerySingle<string>(cn, "SELECT Name FROM URT_Import WHERE Code = 11 AND UserId = 1"));
        }

        // ---- 8. Commands
        [Fact]
        public async Task CommandsEvaluateTheirFunctions()
        {
            // URT_IsBig returns 1 for 20, which is above 15, so the if-else command answers true;
            // for 2 it returns 0 and the answer is false.
            Assert.True((bool)await Ok(HttpMethod.Post, "evalifelsecommand", new { WorkspaceId = 1, ReportId = 7001, CommandId = 1, ParamValues = new[] { "20" } }));
            Assert.False((bool)await Ok(HttpMethod.Post, "evalifelsecommand", new { WorkspaceId = 1, ReportId = 7001, CommandId = 1, ParamValues = new[] { "2" } }));
            // URT_Double returns 21 times 2, sent back as the string "42".
            Assert.Equal("42", (string)await Ok(HttpMethod.Post, "evalfunccommand", new { WorkspaceId = 1, ReportId = 7001, CommandId = 2, ParamValues = new[] { "21" } }));
        }

        [Fact]
        public async Task AnActionQueryChangesRowsUnlessItsValidatorObjects()
        {
            // Both the parameters and the current row carry id 1 and the delta. The validator's
            // parameter is read from index 3, with type float.
            object Add(string delta) => new { WorkspaceId = 1, ReportId = 7001, CommandId = 3, ParamValues = new[] { "1", delta }, CurrentRowValues = new[] { "1", delta } };
            // URT_CheckDelta objects to 5000 because it exceeds 1000, so the service answers 422
            // with the message array and the update does not run.
            var (status, body) = await Send(HttpMethod.Post, "actionquerycommand", Add("5000"));
            Assert.Equal((HttpStatusCode.UnprocessableEntity, "[\"too much\"]"), (status, body));
            await Ok(HttpMethod.Post, "actionquerycommand", Add("2.5"));
            var data = await Ok(HttpMethod.Post, "data", Data("0"));
            // Apple's amount was 10, so adding 2.5 gives 12.50; Id sits at index 1 and Amount at
            // index 3 of each row.
            Assert.Equal("12.50", (string)data["data"].First(r => (string)r[1] == "1")[3]);
            // Subtracting the same delta puts Apple back to 10, which the other tests count on.
            await Ok(HttpMethod.Post, "actionquerycommand", Add("-2.5"));
        }

        [Fact]
        public async Task AnEditorWritesRecordsAndADeleteCommandRemovesThem()
        {
            // Writes Id 20 through editor 7001 on URT_Item; Insert chooses between adding a new
            // record and updating an existing one.
            object Save(bool insert, string amount) => new { WorkspaceId = 1, EditorId = 7001, Insert = insert,
                ParamKeyValues = new Dictionary<string, string> { ["Id"] = "20", ["Name"] = "Fig", ["Amount"] = amount, ["Grp"] = "C" } };
            // user2 is refused the save with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, "editorsave", Save(true, "7"), user: "user2")).Status);
            Assert.True((bool)await Ok(HttpMethod.Post, "editorsave", Save(true, "7")));
            // A second insert with the same key Id 20 is answered with 422 and a duplicate-key
            // message.
            Assert.Equal((HttpStatusCode.UnprocessableEntity, "[\"رکوردی با این کلید از پیش هست.\"]"), await Send(HttpMethod.Post, "editorsave", Save(true, "7")));
            // Saving with Insert false updates the existing record's amount from 7 to 8.
            Assert.True((bool)await Ok(HttpMethod.Post, "editorsave", Save(false, "8")));

            var record = await Ok(HttpMethod.Post, "editorselect", new { WorkspaceId = 1, ReportId = 7001, CommandId = 5, ParamValues = new[] { "20" }, FPId = 1 });
            // The editor's select returns the record's fields with the null IDate as an empty
            // string.
            Assert.Equal(new[] { "20", "Fig", "8", "C", "" }, record.Single().Select(v => (string)v));

            // The delete command's single argument is Id, so ParamValues=20 removes the record,
            // and the empty select afterwards confirms it. This also leaves the table as seeded
            // for other tests.
            Assert.True((bool)await Ok(HttpMethod.Delete, "deletecommand?WorkspaceId=1&ReportId=7001&CommandId=4&ParamValues=20"));
            Assert.Empty(await Ok(HttpMethod.Post, "editorselect", new { WorkspaceId = 1, ReportId = 7001, CommandId = 5, ParamValues = new[] { "20" }, FPId = 1 }));
        }

        // ---- 9. Print variants (a report without print reports)
        [Fact]
        public async Task AReportWithoutPrintReportsHasNoVariants() =>
            Assert.Empty(await Ok(HttpMethod.Get, "prints?workspaceId=1&reportId=7001"));

        // ---- 10. Calendar and alerts
        [Fact]
        public async Task CalendarEventsAndTodaysAlertsComeFromTheSources()
        {
            // URT_Events is asked for each day in the range; the first two seeded rows fall within
            // it, Cherry's day does not.
            var events = await Ok(HttpMethod.Get, "events?workspaceId=1&fpId=1&start=2025-04-01&end=2025-04-03&calendarId=0");
            Assert.Equal(new[] { "Apple", "Banana" }, events.Select(e => (string)e["eventText"]));
            // The function returns SysId 7, FormId 71 and SubFormId 0 for every event, so each
            // event's command resolves to report 7002.
            Assert.Equal(7002, (int)events[0]["command"]["reportId"]);

            var alerts = await Ok(HttpMethod.Get, "alerts?workspaceId=1&fpId=1");
            // Only row 9 carries the current date, so it is the single alert.
            Assert.Equal(new[] { "Today" }, alerts.Select(e => (string)e["eventText"]));
        }
    }
}
