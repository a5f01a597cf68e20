/*
 * Drives the import service end to end over HTTP, each test making its own staging table in the
 * Company database and a project over it. Send signs in as admin and sends one request, Ok also
 * requires a 200, and Form builds the multipart uploads that Run and the preview tests post. Run
 * starts a session and polls it until its status leaves 0 and 1, so a test sees the state the
 * session settled in: 4 after success, 3 after a failed script, 5 when paused by a check, 2 once
 * canceled. Xlsx writes workbooks in memory, and TempEntries checks that uploads leave no temp
 * files behind.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>api/import: projects over staging tables of the company database "Company" (workspace 1).</summary>
    [Collection("service")]
    public class ImportTests
    {
        /// <summary>
        /// Shared by every class in the "service" collection, so projects, sessions and table rows
        /// made by one test stay in the same databases for the others.
        /// </summary>
        private readonly ServiceFixture _service;
        public ImportTests(ServiceFixture service) => _service = service;

        /// <summary>
        /// Signs in again for each call and sends the body through ServiceFixture.Request; the
        /// status and text come back even when the call fails, so tests can compare error messages.
        /// </summary>
        private async Task<(HttpStatusCode Status, string Body)> Send(HttpMethod method, string uri, object body = null, HttpContent content = null)
        {
            var request = ServiceFixture.Request(method, uri, await _service.SignInAsync("admin", "admin"), body);
            // An explicit content, such as a multipart form, replaces whatever Request built from
            // the body.
            if (content != null) request.Content = content;
            var response = await _service.Client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // A body that starts with a quote is a JSON string and is turned into its text, so
            // "\"Not Found\"" compares equal to Not Found.
            return (response.StatusCode, text.StartsWith("\"") ? (string)JToken.Parse(text) : text);
        }

        /// <summary>
        /// Fails the test with method, uri, status and body unless the answer is 200; an empty body
        /// gives null, anything else is parsed as JSON.
        /// </summary>
        private async Task<JToken> Ok(HttpMethod method, string uri, object body = null, HttpContent content = null)
        {
            var (status, text) = await Send(method, uri, body, content);
            Assert.True(status == HttpStatusCode.OK, $"{method} {uri}: {status} {text}");
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Adds the text fields first and the file last under the field name "file"; with a null
        /// file the form carries the fields alone.
        /// </summary>
        private static MultipartFormDataContent Form(string fileName, byte[] file, params (string Name, string Value)[] fields)
        {
            var form = new MultipartFormDataContent();
            foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
            if (file != null) form.Add(new ByteArrayContent(file), "file", fileName);
            return form;
        }

        /// <summary>
        /// The rows go on the first sheet, "Data", and the empty "Other" sheet exists so the sheet
        /// listing returns two names. Cells are 1-based, and rows start below skipRows blank rows:
        /// with skipRows 2, rows[0] lands in sheet row 3.
        /// </summary>
        private static byte[] Xlsx(int skipRows, params object[][] rows)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Data");
            workbook.Worksheets.Add("Other");
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    sheet.Cell(skipRows + r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }

        /// <summary>A staging table of the test's own and a project over it; returns the project.</summary>
        private async Task<JObject> NewProject(string table, object settings = null)
        {
            // Three data columns plus SessionId and ExcelRow, which the import fills with the
            // session id and the source row number. The table name goes straight into the SQL, so
            // each test passes a name of its own.
            _service.Execute("Company", $"CREATE TABLE {table} (Code int NULL, Name nvarchar(50) NULL, Amount float NULL, SessionId int NULL, ExcelRow int NULL)");
            // SourceType 0 is the setting the Excel runs use; the CSV test overrides it with 1.
            // The name "project " plus the table is what the duplicate-name test reuses, and
            // EnableLogs is on so row and script logs get written.
            var project = JObject.FromObject(new { Name = "project " + table, TempTableName = table, SourceType = 0, EnableLogs = true });
            // Merge overwrites the defaults with any matching property from settings and adds the
            // rest.
            if (settings != null) project.Merge(JObject.FromObject(settings));
            // The answer is the stored project, with its id, the fields read from the table and
            // the generated scripts.
            return (JObject)await Ok(HttpMethod.Post, "api/import/project/1", project);
        }

        /// <summary>
        /// Sends the project id, workspace 1, fpId 1 and any extra fields, and gets back the new
        /// session id as a number.
        /// </summary>
        private async Task<JObject> Run(int projectId, string fileName, byte[] file, params (string, string)[] more)
        {
            var fields = new List<(string, string)> { ("projectId", projectId.ToString()), ("workspaceId", "1"), ("fpId", "1") };
            fields.AddRange(more);
            int sessionId = (int)await Ok(HttpMethod.Post, "api/import/run", content: Form(fileName, file, fields.ToArray()));
            // Polls up to 100 times, 100 ms apart, so a session gets roughly ten seconds before
            // the TimeoutException.
            for (int i = 0; i < 100; i++)
            {
                var session = (JObject)await Ok(HttpMethod.Get, $"api/import/session/{sessionId}");
                // Statuses 0 and 1 count as still running; any other status is final for these
                // tests.
                if ((int)session["status"] != 0 && (int)session["status"] != 1) return session;
                await Task.Delay(100);
            }
            throw new TimeoutException("session " + sessionId);
        }

        /// <summary>
        /// The script types the tests use are 0 (its failure fails the session), 1 (a check query
        /// whose rows pause the session) and 2 (runs after the rows are in, and can use the
        /// session's parameters).
        /// </summary>
        private async Task AddScript(int projectId, int type, string sql, bool ignorable = false) =>
            await Ok(HttpMethod.Post, "api/import/script", new { ProjectId = projectId, ScriptType = type, SQL = sql, Description = "s" + type, Ignorable = ignorable });

        [Fact]
        public async Task ProjectsAreCreatedReadChangedAndDeleted()
        {
            var project = await NewProject("UDTestImportProjects");
            int id = (int)project["id"];
            // The fields follow the table's columns in table order.
            Assert.Equal(new[] { "Code", "Name", "Amount", "SessionId", "ExcelRow" }, project["fields"].Select(f => (string)f["name"]));
            // Saving a project adds a script of specialType 1 that holds the CREATE TABLE of its
            // staging table.
            Assert.Contains(project["scripts"], s => (int)s["specialType"] == 1 && ((string)s["sql"]).Contains("CREATE TABLE UDTestImportProjects"));

            Assert.Contains(await Ok(HttpMethod.Get, "api/import/project"), p => (int)p["id"] == id);
            project["name"] = "renamed " + id;
            project["description"] = "changed";
            await Ok(HttpMethod.Put, "api/import/project/1", project);
            Assert.Equal("changed", (string)(await Ok(HttpMethod.Get, $"api/import/project/{id}"))["description"]);
            await AddScript(id, 2, "SELECT 1");
            await Ok(HttpMethod.Post, "api/import/para", new { ProjectId = id, Name = "@pRate", Value = "1" });

            // Deleted, its scripts and parameters go with it: the next project, which takes its
            // id, has only its own.
            await Ok(HttpMethod.Delete, $"api/import/project?id={id}");
            // A project id that no longer exists is answered with the text Not Found.
            Assert.Equal("Not Found", (await Send(HttpMethod.Get, $"api/import/project/{id}")).Body);
            var next = await NewProject("UDTestImportProjectsNext");
            Assert.Equal(id, (int)next["id"]);
            Assert.Single(next["scripts"]);
            Assert.Empty((await Ok(HttpMethod.Get, $"api/import/project/{id}"))["parameters"]);
        }

        [Fact]
        public async Task AProjectNeedsANameAnUnusedNameAndAnExistingStagingTable()
        {
            // A name made only of blanks counts as empty and is refused with BadRequest and the
            // code's message.
            Assert.Equal((HttpStatusCode.BadRequest, "نام پروژه خالی است."),
                await Send(HttpMethod.Post, "api/import/project/1", new { Name = "  ", TempTableName = "UDImportSample" }));
            // The staging table has to exist in the company database before a project can be saved
            // over it.
            Assert.Equal((HttpStatusCode.BadRequest, "جدول میانی مورد نظر در دیتابیس شرکت وجود ندارد."),
                await Send(HttpMethod.Post, "api/import/project/1", new { Name = "no table", TempTableName = "UDNoSuchTable" }));
            await NewProject("UDTestImportNames");
            // A second project may not reuse a name, even when it points at another table.
            Assert.Equal((HttpStatusCode.BadRequest, "نام پروژه تکراری است."),
                await Send(HttpMethod.Post, "api/import/project/1", new { Name = "project UDTestImportNames", TempTableName = "UDImportSample" }));
        }

        [Fact]
        public async Task FieldsAreMappedAndKeptOnRefresh()
        {
            var project = await NewProject("UDTestImportFields");
            int id = (int)project["id"];
            // The table list for workspace 1 already includes the table made a moment ago.
            Assert.Contains("UDTestImportFields", (await Ok(HttpMethod.Get, "api/import/tables?workspaceId=1&payroll=false")).Select(t => (string)t));

            var fields = await Ok(HttpMethod.Get, $"api/import/project/{id}/fields");
            // The three data columns get A, B and C with source value 2, while SessionId and
            // ExcelRow get no column and source values 4 and 3.
            Assert.Equal(new[] { "A", "B", "C", "", "" }, fields.Select(f => (string)f["excelColumn"]));
            Assert.Equal(new[] { 2, 2, 2, 4, 3 }, fields.Select(f => (int)f["sourceValue"]));
            // Amount is remapped from C to E and saved on its own.
            var amount = fields[2];
            amount["excelColumn"] = "E";
            await Ok(HttpMethod.Put, "api/import/field", amount);

            // A refresh reads the table again but keeps the saved mapping, so Amount stays on E
            // and the rest keep A and B.
            var refreshed = await Ok(HttpMethod.Put, $"api/import/project/1/refresh/{id}");
            Assert.Equal(new[] { "A", "B", "E", "", "" }, refreshed.Select(f => (string)f["excelColumn"]));
        }

        [Fact]
        public async Task ScriptsAndParametersAreKeptPerProject()
        {
            int id = (int)(await NewProject("UDTestImportScripts"))["id"];
            await AddScript(id, 2, "UPDATE UDTestImportScripts SET Amount = 0");
            var script = (JObject)await Ok(HttpMethod.Post, "api/import/script", new { ProjectId = id, ScriptType = 2, SQL = "SELECT 1", Description = "second" });
            // Script ids count within the project: 1 is the generated create-table script and 2
            // the update just added, so this one is 3, and it takes order 2.
            Assert.Equal(3, (int)script["id"]);
            Assert.Equal(2, (int)script["scriptOrder"]);
            script["sql"] = "SELECT 2";
            await Ok(HttpMethod.Put, "api/import/script", script);
            await Ok(HttpMethod.Delete, $"api/import/project/{id}/script/2");
            var scripts = await Ok(HttpMethod.Get, $"api/import/project/{id}/scripts");
            // Script 2 is gone and script 3 carries its edited SQL, leaving the create-table
            // script and SELECT 2.
            Assert.Equal(new[] { "CREATE TABLE", "SELECT 2" }, scripts.Select(s => ((string)s["sql"]).Contains("CREATE TABLE") ? "CREATE TABLE" : (string)s["sql"]));

            var para = await Ok(HttpMethod.Post, "api/import/para", new { ProjectId = id, Name = "@pRate", FriendlyName = "rate", Value = "2" });
            // The first parameter of this project comes back with id 1.
            Assert.Equal(1, (int)para["id"]);
            Assert.Equal("@pRate", (string)(await Ok(HttpMethod.Get, $"api/import/project/{id}"))["parameters"][0]["name"]);

            // Without its create-table script, a refresh writes a new one beside the others.
            await Ok(HttpMethod.Delete, $"api/import/project/{id}/script/1");
            await Ok(HttpMethod.Delete, $"api/import/project/{id}/script/3");
            // With scripts 1 and 3 deleted this one takes id 1, and the refresh then writes the
            // create-table script as id 2.
            await AddScript(id, 2, "SELECT 3");
            await Ok(HttpMethod.Put, $"api/import/project/1/refresh/{id}");
            scripts = await Ok(HttpMethod.Get, $"api/import/project/{id}/scripts");
            Assert.Equal(new[] { (1, "SELECT 3"), (2, "CREATE TABLE") }, scripts.Select(s => ((int)s["id"], ((string)s["sql"]).Contains("CREATE TABLE") ? "CREATE TABLE" : (string)s["sql"])).OrderBy(s => s.Item1));
        }

        [Fact]
        public async Task TextAndExcelFilesArePreviewed()
        {
            // Snapshot of the temp folder, compared again at the end so that every upload this
            // test makes is removed.
            var temp = TempEntries();
            // Encoded in code page 1256 and sent with the encoding name ANSI, so the Persian names
            // only survive if the service decodes them with that code page.
            var ansi = Encoding.GetEncoding(1256).GetBytes("code;name\n1;حسن\n2;رضا\n3;سارا\n");
            var rows = await Ok(HttpMethod.Post, "api/import/previewtext/1/3",
                content: Form("a.txt", ansi, ("delimiterOrPattern", ";"), ("encodingName", "ANSI")));
            // Split on the semicolon; with segments 1 and 3 the header line is left out and two
            // data rows come back.
            Assert.Equal("[[\"1\",\"حسن\"],[\"2\",\"رضا\"]]", rows.ToString(Newtonsoft.Json.Formatting.None));
            // No delimiter is sent, and the comma is what splits the first line into two columns.
            var (status, error) = await Send(HttpMethod.Post, "api/import/previewtext/0/0",
                content: Form("b.txt", Encoding.UTF8.GetBytes("1,2\n3\n"), ("encodingName", "UTF-8")));
            Assert.Equal((HttpStatusCode.BadRequest, "خط 2 به جای 2 حاوی 1 ستون است."), (status, error));
            // Text type 1 reads fixed widths: the pattern 2,3 cuts "01ab " into "01" and "ab ",
            // and the trailing blank is trimmed.
            var fixedWidth = await Ok(HttpMethod.Post, "api/import/previewtext/0/0",
                content: Form("c.txt", Encoding.UTF8.GetBytes("01ab \n02cd \n"), ("textType", "1"), ("delimiterOrPattern", "2,3"), ("encodingName", "UTF-8")));
            Assert.Equal("[[\"01\",\"ab\"],[\"02\",\"cd\"]]", fixedWidth.ToString(Newtonsoft.Json.Formatting.None));
            var emptyCell = await Ok(HttpMethod.Post, "api/import/previewtext/0/0", content: Form("d.txt", Encoding.UTF8.GetBytes("1,,3\n"), ("encodingName", "UTF-8")));
            // An empty field between two commas stays an empty string instead of being dropped.
            Assert.Equal("[[\"1\",\"\",\"3\"]]", emptyCell.ToString(Newtonsoft.Json.Formatting.None));

            var xlsx = Xlsx(2, new object[] { "code", "name" }, new object[] { 1, "x" }, new object[] { 2, "y" }, new object[] { 3, "z" });
            // Segments 0, 3 and 2 choose the first sheet, skip the two blank rows and the header,
            // and return two rows, so z is not included.
            var sheet = await Ok(HttpMethod.Post, "api/import/previewexcel/0/3/2", content: Form("a.xlsx", xlsx));
            Assert.Equal("[[\"1\",\"x\"],[\"2\",\"y\"]]", sheet.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(new[] { "Data", "Other" }, (await Ok(HttpMethod.Post, "api/import/excelsheets", content: Form("a.xlsx", xlsx))).Select(n => (string)n));
            // Sheet index 5 does not exist in a two-sheet workbook, so the preview is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "api/import/previewexcel/5/0/10", content: Form("a.xlsx", xlsx))).Status);
            Assert.Empty(TempEntries().Except(temp));
        }

        /// <summary>The files and folders in the temp folder, where uploads are written while they are read.</summary>
        private static string[] TempEntries() => Directory.GetFileSystemEntries(Path.GetTempPath());

        [Fact]
        public async Task ACsvFileIsImportedIntoTheStagingTableAndLogged()
        {
            // A delimited UTF-8 text source with comma separators, merged over the defaults
            // NewProject sets.
            var project = await NewProject("UDTestImportCsv", new { SourceType = 1, TextType = 0, Separator = ",", CodePage = "UTF-8" });
            int id = (int)project["id"];
            // Uses the parameter @pRate and @pSessionId, which holds the running session's id, so
            // only this session's rows are updated.
            await AddScript(id, 2, "UPDATE UDTestImportCsv SET Amount = Amount * @pRate WHERE SessionId = @pSessionId");
            await Ok(HttpMethod.Post, "api/import/para", new { ProjectId = id, Name = "@pRate", Value = "1" });

            // The run passes paramValues 2, so the rate is 2 rather than the stored 1: 10.5
            // becomes 21 and 20 becomes 40, as the assertion below expects.
            var session = await Run(id, "a.csv", Encoding.UTF8.GetBytes("Code,Name,Amount\n1,Ali,10.5\n2,رضا,20\n"), ("paramValues", "2"));
            Assert.Equal(4, (int)session["status"]);
            Assert.Equal(100.0, (double)session["progress"]);
            int sessionId = (int)session["id"];
            using var cn = new System.Data.SqlClient.SqlConnection(_service.ConnectionString("Company"));
            var rows = Dapper.SqlMapper.Query<(int, string, double, int, int)>(cn, "SELECT Code, Name, Amount, SessionId, ExcelRow FROM UDTestImportCsv ORDER BY Code").ToArray();
            // The header line is not imported; the two data lines get ExcelRow 1 and 2, and both
            // carry the session id.
            Assert.Equal(new[] { (1, "Ali", 21.0, sessionId, 1), (2, "رضا", 40.0, sessionId, 2) }, rows);

            // EnableLogs writes one row log per imported row, holding the INSERT it ran.
            var rowLogs = await Ok(HttpMethod.Get, $"api/import/session/logs/rows/{sessionId}");
            Assert.Equal(2, rowLogs.Count());
            Assert.Contains("INSERT INTO [UDTestImportCsv]", (string)rowLogs[0]["insertScript"]);
            var scriptLogs = await Ok(HttpMethod.Get, $"api/import/session/logs/script/{sessionId}");
            // Script 1, the create-table script, is left out; the one update script logs result 2.
            Assert.Equal(new[] { 2 }, scriptLogs.Where(l => (int)l["scriptId"] != 1).Select(l => (int)l["result"]));
            Assert.Contains(await Ok(HttpMethod.Get, "api/import/session?PageNumber=1&PageSize=50"), s => (int)s["id"] == sessionId);
            // The dump holds the generated inserts and the script text with its parameter names
            // unresolved.
            var (_, dump) = await Send(HttpMethod.Get, $"api/import/session/{sessionId}/sqldump");
            Assert.Contains("INSERT INTO [UDTestImportCsv]", dump);
            Assert.Contains("SET Amount = Amount * @pRate", dump);
        }

        [Fact]
        public async Task AnExcelSheetIsImportedAfterItsSkippedRows()
        {
            int id = (int)(await NewProject("UDTestImportXlsx"))["id"];
            var xlsx = Xlsx(2, new object[] { "code", "name", "amount" }, new object[] { 7, "x", 1.25 }, new object[] { 8, "y", 2 }, new object[] { 9, "z", 3 });
            // skipRows 3 passes the two blank rows and the header, and rowLimit 2 stops before the
            // row with code 9.
            var session = await Run(id, "a.xlsx", xlsx, ("skipRows", "3"), ("rowLimit", "2"));
            // The session's exceptionString becomes the failure message if the run did not finish
            // with 4.
            Assert.True((int)session["status"] == 4, (string)session["exceptionString"]);
            using var cn = new System.Data.SqlClient.SqlConnection(_service.ConnectionString("Company"));
            var rows = Dapper.SqlMapper.Query<(int, string, double, int)>(cn, "SELECT Code, Name, Amount, ExcelRow FROM UDTestImportXlsx ORDER BY Code").ToArray();
            // ExcelRow holds the sheet row number, 4 and 5, not the position among the imported
            // rows.
            Assert.Equal(new[] { (7, "x", 1.25, 4), (8, "y", 2.0, 5) }, rows);
        }

        [Fact]
        public async Task AFailingScriptFailsTheSessionAndIsLogged()
        {
            int id = (int)(await NewProject("UDTestImportFail"))["id"];
            // A type 0 script against a table that does not exist makes the run end with status 3.
            await AddScript(id, 0, "UPDATE UDNoSuchTable SET X = 1");
            var session = await Run(id, "a.xlsx", Xlsx(0, new object[] { "h" }, new object[] { 1 }));
            Assert.Equal(3, (int)session["status"]);
            // onlyErrors limits the log to the failing script, whose exception names the missing
            // table.
            var errors = await Ok(HttpMethod.Get, $"api/import/session/logs/script/{(int)session["id"]}?onlyErrors=true");
            Assert.Contains("UDNoSuchTable", (string)errors.Single()["exception"]);
            // A session that has already ended cannot be canceled.
            Assert.Equal((HttpStatusCode.BadRequest, "این جلسه در حال اجرا نیست."), await Send(HttpMethod.Post, $"api/import/cancel/{(int)session["id"]}"));
        }

        [Fact]
        public async Task ValidationRowsPauseTheSessionWhichIsResumedOrCanceled()
        {
            int id = (int)(await NewProject("UDTestImportCheck"))["id"];
            // The check returns the row whose Amount, 9, is over 5, and being ignorable it pauses
            // the run instead of failing it.
            await AddScript(id, 1, "SELECT Code, Name FROM UDTestImportCheck WHERE Amount > 5", ignorable: true);
            await AddScript(id, 2, "UPDATE UDTestImportCheck SET Name = 'done'");
            var xlsx = Xlsx(0, new object[] { "code", "name", "amount" }, new object[] { 1, "a", 9 });

            var paused = await Run(id, "a.xlsx", xlsx);
            Assert.Equal(5, (int)paused["status"]);
            int sessionId = (int)paused["id"];
            var results = await Ok(HttpMethod.Get, $"api/import/session/verification/results?id={sessionId}");
            // Each check row comes back as a JSON string of its columns, here with Code 1.
            Assert.Equal(1, (int)JObject.Parse((string)results.Single()["result"])["Code"]);
            var (status, _) = await Send(HttpMethod.Get, $"api/import/session/verification/results/excel?id={sessionId}");
            Assert.Equal(HttpStatusCode.OK, status);

            await Ok(HttpMethod.Post, $"api/import/resume/{sessionId}");
            // Waits up to about five seconds while the resumed session reports 0.
            for (int i = 0; i < 50 && (int)(await Ok(HttpMethod.Get, $"api/import/session/{sessionId}"))["status"] == 0; i++) await Task.Delay(100);
            Assert.Equal(4, (int)(await Ok(HttpMethod.Get, $"api/import/session/{sessionId}"))["status"]);
            using var cn = new System.Data.SqlClient.SqlConnection(_service.ConnectionString("Company"));
            // The type 2 script ran after the resume, so the row's Name is now done.
            Assert.Equal("done", Dapper.SqlMapper.ExecuteScalar<string>(cn, "SELECT Name FROM UDTestImportCheck"));

            var second = await Run(id, "a.xlsx", xlsx);
            // The second run stops at the same check, and canceling it sets status 2.
            await Ok(HttpMethod.Post, $"api/import/cancel/{(int)second["id"]}");
            Assert.Equal(2, (int)(await Ok(HttpMethod.Get, $"api/import/session/{(int)second["id"]}"))["status"]);
            await Ok(HttpMethod.Delete, $"api/import/session/{(int)second["id"]}");
            // A deleted session is answered with an empty body, unlike a deleted project.
            Assert.Equal("", (await Send(HttpMethod.Get, $"api/import/session/{(int)second["id"]}")).Body);
        }

        [Fact]
        public async Task ProjectsTravelAsZipAndAsDesktopXml()
        {
            var temp = TempEntries();
            var project = await NewProject("UDTestImportFiles");
            int id = (int)project["id"];
            await AddScript(id, 2, "SELECT 1");

            // The zip holds the project together with the uploaded sample file.
            var zip = await _service.Client.SendAsync(WithFile(HttpMethod.Post, $"api/import/zip/save/{id}", "sample.csv", Encoding.UTF8.GetBytes("1,a")));
            var zipBytes = await zip.Content.ReadAsByteArrayAsync();
            var loaded = await Ok(HttpMethod.Post, "api/import/zip/load/1/false", content: Form("p.zip", zipBytes));
            // Loaded into workspace 1 while the original still exists, the project is saved under
            // its name with " 2" added.
            Assert.Equal("project UDTestImportFiles 2", (string)loaded["name"]);
            // Returns the sample file stored in the zip, unchanged.
            var sample = await _service.Client.SendAsync(WithFile(HttpMethod.Post, "api/import/zip/sample/download", "p.zip", zipBytes));
            Assert.Equal("1,a", await sample.Content.ReadAsStringAsync());

            // The XML export comes as a zip with a single entry, read here as text.
            var xmlZip = await (await _service.Client.SendAsync(ServiceFixture.Request(HttpMethod.Get, $"api/import/xml/export/{id}", await _service.SignInAsync("admin", "admin")))).Content.ReadAsByteArrayAsync();
            string xml;
            using (var archive = new ZipArchive(new MemoryStream(xmlZip)))
            using (var reader = new StreamReader(archive.Entries.Single().Open()))
                xml = reader.ReadToEnd();
            Assert.Contains("<TempTableName>UDTestImportFiles</TempTableName>", xml);
            // Points the XML at a table that does not exist yet.
            xml = xml.Replace("UDTestImportFiles", "UDTestImportFromXml");
            // After the load with the flag true the new table exists, since the run below writes
            // into it, and its fields are mapped as usual.
            var created = await Ok(HttpMethod.Post, "api/import/xml/1/true", content: Form("desk.xml", Encoding.UTF8.GetBytes(xml)));
            Assert.Equal("UDTestImportFromXml", (string)created["tempTableName"]);
            Assert.Equal(new[] { "A", "B", "C", "", "" }, created["fields"].Select(f => (string)f["excelColumn"]));
            Assert.Contains(created["scripts"], s => (string)s["sql"] == "SELECT 1");
            var session = await Run((int)created["id"], "a.xlsx", Xlsx(0, new object[] { "code", "name", "amount" }, new object[] { 1, "x", 2 }));
            Assert.True((int)session["status"] == 4, (string)session["exceptionString"]);
            using var cn = new System.Data.SqlClient.SqlConnection(_service.ConnectionString("Company"));
            // The header takes sheet row 1, so the single data row is recorded with ExcelRow 2 and
            // the new session's id.
            Assert.Equal(new[] { ((int)session["id"], 2) }, Dapper.SqlMapper.Query<(int, int)>(cn, "SELECT SessionId, ExcelRow FROM UDTestImportFromXml"));
            Assert.Empty(TempEntries().Except(temp));
        }

        /// <summary>
        /// Builds a signed-in multipart request without sending it, for the endpoints whose answer
        /// is a file rather than JSON; the sign-in is waited on with Result.
        /// </summary>
        private HttpRequestMessage WithFile(HttpMethod method, string uri, string fileName, byte[] file)
        {
            var request = ServiceFixture.Request(method, uri, _service.SignInAsync("admin", "admin").Result);
            request.Content = Form(fileName, file);
            return request;
        }
    }
}
