using System.Net;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using BaseServices.Models.Firebase;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// api/geolocation (with the map-service stand-in) and api/notification (with the push-service
    /// stand-in). Own data: customers 1601-1604, tour, broker and broker tour 1701 of user 1701,
    /// device tokens gn-*.
    /// </summary>
    [Collection("service")]
    public class GeolocationAndNotificationTests
    {
        /// <summary>
        /// Static, so one lock guards the seeding across all test instances, since xUnit builds a
        /// new class instance per test.
        /// </summary>
        private static readonly SemaphoreSlim SeedLock = new(1, 1);
        /// <summary>
        /// Cached sign-in result, shared by every test; a non-null value also marks that the seed
        /// rows exist.
        /// </summary>
        private static JObject _signIn;
        private readonly ServiceFixture _service;

        public GeolocationAndNotificationTests(ServiceFixture service) => _service = service;

        private async Task<JObject> SignInAsync()
        {
            await SeedLock.WaitAsync();
            try
            {
                // Returns early once seeded, so the plain INSERTs below run only once per process
                // and do not repeat their fixed ids.
                if (_signIn != null) return _signIn;
                // Guarded by NOT EXISTS because this row may already be present in the system
                // database.
                _service.Execute("__Sys__", "INSERT INTO __AndroidUser__ (UserId, WSId, RoleId, Role) SELECT 1, 1, 0, 0 " +
                    "WHERE NOT EXISTS (SELECT 1 FROM __AndroidUser__ WHERE UserId = 1 AND WSId = 1)");
                foreach (var (id, name) in new[] { (1601, "Geo A"), (1602, "Geo B"), (1603, "Geo C"), (1604, "Geo D") })
                    _service.Execute("Company", "INSERT INTO __Customer__ (Id, Name, FPId) VALUES (@id, @name, 1)", new { id, name });
                _service.Execute("Company", "INSERT INTO __Android__Tour__ (Id, Name, CreateTime, StartTag, EndTag, UserId, FPId) " +
                    "VALUES (1701, 'North tour', '2025-05-01 08:00:00', 'Depot', 'Bazaar', 1701, 1)");
                _service.Execute("Company", "INSERT INTO __Broker__ (Id, Name, PhoneNo, FPId) VALUES (1701, 'Broker One', '021-555', 1)");
                _service.Execute("Company", "INSERT INTO __Android__BrokerTour__ (Id, BrokerId, TourId, Status, AssignTime, UserId, FPId) " +
                    "VALUES (1701, 1701, 1701, 1, '2025-05-01 09:00:00', 1701, 1)");
                // User 1701 owns tour 1701 and gets two device tokens; the tour tests expect
                // pushes to go to both of them.
                _service.Execute("__Sys__", "INSERT INTO __FCMUserToken__ (UserId, DeviceInfo, Token) VALUES (1701, 'phone', 'gn-phone'), (1701, 'old tablet', 'gn-old-tablet')");
                File.WriteAllLines(_service.PushService.TokensFile, new[] { "gn-phone", "gn-other-phone" });
                return _signIn = await _service.SignInAsync("admin", "admin");
            }
            finally { SeedLock.Release(); }
        }

        private async Task<(HttpStatusCode, JObject)> SendAsync(HttpMethod method, string uri, object body = null, bool signedIn = true)
        {
            // An unsigned request carries no sign-in, which lets tests check public routes and the
            // 401 answer.
            var request = signedIn ? ServiceFixture.Request(method, "api/" + uri, await SignInAsync(), body)
                : new HttpRequestMessage(method, "api/" + uri) { Content = body == null ? null : ServiceFixture.Json(body) };
            // Workspace and fiscal-period headers are added to every request, signed in or not.
            request.Headers.Add("WSId", "1");
            request.Headers.Add("FPId", "1");
            var response = await _service.Client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // An empty body, such as one sent with a 401, gives a null JObject instead of a parse
            // error.
            return (response.StatusCode, text.Length == 0 ? null : JObject.Parse(text));
        }

        private async Task<JObject> OkAsync(HttpMethod method, string uri, object body = null, bool signedIn = true)
        {
            var (status, json) = await SendAsync(method, uri, body, signedIn);
            // The failure message carries the route, status and body, so a failing call can be
            // diagnosed from the test output.
            Assert.True(status == HttpStatusCode.OK, $"{uri}: {status} {json}");
            Assert.Equal(0, (int)json["code"]);
            return json;
        }

        /// <summary>
        /// Builds the body addCustomerGeolocation takes, with the link part, the customer part and
        /// the geolocation part; the province and city stay fixed and the address doubles as the
        /// accurate address.
        /// </summary>
        private static object Address(int customerId, double lat, double lng, string address, int isDefault = 0) => new
        {
            CustomerGeoLocation = new { Default = isDefault },
            Customer = new { Id = customerId },
            GeoLocation = new { Latitude = lat, Longitude = lng, Province = "تهران", City = "تهران", Address = address, AccurateAddress = address }
        };

        // Returns (customer-geolocation id, geolocation id) of the new address.
        private async Task<(int, int)> AddAddressAsync(int customerId, double lat, double lng, string address, int isDefault = 0)
        {
            var data = (await OkAsync(HttpMethod.Post, "geolocation/addCustomerGeolocation", Address(customerId, lat, lng, address, isDefault)))["data"];
            return ((int)data["CustomerGeoLocation"]["Id"], (int)data["GeoLocation"]["Id"]);
        }

        [Fact]
        public async Task CitiesListsTheCapitalsAndAFilterMatchingNothingGetsTheCodesError()
        {
            // The city list is read without signing in.
            var all = (JArray)(await OkAsync(HttpMethod.Get, "geolocation/cities", signedIn: false))["data"];
            Assert.Equal(8, all.Count);
            Assert.All(all, c => Assert.True((bool)c["is_capital"]));
            var shin = (await OkAsync(HttpMethod.Get, "geolocation/cities?filter=ش", signedIn: false))["data"];
            // Sorted with the ordinal comparer, so the check does not depend on the order of the
            // response.
            Assert.Equal(new[] { "رشت", "شیراز", "مشهد" }, shin.Select(c => (string)c["city"]).OrderBy(c => c, StringComparer.Ordinal));
            Assert.Equal(29.5918, (double)shin.First(c => (string)c["city"] == "شیراز")["lat"]);

            // A filter that matches no city gives a 400 whose code is 6201, not an empty list.
            var (status, error) = await SendAsync(HttpMethod.Get, "geolocation/cities?filter=Atlantis", signedIn: false);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(6201, (int)error["code"]);
            Assert.Equal("6201-0", (string)error["message"]);
        }

        [Fact]
        public async Task CustomerAddressesAreAddedListedUpdatedAndDeleted()
        {
            // Both addresses are added with isDefault 0, but the list below shows that the
            // customer's first address becomes the default.
            var (cg1, g1) = await AddAddressAsync(1601, 35.7000, 51.4000, "خ انقلاب");
            var (cg2, g2) = await AddAddressAsync(1601, 35.7100, 51.4100, "Second street");
            var list = (JArray)(await OkAsync(HttpMethod.Get, "geolocation/customerAddresses?customerId=1601"))["data"];
            Assert.Equal(new[] { (cg1, g1, 1), (cg2, g2, 0) }, list.Select(a => ((int)a["CustomerGeoLocation"]["Id"],
                (int)a["GeoLocation"]["Id"], (int)a["CustomerGeoLocation"]["Default"])));
            Assert.Equal("خ انقلاب", (string)list[0]["GeoLocation"]["Address"]);
            Assert.Equal("Geo A", (string)list[0]["Customer"]["Name"]);

            // setdefault takes the customer-geolocation id, not the geolocation id.
            await OkAsync(HttpMethod.Get, $"geolocation/setdefault?Id={cg2}&customerId=1601");
            var update = new { Customer = new { Id = 1601 }, GeoLocation = new { Id = g2, AccurateAddress = "پلاک 12" }, CustomerGeoLocation = new { Default = 1 } };
            Assert.True((bool)(await OkAsync(HttpMethod.Post, "geolocation/updateAddress", update))["data"]);
            // Only one entry comes back for the customer after the default moves to the second
            // address, and it carries the updated accurate address.
            var registered = (JArray)(await OkAsync(HttpMethod.Get, "geolocation/registery?customerId=1601"))["data"];
            Assert.Equal(g2, (int)registered.Single()["GeoLocation"]["Id"]);
            Assert.Equal("پلاک 12", (string)registered.Single()["GeoLocation"]["AccurateAddress"]);

            // deleteCustomerGeolocation takes a geolocation id (g1), while delete on the next line
            // takes a customer-geolocation id (cg2); after both calls the customer has no
            // addresses.
            Assert.True((bool)(await OkAsync(HttpMethod.Get, $"geolocation/deleteCustomerGeolocation?Id={g1}"))["data"]);
            Assert.True((bool)(await OkAsync(HttpMethod.Get, $"geolocation/delete?Id={cg2}"))["data"]);
            Assert.Empty((JArray)(await OkAsync(HttpMethod.Get, "geolocation/customerAddresses?customerId=1601"))["data"]);

            // geolocation/add stores a bare location and returns its id as data.
            var added = (int)(await OkAsync(HttpMethod.Post, "geolocation/add", new { Latitude = 35.75, Longitude = 51.41, City = "تهران", Address = "ونک" }))["data"];
            // With the same id for start and end, starttoend gives a single entry.
            var stored = (JArray)(await OkAsync(HttpMethod.Get, $"geolocation/starttoend?startGeoId={added}&endGeoId={added}"))["data"];
            Assert.Equal("ونک", (string)stored.Single()["GeoLocation"]["Address"]);
        }

        [Fact]
        public async Task ASecondDefaultAddressReplacesTheFirstAndAnUnknownCustomerGetsTheCodesError()
        {
            var (_, g1) = await AddAddressAsync(1602, 35.6000, 51.3000, "First");
            var (cg2, g2) = await AddAddressAsync(1602, 35.6100, 51.3100, "Second");
            // The default comes back under data.item2, and its Id is a geolocation id.
            async Task<int> DefaultAsync() => (int)(await OkAsync(HttpMethod.Get, "geolocation/getdefault?customerId=1602"))["data"]["item2"]["Id"];
            Assert.Equal(g1, await DefaultAsync());
            await OkAsync(HttpMethod.Get, $"geolocation/setdefault?Id={cg2}&customerId=1602");
            Assert.Equal(g2, await DefaultAsync());
            var list = (JArray)(await OkAsync(HttpMethod.Get, "geolocation/customerAddresses?customerId=1602"))["data"];
            Assert.Equal(new[] { 0, 1 }, list.Select(a => (int)a["CustomerGeoLocation"]["Default"]));
            // Adding an address with isDefault 1 takes the default from Second; after g1 is
            // deleted, Second is 0 and Third is 1.
            await AddAddressAsync(1602, 35.6200, 51.3200, "Third", isDefault: 1);
            Assert.True((bool)(await OkAsync(HttpMethod.Get, $"geolocation/deleteCustomerGeolocation?Id={g1}"))["data"]);
            list = (JArray)(await OkAsync(HttpMethod.Get, "geolocation/customerAddresses?customerId=1602"))["data"];
            Assert.Equal(new[] { 0, 1 }, list.Select(a => (int)a["CustomerGeoLocation"]["Default"]));

            // Customer 1699 has no rows, so getdefault answers 400 with the message "6207--1".
            var (status, error) = await SendAsync(HttpMethod.Get, "geolocation/getdefault?customerId=1699");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("6207--1", (string)error["message"]);
        }

        [Fact]
        public async Task ProximitySearchFindsTheDefaultAddressesWithinTheRadiusAndStartToEndGivesBothEnds()
        {
            var (_, near) = await AddAddressAsync(1603, 29.6000, 52.5500, "خ زند");
            // 0.0135 degrees of latitude north of the search point is about 0.0135 × 111 km ≈ 1.5
            // km, which puts it outside a 1 km radius and inside a 2 km one.
            var (_, far) = await AddAddressAsync(1604, 29.6135, 52.5500, "1.5 km north");
            async Task<(int, string)[]> FoundAsync(int km) =>
                ((JArray)(await OkAsync(HttpMethod.Get, $"geolocation/getCustomerGeolocationsByProximitySearch?pointLatitude=29.6&pointLongitude=52.55&distanceOnKm={km}"))["data"])
                .Select(i => ((int)i["Customer"]["Id"], (string)i["GeoLocation"]["Address"])).ToArray();
            Assert.Equal(new[] { (1603, "خ زند") }, await FoundAsync(1));
            Assert.Equal(new[] { (1603, "خ زند"), (1604, "1.5 km north") }, await FoundAsync(2));

            // starttoend gives the start entry first and the end entry second.
            var ends = (JArray)(await OkAsync(HttpMethod.Get, $"geolocation/starttoend?startGeoId={near}&endGeoId={far}"))["data"];
            Assert.Equal(new[] { (near, "خ زند"), (far, "1.5 km north") },
                ends.Select(e => ((int)e["CustomerGeoLocation"]["GeoLocationId"], (string)e["GeoLocation"]["Address"])));
        }

        [Fact]
        public async Task TheMapServiceNamesAPointFindsAPlaceAndDrawsAMap()
        {
            // The map-service answer comes back as a JSON string inside data, so it is parsed a
            // second time.
            var reverse = JObject.Parse((string)(await OkAsync(HttpMethod.Get, "geolocation/reverseGeocoding?latitude=35.745&longitude=51.376"))["data"]);
            Assert.Equal("برج میلاد", (string)reverse["place"]);
            var search = JObject.Parse((string)(await OkAsync(HttpMethod.Get, "geolocation/searchApi?latitude=35.7&longitude=51.4&input=bazaar"))["data"]);
            Assert.Equal(new[] { "بازار بزرگ تهران", "بازار تبریز" }, search["items"].Select(i => (string)i["title"]));

            var map = await _service.Client.SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/geolocation/staticMap?center=35.7,51.39&zoom=25&width=320&height=240", await SignInAsync()));
            Assert.Equal("image/jpeg", map.Content.Headers.ContentType.MediaType);
            var png = await map.Content.ReadAsByteArrayAsync();
            // The body's first four bytes must match this fixed signature.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
            // Bytes 16 to 19 are read as a big-endian 32-bit integer, which must equal the
            // requested width of 320.
            Assert.Equal(320, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);

            var (status, error) = await SendAsync(HttpMethod.Get, "geolocation/reverseGeocoding?latitude=100&longitude=51");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("6212-470", (string)error["message"]);
            Assert.Equal(470, (int)error["status"]);
            // Without a center, staticMap answers 204 with no image.
            var noCenter = await _service.Client.SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/geolocation/staticMap", await SignInAsync()));
            Assert.Equal(HttpStatusCode.NoContent, noCenter.StatusCode);
        }

        // The last send request the push stand-in took for a recipient: its recipients, the
        // stand-in's answer for each ("sent" or the error) and the message's fcmPayload.
        private (string[] recipients, string[] results, JObject payload) LastPushTo(string token)
        {
            // Scans the log newest first after a JSON round-trip to JObject and takes the first
            // record whose registration_ids contains the token; it throws if no record does. A
            // result counts as "sent" when it has a message_id, and otherwise its error text is
            // used.
            var record = _service.PushService.Received.Reverse().Select(r => JObject.Parse(r.ToJsonString()))
                .First(r => r["request"]["registration_ids"].Any(t => (string)t == token));
            return (record["request"]["registration_ids"].Select(t => (string)t).ToArray(),
                record["answer"]["results"].Select(r => r["message_id"] != null ? "sent" : (string)r["error"]).ToArray(),
                JObject.Parse((string)record["request"]["data"]["fcmPayload"]));
        }

        [Fact]
        public async Task ApprovedCustomerIsPushedToTheTokensGiven()
        {
            var body = new { Tokens = new[] { "gn-other-phone", "gn-unknown" }, CustomerId = 1601, CustomerName = "Geo A" };
            // Without a sign-in the route answers 401, before the body is looked at.
            Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Post, "notification/approvedCustomer", body, signedIn: false)).Item1);
            Assert.True((bool)(await OkAsync(HttpMethod.Post, "notification/approvedCustomer", body))["data"]);
            var (_, results, payload) = LastPushTo("gn-other-phone");
            Assert.Equal(new[] { "sent", "NotRegistered" }, results);
            Assert.Equal((0, 0), ((int)payload["applicationId"], (int)payload["type"]));
            // The payload's data is itself a JSON string, carrying the customer id and name that
            // were sent.
            Assert.Equal(new JObject { ["customerId"] = 1601, ["customerName"] = "Geo A" }, JObject.Parse((string)payload["data"]));

            // A body without Tokens gives a 400 with the message "5400-10".
            var (status, error) = await SendAsync(HttpMethod.Post, "notification/approvedCustomer", new { CustomerId = 1601 });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("5400-10", (string)error["message"]);
        }

        [Theory]
        [InlineData("startTour", 1)]
        [InlineData("endTour", 2)]
        public async Task ATourStartOrEndIsPushedToTheTourOwnersDevices(string route, int type)
        {
            // Only the brokered tour's id is sent; the service finds the owner's tokens itself.
            Assert.True((bool)(await OkAsync(HttpMethod.Post, "notification/" + route, new { Id = 1701 }))["data"]);
            var (recipients, results, payload) = LastPushTo("gn-phone");
            Assert.Equal(new[] { "gn-phone", "gn-old-tablet" }, recipients);
            Assert.Equal(new[] { "sent", "NotRegistered" }, results);
            Assert.Equal((1, type), ((int)payload["applicationId"], (int)payload["type"]));
            var data = JObject.Parse((string)payload["data"]);
            // The payload joins the tour, the broker and the broker-tour link seeded for id 1701.
            Assert.Equal(("North tour", "Broker One", 1701), ((string)data["tour"]["Name"], (string)data["broker"]["Name"], (int)data["brokerTour"]["TourId"]));

            var (status, error) = await SendAsync(HttpMethod.Post, "notification/" + route, new { Id = 1799 });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            // The expected code depends on the route: 5402 for startTour (type 1) and 5403 for
            // endTour (type 2).
            Assert.Equal($"{5401 + type}-1", (string)error["message"]);
        }

        [Fact]
        public async Task FailedTokensAreReportedBackAndRemoved()
        {
            await SignInAsync();
            _service.Execute("__Sys__", "INSERT INTO __FCMUserToken__ (UserId, DeviceInfo, Token) VALUES (1702, 'a', 'gn-other-phone'), (1702, 'b', 'gn-gone')");
            var (success, failed) = await Firebase.PushNotification(new Message { RegistrationIds = new[] { "gn-other-phone", "gn-gone" }, Data = new() { ["fcmPayload"] = "{}" } });
            Assert.True(success);
            // Failed tokens come back already wrapped in single quotes, the form
            // DeleteNotRegisteredFcmToken is given on the next line.
            Assert.Equal(new[] { "'gn-gone'" }, failed);

            // The data layer is built directly over an in-memory configuration that holds only the
            // system connection string.
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:SysConnection"] = _service.SysConnectionString }).Build();
            var sys = new SysDataAccessLayer(config, new LanlafenCodePageServices.CodepageConvertor());
            // Exactly one row, gn-gone of user 1702, is deleted, and gn-other-phone is left.
            Assert.Equal(1, sys.DeleteNotRegisteredFcmToken(failed));
            Assert.Equal(new[] { "gn-other-phone" }, sys.GetListOfFCMToken(1702));
        }
    }
}
