/*
 * Exercises the version endpoints through the shared fixture, either anonymously or after an admin
 * sign-in, and checks both status codes and response bodies. Some tests first insert rows into
 * Company tables; because the fixture's databases last for the whole collection, those rows stay
 * visible to later tests.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BaseServices.Tests
{
    [Collection("service")]
    public class VersionTests
    {
        private readonly ServiceFixture _service;

        public VersionTests(ServiceFixture service) => _service = service;

        private async Task<(HttpStatusCode, string)> GetAsync(string uri, JObject signIn = null)
        {
            // Without a sign-in, the request carries no Authorization header.
            var request = signIn == null ? new HttpRequestMessage(HttpMethod.Get, uri) : ServiceFixture.Request(HttpMethod.Get, uri, signIn);
            var response = await _service.Client.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ServiceVersionIsTheAssemblysFileVersion()
        {
            var (status, body) = await GetAsync("api/version/service");
            Assert.Equal(HttpStatusCode.OK, status);
            // The body is a JSON string. Parsing it and calling ToString yields the bare text,
            // which is compared with the assembly's file version.
            Assert.Equal(System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Startup).Assembly.Location).FileVersion, JToken.Parse(body).ToString());
        }

        [Fact]
        public async Task ClientAddressesComeFromTheSettings()
        {
            // These compare raw JSON text, quotes included, against the addresses in the service's
            // settings under src.
            Assert.Equal("\"http://127.0.0.1:5000/webshell\"", (await GetAsync("api/version/webshellurl")).Item2);
            Assert.Equal("\"http://127.0.0.1:5000/cartable\"", (await GetAsync("api/version/cartableurl")).Item2);
            Assert.Equal("\"http://127.0.0.1:5000/dashboard\"", (await GetAsync("api/version/dashboardurl")).Item2);
            Assert.Equal("\"http://127.0.0.1:5000/calendar\"", (await GetAsync("api/version/clienturl?appName=calendar")).Item2);
            // Only the app names the service knows are answered; "other" gets 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await GetAsync("api/version/clienturl?appName=other")).Item1);
        }

        [Fact]
        public async Task DatabaseVersionIsReadFromTheWorkspacesDatabase()
        {
            var signIn = await _service.SignInAsync("admin", "admin");
            var (status, body) = await GetAsync("api/version/db?workspaceId=1", signIn);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("1.0.0", JToken.Parse(body).ToString());
            var (unknown, error) = await GetAsync("api/version/db?workspaceId=99", signIn);
            Assert.Equal(HttpStatusCode.BadRequest, unknown);
            // The seeded data has no workspace 99, so the error text names the null workspace.
            Assert.StartsWith("GetDatabaseVersion : ws == null", JToken.Parse(error).ToString());
        }

        [Fact]
        public async Task WebDefinitionsVersionAndChangeLog()
        {
            // Both import rows are inserted, and "2.1" is the later one by Id, date and time; that
            // is the version the next request must report.
            _service.Execute("Company", @"INSERT INTO __URWebImportHistory__ (Id, WebVersion, WDate, WTime) VALUES (1, '2.0', '2026-01-01', '2026-01-01 10:00:00');
                INSERT INTO __URWebImportHistory__ (Id, WebVersion, WDate, WTime) VALUES (2, '2.1', '2026-02-01', '2026-02-01 11:00:00');
                INSERT INTO __URWebChangeLog__ (Id, ItemDate, WebVersion, Description, System, XMLFileName, Author) VALUES (1, '2026-03-21', '2.1', 'New report', 'Sales', 'sales.xml', 'Dev')");
            var signIn = await _service.SignInAsync("admin", "admin");
            Assert.Equal("\"2.1\"", (await GetAsync("api/version/webxmlversion?workspaceId=1", signIn)).Item2);

            // No sign-in is sent here, with workspace 0.
            var (status, body) = await GetAsync("api/version/webxmlchangelog?workspaceId=0");
            Assert.Equal(HttpStatusCode.OK, status);
            var item = JArray.Parse(body).Single();
            // The inserted ItemDate comes back as the same day in the Solar Hijri calendar.
            Assert.Equal("1405-01-01", (string)item["itemDate"]);
            Assert.Equal("New report", (string)item["description"]);
        }

        [Fact]
        public async Task ChangeLogIsTheServedFile()
        {
            var (status, body) = await GetAsync("api/version/changelog");
            Assert.Equal(HttpStatusCode.OK, status);
            // The first entry of the served change log file must carry the version "1.0.0".
            Assert.Equal("1.0.0", (string)JArray.Parse(body)[0]["version"]);
        }
    }
}
