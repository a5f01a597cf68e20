/*
 * Builds one shared test environment: a TdsServer with fresh databases made from the repository's
 * db scripts in a temporary folder, map and push servers on free ports, and the service's own web
 * host wired to all three through command-line settings. Tests share it through the "service"
 * xUnit collection. They call the service through Client, sign in with SignInAsync, attach the
 * returned token with Request, and run their own SQL through Execute. Dispose stops everything and
 * deletes the temporary folder, so no database state outlives a test run.
 */
using System.Data.SqlClient;
using System.Net.Http.Headers;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BaseServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using SqlServerStandIn;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on fresh databases made from db/, then the real service
    /// through its own Program and Startup on a free loopback port, once for all tests.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        private readonly IWebHost _host;
        private readonly TdsServer _sqlServer;
        private readonly string _dataFolder;
        public HttpClient Client { get; }
        public MapServiceStandIn.MapServer MapService { get; }
        public PushServiceStandIn.PushServer PushService { get; }
        public string SysConnectionString { get; }

        public ServiceFixture()
        {
            var root = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder until a directory holds
            // src/BaseServices.csproj; if none does, GetDirectoryName reaches null and
            // Path.Combine throws rather than looping forever.
            while (!File.Exists(Path.Combine(root, "src", "BaseServices.csproj")))
                root = Path.GetDirectoryName(root);
            var db = Path.Combine(root, "db");
            // The "N" format gives 32 hex digits without dashes, so each fixture instance gets its
            // own folder and starts from unseeded state.
            _dataFolder = Path.Combine(Path.GetTempPath(), "baseservices-tests-" + Guid.NewGuid().ToString("N"));
            // Port 0 lets the server pick a free port, read back later through Port. Each --db
            // pairs a database name with its schema script, and --seed adds rows to that database;
            // __ImgData__ gets a schema but no seed.
            _sqlServer = TdsServer.Start(new[]
            {
                "--port", "0", "--data", _dataFolder,
                "--db", "__Sys__=" + Path.Combine(db, "sys.sql"), "--seed", "__Sys__=" + Path.Combine(db, "seed-sys.sql"),
                "--db", "__ImgData__=" + Path.Combine(db, "imgdata.sql"),
                "--db", "Company=" + Path.Combine(db, "company.sql"), "--seed", "Company=" + Path.Combine(db, "seed-company.sql"),
            });
            SysConnectionString = ConnectionString("__Sys__");
            MapService = MapServiceStandIn.MapServer.Start(new[] { "--port", "0" });
            // The token and log files sit in the data folder, so teardown removes them along with
            // the databases.
            PushService = PushServiceStandIn.PushServer.Start(new[] { "--port", "0",
                "--tokens", Path.Combine(_dataFolder, "push-tokens.txt"), "--log", Path.Combine(_dataFolder, "push-received.jsonl") });
            // The service reaches the __Sys__ database and both local servers only through these
            // arguments; "--urls" with port 0 means the real address is known only after Start.
            _host = Program.BuildWebHost(new[]
            {
                "--ConnectionStrings:SysConnection=" + SysConnectionString,
                "--urls", "http://127.0.0.1:0",
                "--contentRoot", Path.Combine(root, "src"),
                "--Android:NeshanBaseAddress=http://127.0.0.1:" + MapService.Port,
                "--Firebase:BaseAddress=http://127.0.0.1:" + PushService.Port,
            });
            _host.Start();
            var address = _host.ServerFeatures.Get<IServerAddressesFeature>().Addresses.First();
            Client = new HttpClient { BaseAddress = new Uri(address) };
        }

        /// <summary>
        /// Works for any database the TdsServer created, e.g. "Company" or "__Sys__", on the port
        /// it chose at start.
        /// </summary>
        public string ConnectionString(string database) =>
            $"Server=127.0.0.1,{_sqlServer.Port};Initial Catalog={database};User Id=sa;Password=standin;Encrypt=false;TrustServerCertificate=true";

        /// <summary>Runs SQL of a test's own on a database of the stand-in.</summary>
        public int Execute(string database, string sql, object param = null)
        {
            using var cn = new SqlConnection(ConnectionString(database));
            return cn.Execute(sql, param);
        }

        /// <summary>Signs in and returns the response's JSON; the client then sends its token.</summary>
        public async Task<JObject> SignInAsync(string user, string password, int serviceAccessType = 2)
        {
            // A failed sign-in throws from EnsureSuccessStatusCode, so tests never get a JObject
            // without a token.
            var response = await Client.PostAsync("api/tauth/login", Json(new { Username = user, Password = password, ServiceAccessType = serviceAccessType, ClientAppName = "tests", Language = "en" }));
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>A request with the bearer token of a sign-in.</summary>
        public static HttpRequestMessage Request(HttpMethod method, string uri, JObject signIn, object body = null)
        {
            // A null body leaves Content null, so GET requests carry no payload.
            var request = new HttpRequestMessage(method, uri) { Content = body == null ? null : Json(body) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (string)signIn["token"]);
            return request;
        }

        public static StringContent Json(object body) =>
            new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");

        /// <summary>
        /// The client and host go first, before the servers the service calls.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            _host.Dispose();
            _sqlServer.Dispose();
            MapService.Dispose();
            PushService.Dispose();
            // Only IOException is swallowed, so a file still held open does not fail teardown;
            // other exceptions still surface.
            try { Directory.Delete(_dataFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The name must match each test class's [Collection("service")], which makes xUnit build one
    /// ServiceFixture for all of them.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceTestCollection : ICollectionFixture<ServiceFixture> { }
}
