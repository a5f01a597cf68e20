/*
 * Tests the print endpoints by rendering PDFs over a report that the test seeds once into the
 * company and system databases. SignIn creates the table, the stored procedure, the report
 * metadata and the print-report rows under a static lock, then signs in again on every call. Post
 * returns the raw status and body, and PdfLines reads the returned PDF back as text lines from top
 * to bottom, so the tests can compare printed rows directly. Each test also checks one error
 * answer or the effect of stored defaults on the next print.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// api/print over a report of the tests' own (8001 on the table PRT_Item of "Company") with
    /// two print reports, PrtItems and PrtItemsByName; the second has a variant of its own.
    /// </summary>
    [Collection("service")]
    public class PrintTests
    {
        private readonly ServiceFixture _service;
        /// <summary>
        /// Static, like _setUp, so the seeding runs once across all test instances.
        /// </summary>
        private static readonly SemaphoreSlim SetupLock = new SemaphoreSlim(1);
        private static bool _setUp;

        public PrintTests(ServiceFixture service) => _service = service;

        /// <summary>Text in the databases' form: code page 1256 bytes read as code page 1252.</summary>
        private static string Legacy(string text)
        {
            // Code pages 1252 and 1256 are available only after this provider is registered;
            // without it GetEncoding throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252).GetString(Encoding.GetEncoding(1256).GetBytes(text));
        }

        private async Task<JObject> SignIn()
        {
            await SetupLock.WaitAsync();
            try
            {
                // _setUp is read and written only while the lock is held, so two tests starting
                // together cannot both seed.
                if (!_setUp)
                {
                    foreach (var sql in new[]
                    {
                        "CREATE TABLE PRT_Item (Id int NOT NULL PRIMARY KEY, Name varchar(50) NULL, Amount float NULL)",
                        "INSERT INTO PRT_Item VALUES (1, 'Pen', 10), (2, 'Ink', 20)",
                        "CREATE PROCEDURE PRT_ItemsReport @pMin float AS SELECT Id, Name, Amount FROM PRT_Item WHERE Amount >= @pMin ORDER BY Id",
                        "INSERT INTO __URReport__ (Id, Name, ProcName, Title) VALUES (8001, 'Print items', 'PRT_ItemsReport', 'Print items')",
                        "INSERT INTO __URReportParam__ (ReportId, Id, Name, SysName, SysDataType, SearchType, DefValue) VALUES (8001, 1, 'Min amount', '@pMin', 'float', 1, '0')",
                        "INSERT INTO __DbObj__ VALUES (8001, 'PRT_ItemsReport')",
                        "INSERT INTO __UserTablesFields__ VALUES (8001, 1, 'Id', 1, 4, 0), (8001, 2, 'Name', 3, 50, 0), (8001, 3, 'Amount', 2, 8, 0)",
                        "INSERT INTO __URUserTablesFieldsEx__ VALUES (8001, 'Id', 'int', 4, 0), (8001, 'Name', 'varchar', 50, 0), (8001, 'Amount', 'float', 8, 0)",
                        "INSERT INTO __URPrintReport__ VALUES (8001, 1, 'PrtItems'), (8001, 2, 'PrtItemsByName')",
                    })
                        _service.Execute("Company", sql);
                    // Added with a parameter because the name is stored in the legacy form that
                    // Legacy produces, unlike the ASCII rows above.
                    _service.Execute("Company", "INSERT INTO PRT_Item VALUES (3, @name, 30)", new { name = Legacy("انار") });
                    _service.Execute("__Sys__", "INSERT INTO __PrintReportVariant__ VALUES ('PrtItemsByName', 'PrtItemsByName wide')");
                }
                _setUp = true;
            }
            finally { SetupLock.Release(); }
            // Signs in outside the lock on every call; only the seeding is shared.
            return await _service.SignInAsync("admin", "admin");
        }

        private async Task<(HttpStatusCode Status, byte[] Body)> Post(string uri, object body)
        {
            var response = await _service.Client.SendAsync(ServiceFixture.Request(HttpMethod.Post, "api/print" + uri, await SignIn(), body));
            // The body is returned as bytes because it may be a PDF or an error text.
            return (response.StatusCode, await response.Content.ReadAsByteArrayAsync());
        }

        /// <summary>The PDF's lines of text, each as its words joined with one space.</summary>
        private async Task<string[]> PdfLines(string uri, object body)
        {
            var (status, pdf) = await Post(uri, body);
            Assert.True(status == HttpStatusCode.OK, $"{uri}: {status} {Encoding.UTF8.GetString(pdf)}");
            using var document = PdfDocument.Open(pdf);
            // Words are grouped by their rounded bottom edge into lines; lines are sorted by that
            // value descending because PDF y grows upward, so the top line comes first, and the
            // words within a line are sorted by their left edge.
            return document.GetPages().SelectMany(p => p.GetWords().GroupBy(w => Math.Round(w.BoundingBox.Bottom))
                .OrderByDescending(g => g.Key).Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)))).ToArray();
        }

        /// <summary>
        /// The parameter value "15" keeps only rows with Amount &gt;= 15 (rows 2 and 3), and
        /// "Amount$DESC" prints 30 before 20.
        /// </summary>
        private static object Print(string reportName, int userReportId = 8001) => new
        {
            UserReportId = userReportId, WorkspaceId = 1, FPId = 1, ReportName = reportName, ParamTypes = new[] { "float" }, ParamValues = new[] { "15" },
            SortExpressions = new[] { "Amount$DESC" }
        };

        // ---- 1. A print report: its layout over the report's rows
        [Fact]
        public async Task APrintReportPrintsTheReportsRows()
        {
            // The first line is the print report's name, then the header, then the two rows that
            // pass the filter, sorted by amount descending.
            Assert.Equal(new[] { "PrtItems", "Id Name Amount", "3 انار 30", "2 Ink 20" }, await PdfLines("", Print("PrtItems")));

            // Report 8999 has no rows in the report tables, so the print is refused with a 400.
            var (status, body) = await Post("", Print("PrtItems", 8999));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("has no report query", Encoding.UTF8.GetString(body));
        }

        // ---- 2. Quick print: the grid with its parameter line, filtered
        [Fact]
        public async Task QuickPrintPrintsTheGrid()
        {
            var grid = new { WorkspaceId = 1, FPId = 1, ReportId = 8001, ParamValues = new[] { "15" }, ParamTexts = new[] { "15" }, FilterExpressions = new[] { "Name$=$Ink" } };
            // The filter "Name$=$Ink" leaves only row 2 of the two rows that pass the parameter,
            // and the line below the title shows the parameter's name and text.
            Assert.Equal(new[] { "Print items", "Min amount : 15", "Id Name Amount", "2 Ink 20" }, await PdfLines("/quickprint", grid));

            // Report 8001 declares one parameter, so sending none fails the length check (1
            // against 0).
            var (status, body) = await Post("/quickprint", new { WorkspaceId = 1, FPId = 1, ReportId = 8001, ParamValues = new string[0], ParamTexts = new string[0] });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("paramsInfo.Length (1) != paramValues.Count (0)", Encoding.UTF8.GetString(body));
        }

        // ---- 3. Print defaults: the default print report and the variant the next print takes
        [Fact]
        public async Task DefaultsAreKeptAndTheNextPrintTakesThem()
        {
            // PrintId 2 marks PrtItemsByName as the report's default print, and the prints list
            // then shows isDefault false, true.
            Assert.Equal("true", Encoding.UTF8.GetString((await Post("/setdefvariant", new { ReportId = 8001, PrintId = 2 })).Body));
            // Maps the print report to its variant, which prints listing then shows as
            // defaultVariantName.
            Assert.Equal("true", Encoding.UTF8.GetString((await Post("/setdefault", new { KeyReportName = "PrtItemsByName", DefaultReportName = "PrtItemsByName wide" })).Body));

            var response = await _service.Client.SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/urreports/prints?workspaceId=1&reportId=8001", await SignIn()));
            var variants = JArray.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(new[] { false, true }, variants.Select(v => (bool)v["isDefault"]));
            Assert.Equal(new[] { "PrtItemsByName", "PrtItemsByName wide" }, variants[1]["variants"].Select(v => (string)v));
            Assert.Equal("PrtItemsByName wide", (string)variants[1]["defaultVariantName"]);

            // With the default stored, printing PrtItemsByName renders the variant, whose name
            // appears as the first line.
            Assert.Equal("PrtItemsByName wide", (await PdfLines("", Print("PrtItemsByName")))[0]);
        }
    }
}
