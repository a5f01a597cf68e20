using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// The workflow cartable (api/cartable) between users made here: 9301 "carta" (sender),
    /// 9302 "cartb" and 9303 "cartc" in the group 9310 "cartgroup", which has the cartable's
    /// rights and the right to view imprests (9304 "cartd" has no rights); imprest 9320 (no 932)
    /// in fiscal period 1 as the document attached. Texts are in code page 1256 letters (Arabic yeh).
    /// </summary>
    [Collection("service")]
    public class CartableTests
    {
        private readonly ServiceFixture _service;
        private static readonly object Once = new();
        private static bool _made;

        public CartableTests(ServiceFixture service)
        {
            _service = service;
            lock (Once)
            {
                if (_made) return;
                foreach (var (id, name) in new[] { (9301, "carta"), (9302, "cartb"), (9303, "cartc"), (9304, "cartd") })
                    _service.Execute("__Sys__", "INSERT INTO __Enroll__ (ugId, ugName, ugFlag, RealName, Password, ServiceAccess) VALUES (@id, @name, 0, @name, @hash, 2)",
                        new { id, name, hash = SysDataAccessLayer.HashPassword(name) });
                _service.Execute("__Sys__", @"
INSERT INTO __Enroll__ (ugId, ugName, ugFlag, RealName) VALUES (9310, 'cartgroup', 1, 'Cartable group');
INSERT INTO __UserGroup__ (GroupId, UserId) VALUES (9310, 9301), (9310, 9302), (9310, 9303), (9311, 9304);
INSERT INTO __WSAccess__ (WSId, ugId) VALUES (1, 9310), (1, 9311);
INSERT INTO __Rights__ (ugId, SubSystem, FormId, accessRight) VALUES
    (9310, 155, 5, '11111111111'), (9310, 155, 6, '11111111111'), (9310, 155, 7, '11111111111'), (9310, 155, 8, '11111111111'), (9310, 3, 17, '1')");
                _service.Execute("Company", "INSERT INTO __PayImprest__ (Id, ImprestNo, PDate, AccId, FPId) VALUES (9320, 932, '2025-05-01', '1101', 1)");
                _made = true;
            }
        }

        private async Task<(HttpStatusCode, JToken, HttpResponseMessage)> SendAsync(HttpMethod method, string uri, JObject signIn, object body = null)
        {
            var response = await _service.Client.SendAsync(ServiceFixture.Request(method, uri, signIn, body));
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text), response);
        }

        private async Task<JToken> OkAsync(HttpMethod method, string uri, JObject signIn, object body = null)
        {
            var (status, json, _) = await SendAsync(method, uri, signIn, body);
            Assert.True(status == HttpStatusCode.OK, $"{uri}: {status} {json}");
            return json;
        }

        private static object NewActivity(string subject, object[] receivers, object[] attachedForms = null) => new
        {
            WorkspaceId = 1, TypeId = 1, Subject = subject, Content = "لطفا بررسي شود", Priority = 1,
            Receivers = receivers, AttachedForms = attachedForms ?? new object[0]
        };

        /// <summary>The in-tray: status 0 unread, 8 all; folder -1 any.</summary>
        private async Task<(HttpResponseMessage, JToken[])> InboxAsync(JObject signIn, int status = 0, int folderId = -1, bool archived = false)
        {
            var (code, json, response) = await SendAsync(HttpMethod.Get,
                $"api/cartable/inbox?workspaceId=1&status={status}&typeId=-1&folderId={folderId}&priority=-1&archived={archived}", signIn);
            Assert.Equal(HttpStatusCode.OK, code);
            return (response, json.ToArray());
        }

        private static int Header(HttpResponseMessage response, string name) => int.Parse(response.Headers.GetValues(name).Single());

        [Fact]
        public async Task OneUserSendsADocumentToAGroupWhoseMemberActsFilesAndArchivesIt()
        {
            var a = await _service.SignInAsync("carta", "carta");
            var b = await _service.SignInAsync("cartb", "cartb");
            var c = await _service.SignInAsync("cartc", "cartc");

            var form = await OkAsync(HttpMethod.Get, "api/cartable/prepareform?workspaceId=1&sysId=3&formId=17&fpId=1&entityNo=932", a);
            Assert.Equal("تنخواه شماره ۹۳۲", (string)form["name"]);
            Assert.Equal("9320", (string)form["arguments"][0]["aValue"]);

            const string subject = "پيگيري تنخواه 932";
            int id = (int)await OkAsync(HttpMethod.Post, "api/cartable", a, NewActivity(subject, new object[] { new { UserId = 9310, RcvType = 0 } }, new[] { form }));

            // The group's members each get it, unread.
            var (bInbox, bRows) = await InboxAsync(b);
            var row = bRows.Single(r => (int)r["id"] == id);
            Assert.Equal(subject, (string)row["subject"]);
            Assert.Equal("cartgroup", (string)row["receiver"]);
            Assert.True((bool)row["isNew"]);
            Assert.Equal(1, Header(bInbox, "unreadinboxworks"));
            Assert.Contains((await InboxAsync(c)).Item2, r => (int)r["id"] == id);

            // Viewing it reads it: the attachment is there, and the unread count drops.
            var activity = await OkAsync(HttpMethod.Get, $"api/cartable/activity?workspaceId=1&activityId={id}", b);
            Assert.Equal("لطفا بررسي شود", (string)activity["content"]);
            Assert.Equal(3, activity["workItems"].Count());
            var attachment = activity["attachments"].Single();
            Assert.Equal((int)WFAttachmentTypeUrl, (int)attachment["attachmentType"]);
            Assert.Equal("9320", (string)attachment["arguments"].Single()["aValue"]);
            Assert.Equal(0, (int)(await OkAsync(HttpMethod.Get, "api/cartable/stats?workspaceId=1", b))["unreadInboxWorks"]);

            // b acts on it: the sender's outbox and c's in-tray show a new operation.
            int opId = (int)await OkAsync(HttpMethod.Post, "api/cartable/operation", b, new { WorkspaceId = 1, ActivityId = id, TypeId = 3, ODesc = "انجام شد" });
            Assert.Equal(1, opId);
            var (_, aRows, aOutbox) = await SendAsync(HttpMethod.Get, "api/cartable/outbox?workspaceId=1&status=2&typeId=-1&priority=-1&published=true", a);
            Assert.True((bool)aRows.Single(r => (int)r["id"] == id)["isNewlyOperatedOn"]);
            Assert.Equal("Done", (string)aRows.Single(r => (int)r["id"] == id)["opType"]);
            Assert.Equal(1, Header(aOutbox, "unreadoutboxoperations"));
            Assert.Equal(1, (int)(await OkAsync(HttpMethod.Get, "api/cartable/stats?workspaceId=1", c))["unreadInboxOperations"]);
            var seen = await OkAsync(HttpMethod.Get, $"api/cartable/activity?workspaceId=1&activityId={id}", a);
            Assert.Equal("انجام شد", (string)seen["operations"].Single()["oDesc"]);
            Assert.Equal(0, (int)(await OkAsync(HttpMethod.Get, "api/cartable/stats?workspaceId=1", a))["unreadOutboxOperations"]);

            // b files it in a new folder of b's.
            int folderId = (int)await OkAsync(HttpMethod.Post, "api/cartable/folder", b, new { WorkspaceId = 1, Name = "پيگيري" });
            Assert.Contains((await OkAsync(HttpMethod.Get, "api/cartable/folders?workspaceId=1", b)), f => (int)f["id"] == folderId && (string)f["name"] == "پيگيري");
            await OkAsync(HttpMethod.Put, "api/cartable/activityfolder", b, new { WorkspaceId = 1, ActivityId = id, WorkItemId = (int)activity["workItem"]["id"], FolderId = folderId });
            var filed = (await InboxAsync(b, 8, folderId)).Item2;
            Assert.Equal("پيگيري", (string)filed.Single()["folderName"]);

            // Archived, it leaves the in-trays and shows in the archive.
            var archived = await OkAsync(HttpMethod.Put, "api/cartable/archive", b, new { WorkspaceId = 1, ActivityId = id, Archive = true });
            Assert.True((bool)archived["archived"]);
            Assert.DoesNotContain((await InboxAsync(b, 8)).Item2, r => (int)r["id"] == id);
            Assert.DoesNotContain((await InboxAsync(c, 8)).Item2, r => (int)r["id"] == id);
            Assert.Contains((await InboxAsync(b, archived: true)).Item2, r => (int)r["id"] == id);
        }

        private const int WFAttachmentTypeUrl = 4;

        [Fact]
        public async Task LookUpsListTypesWithTheUsersDefaultAndUsersAndGroups()
        {
            var a = await _service.SignInAsync("carta", "carta");
            var types = await OkAsync(HttpMethod.Get, "api/cartable/activityTypes?workspaceId=1", a);
            Assert.DoesNotContain(types, t => (string)t["name"] == "System");
            Assert.True((bool)types.Single(t => (string)t["name"] == "Letter")["userDefault"]);

            _service.Execute("Company", "INSERT INTO __Options__ (UserId, Id, OptionVal) VALUES (9301, 660, '4')");
            var ops = await OkAsync(HttpMethod.Get, "api/cartable/operationTypes?workspaceId=1", a);
            Assert.Equal(new[] { "Done", "Reply" }, ops.Select(t => (string)t["name"]));
            Assert.True((bool)ops.Single(t => (string)t["name"] == "Reply")["userDefault"]);

            var groups = await OkAsync(HttpMethod.Get, "api/cartable/usersgroups?users=false", a);
            Assert.All(groups, g => Assert.True((bool)g["isGroup"]));
            Assert.Contains(groups, g => (int)g["id"] == 9310 && (string)g["name"] == "cartgroup");
            var all = await OkAsync(HttpMethod.Get, "api/cartable/usersgroups", a);
            Assert.Contains(all, u => (int)u["id"] == 9302 && !(bool)u["isGroup"]);
        }

        [Fact]
        public async Task MistakesGetTheCodesOwnErrors()
        {
            var a = await _service.SignInAsync("carta", "carta");
            var b = await _service.SignInAsync("cartb", "cartb");
            var d = await _service.SignInAsync("cartd", "cartd");

            // No rights, no direct receiver, no subject.
            var (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable", d, NewActivity("x", new object[] { new { UserId = 9301, RcvType = 0 } }));
            Assert.Equal(HttpStatusCode.Forbidden, status);
            (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable", a, NewActivity("x", new object[] { new { UserId = 9302, RcvType = 1 } }));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("حداقل یک گیرنده مستقیم را مشخص کنید.", (string)json);
            (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable", a, NewActivity("  ", new object[] { new { UserId = 9302, RcvType = 0 } }));
            Assert.Equal("لطفا موضوع را وارد کنید.", (string)json);

            // A copy (CC) receiver gets it too; someone who neither sent nor received it sees nothing.
            int id = (int)await OkAsync(HttpMethod.Post, "api/cartable", a,
                NewActivity("copy", new object[] { new { UserId = 9302, RcvType = 0 }, new { UserId = 9303, RcvType = 1 } }));
            var c = await _service.SignInAsync("cartc", "cartc");
            Assert.Contains((await InboxAsync(c, 8)).Item2, r => (int)r["id"] == id && (string)r["ccReceivers"] == "cartc");
            (status, json, _) = await SendAsync(HttpMethod.Get, $"api/cartable/activity?workspaceId=1&activityId={id}", d);
            Assert.Equal(HttpStatusCode.NoContent, status);
            (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable/operation", d, new { WorkspaceId = 1, ActivityId = id, TypeId = 3 });
            Assert.Equal(HttpStatusCode.Forbidden, status);

            // An operation whose type needs a description; a private one is seen by its author only.
            (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable/operation", b, new { WorkspaceId = 1, ActivityId = id, TypeId = 4, ODesc = " " });
            Assert.Equal("لطفا شرح اقدام را وارد کنید.", (string)json);
            await OkAsync(HttpMethod.Post, "api/cartable/operation", b, new { WorkspaceId = 1, ActivityId = id, TypeId = 4, ODesc = "note", IsPrivate = true });
            Assert.Empty((await OkAsync(HttpMethod.Get, $"api/cartable/activity?workspaceId=1&activityId={id}", a))["operations"]);
            Assert.Single((await OkAsync(HttpMethod.Get, $"api/cartable/activity?workspaceId=1&activityId={id}", b))["operations"]);

            // Folders: a name is needed, and only one's own folder and work item can be used.
            (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable/folder", a, new { WorkspaceId = 1, Name = "" });
            Assert.Equal("لطفا نام پوشه را وارد کنید.", (string)json);
            int aFolder = (int)await OkAsync(HttpMethod.Post, "api/cartable/folder", a, new { WorkspaceId = 1, Name = "mine" });
            (status, json, _) = await SendAsync(HttpMethod.Put, "api/cartable/activityfolder", b, new { WorkspaceId = 1, ActivityId = id, WorkItemId = 1, FolderId = aFolder });
            Assert.Equal("پوشه مورد نظر یافت نشد.", (string)json);
            (status, json, _) = await SendAsync(HttpMethod.Put, "api/cartable/activityfolder", a, new { WorkspaceId = 1, ActivityId = id, WorkItemId = 1, FolderId = aFolder });
            Assert.Equal("کار مورد نظر در کارتابل کاربر جاری یافت نشد.", (string)json);

            // Archiving someone else's work item.
            (status, json, _) = await SendAsync(HttpMethod.Put, "api/cartable/archive", d, new { WorkspaceId = 1, ActivityId = id, Archive = true });
            Assert.Equal(HttpStatusCode.Forbidden, status);
            (status, json, _) = await SendAsync(HttpMethod.Get, "api/cartable/prepareform?workspaceId=1&sysId=3&formId=17&fpId=1&entityNo=999", a);
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }
    }
}
