/*
 * Drives the token sign-in service over HTTP through the shared ServiceFixture, checking sign-in
 * answers, failure codes and messages, imprest sign-in, session expiry and renewal, session
 * listing and ending, and group-based rights. Most tests sign in with the fixture's SignInAsync
 * and pass the returned JSON object to ServiceFixture.Request, which builds each authorized
 * request from it. SendAsync then returns the status together with the parsed body. Several tests
 * first write rows straight into the __Sys__ or Company databases with Execute, so their
 * assertions depend on those rows being in place before the HTTP calls that follow.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection share one ServiceFixture instance and are not run in
    /// parallel with each other; the rows written here are not removed afterwards.
    /// </summary>
    [Collection("service")]
    public class AuthenticationTests
    {
        private readonly ServiceFixture _service;

        public AuthenticationTests(ServiceFixture service) => _service = service;

        /// <summary>
        /// Parses the answer as any JSON token (a bool, number, array or object), and an empty body
        /// gives null instead of a parse error.
        /// </summary>
        private async Task<(HttpStatusCode, JToken)> SendAsync(HttpRequestMessage request)
        {
            var response = await _service.Client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        [Fact]
        public async Task SignInGivesATokenThatOpensAuthorizedRoutes()
        {
            // The admin account is expected to be user 1 in workspace 1, and the same signIn
            // object then carries the credentials for the rights check.
            var signIn = await _service.SignInAsync("admin", "admin");
            Assert.Equal(1, (int)signIn["userId"]);
            Assert.Equal(1, (int)signIn["workspaceId"]);
            Assert.Equal("Administrator", (string)signIn["userRealName"]);

            var (status, body) = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/tauth/hasright?sysId=1&formId=1&position=0", signIn));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((bool)body);
        }

        [Fact]
        public async Task FailedSignInsGetTheirCodesAndMessages()
        {
            // User 3 gets the same ServiceAccess value 2 that the failing requests send, but no
            // __WSAccess__ row, which is what the code 11 case below depends on.
            _service.Execute("__Sys__", "INSERT INTO __Enroll__ (ugId, ugName, ugFlag, RealName, Password, ServiceAccess) VALUES (3, 'nows', 0, 'No Workspace', @hash, 2)",
                new { hash = SysDataAccessLayer.HashPassword("nows") });
            // Posts the sign-in form directly rather than through SignInAsync, because every call
            // here must answer 400, and Language en makes the message English.
            async Task<JObject> Fail(string user, string password)
            {
                var response = await _service.Client.PostAsync("api/tauth/login", ServiceFixture.Json(new { Username = user, Password = password, ServiceAccessType = 2, Language = "en" }));
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
            var wrongPassword = await Fail("admin", "wrong");
            Assert.Equal(0, (int)wrongPassword["code"]);
            Assert.Equal("Wrong user name or password.", (string)wrongPassword["tadbirAuthenticationResult"]);
            // An unknown user name gets the same code 0 as a wrong password, so the answer does
            // not tell the two cases apart.
            var unknown = await Fail("nobody", "x");
            Assert.Equal(0, (int)unknown["code"]);
            var noWorkspace = await Fail("nows", "nows");
            Assert.Equal(11, (int)noWorkspace["code"]);
            Assert.Equal("The user has access to no workspace.", (string)noWorkspace["tadbirAuthenticationResult"]);
        }

        [Fact]
        public async Task RoutesWithoutATokenAnswer401()
        {
            var response = await _service.Client.GetAsync("api/tauth/sessions");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task SignInToImprestNeedsAnImprestAccount()
        {
            // Before user 2 has a row in __PayImprestUserAcc__, the imprest sign-in is refused
            // with code 12 even though the credentials are valid.
            var body = ServiceFixture.Json(new { Username = "user2", Password = "user2", ServiceAccessType = 2, Language = "en" });
            var refused = await _service.Client.PostAsync("api/tauth/login/imprest", body);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal(12, (int)JObject.Parse(await refused.Content.ReadAsStringAsync())["code"]);

            // Linking user 2 to account 1101 in the Company database is enough for the same
            // credentials to pass.
            _service.Execute("Company", "INSERT INTO __PayImprestUserAcc__ (UserId, AccId, FAccId, CCId, PrjId) VALUES (2, '1101', 0, 0, 0)");
            var response = await _service.Client.PostAsync("api/tauth/login/imprest",
                ServiceFixture.Json(new { Username = "user2", Password = "user2", ServiceAccessType = 2, Language = "en" }));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var signIn = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(1, (int)signIn["workspaceId"]);
            Assert.False((bool)signIn["modifyImprest"]);
            // 3145728 is 3 × 1024 × 1024, so the sign-in answer reports a 3 MiB limit.
            Assert.Equal(3145728, (int)signIn["binMaxFileSize"]);
        }

        [Fact]
        public async Task AnExpiredSessionIsRenewed()
        {
            var signIn = await _service.SignInAsync("admin", "admin");
            var sessionId = (string)signIn["sessionId"];
            // Moving ValidUntil one day into the past expires the session without waiting; the
            // session id in the sign-in answer is a Guid string.
            _service.Execute("__Sys__", "UPDATE __UserSession__ SET ValidUntil = @past WHERE SessionId = @id",
                new { past = DateTime.Now.AddDays(-1), id = Guid.Parse(sessionId) });
            var (_, expired) = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/tauth/expirationinseconds?sessionId=" + sessionId, signIn));
            Assert.True((double)expired < 0);

            // Renewal without the sign-in headers is refused with 401, even though the body names
            // a real user and session.
            var (anonymous, _) = await SendAsync(new HttpRequestMessage(HttpMethod.Put, "api/tauth/renew")
            {
                Content = ServiceFixture.Json(new { UserId = 1, SessionId = sessionId })
            });
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous);
            // The expired session's own token is still accepted for renewal, and the session keeps
            // its id.
            var (status, renewed) = await SendAsync(ServiceFixture.Request(HttpMethod.Put, "api/tauth/renew", signIn, new { UserId = 1, SessionId = sessionId }));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(sessionId, (string)renewed["sessionId"]);
            // The renewal answer serves as the sign-in object, so this request carries whatever
            // credentials that answer returned.
            var (expiryStatus, seconds) = await SendAsync(ServiceFixture.Request(HttpMethod.Get,
                "api/tauth/expirationinseconds?sessionId=" + sessionId, (JObject)renewed));
            Assert.Equal(HttpStatusCode.OK, expiryStatus);
            // 2678400 seconds is 31 days of 86400 seconds, and the lower bound allows 400 seconds
            // between the renewal and this read.
            Assert.InRange((double)seconds, 2678000, 2678400);
        }

        [Fact]
        public async Task SessionsAreListedAndEnded()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            var user = await _service.SignInAsync("user2", "user2");
            var sessionId = (string)user["sessionId"];

            // currenSessionId marks the caller's own row. The rows are read by position: column 5
            // is the session id, 6 the current flag as the text True, 0 the real name and 7 the
            // user id.
            var (_, mine) = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/tauth/sessions?currenSessionId=" + sessionId, user));
            Assert.Contains(mine, row => (string)row[5] == sessionId && (string)row[6] == "True" && (string)row[0] == "User Two");
            // Every row in user 2's list carries user id 2, so the list holds only the caller's
            // sessions.
            Assert.All(mine, row => Assert.Equal("2", (string)row[7]));

            // The list of online sessions is refused to user 2 with 403 but given to the
            // administrator, who sees user 2's session in it.
            var (refused, _) = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/tauth/onlinesessions", user));
            Assert.Equal(HttpStatusCode.Forbidden, refused);
            var (_, online) = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/tauth/onlinesessions", admin));
            Assert.Contains(online, row => (string)row[5] == sessionId);

            // User 2 ends its own session, and afterwards its expiry reads exactly 0 seconds
            // rather than a negative number.
            var (ended, result) = await SendAsync(ServiceFixture.Request(HttpMethod.Delete, $"api/tauth/delsession?UserId=2&SessionId={sessionId}", user));
            Assert.Equal(HttpStatusCode.OK, ended);
            Assert.True((bool)result);
            var (_, seconds) = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/tauth/expirationinseconds?sessionId=" + sessionId, user));
            Assert.Equal(0d, (double)seconds);
        }

        [Fact]
        public async Task RightsComeFromTheUsersGroups()
        {
            var user = await _service.SignInAsync("user2", "user2");
            // Position 2 of form 10 in subsystem 152 starts without a grant for user 2.
            const string uri = "api/tauth/hasright?sysId=152&formId=10&position=2";
            var (_, before) = await SendAsync(ServiceFixture.Request(HttpMethod.Get, uri, user));
            Assert.False((bool)before);
            // The grant row is written for group 100, not for user 2, so the later true depends on
            // user 2 belonging to that group in the fixture's data. '1010000' has a 1 at
            // zero-based indexes 0 and 2 and a 0 at index 1.
            _service.Execute("__Sys__", "INSERT INTO __Rights__ (ugId, SubSystem, FormId, accessRight) VALUES (100, 152, 10, '1010000')");
            var (_, after) = await SendAsync(ServiceFixture.Request(HttpMethod.Get, uri, user));
            Assert.True((bool)after);
            // The same grant row refuses position 1, which matches the 0 at index 1, so each
            // position is checked on its own rather than by any grant on the form.
            var (_, otherPosition) = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/tauth/hasright?sysId=152&formId=10&position=1", user));
            Assert.False((bool)otherPosition);
        }
    }
}
