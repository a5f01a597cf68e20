/*
 * Integration tests of the workflow cartable over HTTP. The constructor inserts, once under a
 * lock, the users, a group, rights, an imprest and two user reports that the tests rely on. Each
 * test signs users in, sends activities with receivers and attachments, and then checks in-trays,
 * outboxes, stats, operations, folders and archiving as the sender, the receivers and an outsider
 * see them. SendAsync returns the status, the parsed body and the raw response, so that counts
 * carried in headers can be read; OkAsync asserts success and InboxAsync wraps the in-tray query.
 * The tests share these users, so what one test asserts about an activity is matched by its id.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// The workflow cartable (api/cartable) between users made here: 19301 "carta" (sender),
    /// 19302 "cartb" and 19303 "cartc" in the group 19310 "cartgroup", which has the cartable's
    /// rights and the right to view imprests (19304 "cartd" has no rights); imprest 19320 (no 1932)
    /// in fiscal period 1 as the document attached, user report 19401 "Rows" (rows sent as a
    /// list) and 19402, the imprest form's report. Persian digits are stored, and read back, as
    /// Latin digits.
    /// </summary>
    [Collection("service")]
    public class CartableTests
    {
        /// <summary>
        /// Shared host; used here for sign-in, the HTTP client and SQL run against the named
        /// databases.
        /// </summary>
        private readonly ServiceFixture _service;
        /// <summary>
        /// Lock object for the one-time seeding across the instances xUnit creates, one per test.
        /// </summary>
        private static readonly object Once = new();
        /// <summary>
        /// Set only after every insert has run.
        /// </summary>
        private static bool _made;

        public CartableTests(ServiceFixture service)
        {
            _service = service;
            lock (Once)
            {
                if (_made) return;
                // Each user's password is the hash of its own name, so SignInAsync(name, name)
                // succeeds.
                foreach (var (id, name) in new[] { (19301, "carta"), (19302, "cartb"), (19303, "cartc"), (19304, "cartd") })
                    _service.Execute("__Sys__", "INSERT INTO __Enroll__ (ugId, ugName, ugFlag, RealName, Password, ServiceAccess) VALUES (@id, @name, 0, @name, @hash, 2)",
                        new { id, name, hash = SysDataAccessLayer.HashPassword(name) });
                // Group 19310, with ugFlag 1, holds carta, cartb and cartc. cartd goes into group
                // 19311, which gets workspace 1 but no rights rows here.
                _service.Execute("__Sys__", @"
INSERT INTO __Enroll__ (ugId, ugName, ugFlag, RealName) VALUES (19310, 'cartgroup', 1, 'Cartable group');
INSERT INTO __UserGroup__ (GroupId, UserId) VALUES (19310, 19301), (19310, 19302), (19310, 19303), (19311, 19304);
INSERT INTO __WSAccess__ (WSId, ugId) VALUES (1, 19310), (1, 19311);
INSERT INTO __Rights__ (ugId, SubSystem, FormId, accessRight) VALUES
    (19310, 155, 5, '11111111111'), (19310, 155, 6, '11111111111'), (19310, 155, 7, '11111111111'), (19310, 155, 8, '11111111111'), (19310, 3, 17, '1')");
                // Imprest 19320 with number 1932 in period 1. prepareform finds it by
                // entityNo=1932 and returns its id as the argument.
                _service.Execute("Company", "INSERT INTO __PayImprest__ (Id, ImprestNo, PDate, AccId, FPId) VALUES (19320, 1932, '2025-05-01', '1101', 1)");
                // Rights for subsystem 0, form -1, which are the SysId and FormId given to report
                // 19401 below.
                _service.Execute("__Sys__", "INSERT INTO __Rights__ (ugId, SubSystem, FormId, accessRight) VALUES (19310, 0, -1, '1')");
                // The report rows are: a table, and a procedure that filters it by a minimum
                // amount; a second procedure that reads the imprest by id; the two reports with
                // one parameter each; field rows for 19401's Id, Name and Amount; and access to
                // both reports for group 19310.
                foreach (var sql in new[]
                {
                    "CREATE TABLE CRT_Row (Id int NOT NULL PRIMARY KEY, Name varchar(50) NULL, Amount float NULL)",
                    "INSERT INTO CRT_Row VALUES (1, 'Pen', 12.5), (2, 'Ink', 40), (3, 'Pad', 3)",
                    "CREATE PROCEDURE CRT_Rows @pMinAmount float AS SELECT Id, Name, Amount FROM CRT_Row WHERE Amount >= @pMinAmount ORDER BY Id",
                    "CREATE PROCEDURE CRT_Imprest @Id int AS SELECT Id, ImprestNo FROM __PayImprest__ WHERE Id = @Id",
                    "INSERT INTO __URReport__ (Id, Name, ProcName, SysId, FormId, SubFormId, DirectlyAccessible, FirstColStatus) VALUES (19401, 'Rows', 'CRT_Rows', 0, -1, 0, 1, 2), (19402, 'Imprest', 'CRT_Imprest', 3, 17, 0, 0, 2)",
                    "INSERT INTO __URReportParam__ (ReportId, Id, Name, SysName, SysDataType, SearchType, DefValue) VALUES (19401, 1, 'Min amount', '@pMinAmount', 'float', 29, '0'), (19402, 1, 'Imprest', '@Id', 'int', 29, '0')",
                    "INSERT INTO __DbObj__ VALUES (19401, 'CRT_Rows')",
                    "INSERT INTO __UserTablesFields__ VALUES (19401, 1, 'Id', 1, 4, 0), (19401, 2, 'Name', 3, 50, 0), (19401, 3, 'Amount', 2, 8, 2)",
                    "INSERT INTO __URUserTablesFieldsEx__ VALUES (19401, 'Id', 'int', 4, 0), (19401, 'Name', 'varchar', 50, 0), (19401, 'Amount', 'float', 8, 0)",
                    "INSERT INTO __URReportAccess__ VALUES (19310, 19401, '1000000'), (19310, 19402, '1000000')",
                })
                    _service.Execute("Company", sql);
                _made = true;
            }
        }

        /// <summary>
        /// Also returns the response so tests can read its headers. An empty body parses to null.
        /// </summary>
        private async Task<(HttpStatusCode, JToken, HttpResponseMessage)> SendAsync(HttpMethod method, string uri, JObject signIn, object body = null)
        {
            var response = await _service.Client.SendAsync(ServiceFixture.Request(method, uri, signIn, body));
            var text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text), response);
        }

        /// <summary>
        /// The body is returned as it is, without unwrapping.
        /// </summary>
        private async Task<JToken> OkAsync(HttpMethod method, string uri, JObject signIn, object body = null)
        {
            var (status, json, _) = await SendAsync(method, uri, signIn, body);
            Assert.True(status == HttpStatusCode.OK, $"{uri}: {status} {json}");
            return json;
        }

        /// <summary>
        /// Body for POST api/cartable with workspace 1, type 1, priority 1 and fixed content, which
        /// the view test reads back. When no forms are given, an empty list is sent rather than
        /// null.
        /// </summary>
        private static object NewActivity(string subject, object[] receivers, object[] attachedForms = null) => new
        {
            WorkspaceId = 1, TypeId = 1, Subject = subject, Content = "لطفا بررسی شود", Priority = 1,
            Receivers = receivers, AttachedForms = attachedForms ?? new object[0]
        };

        /// <summary>The in-tray: status 0 unread, 8 all; folder -1 any.</summary>
        private async Task<(HttpResponseMessage, JToken[])> InboxAsync(JObject signIn, int status = 0, int folderId = -1, bool archived = false)
        {
            // typeId and priority -1 take every value. The status is asserted here, so callers get
            // only the rows, as an array.
            var (code, json, response) = await SendAsync(HttpMethod.Get,
                $"api/cartable/inbox?workspaceId=1&status={status}&typeId=-1&folderId={folderId}&priority=-1&archived={archived}", signIn);
            Assert.Equal(HttpStatusCode.OK, code);
            return (response, json.ToArray());
        }

        /// <summary>
        /// Reads a header that holds one integer. GetValues throws when the header is absent, and
        /// Single throws when it repeats.
        /// </summary>
        private static int Header(HttpResponseMessage response, string name) => int.Parse(response.Headers.GetValues(name).Single());

        [Fact]
        public async Task OneUserSendsADocumentToAGroupWhoseMemberActsFilesAndArchivesIt()
        {
            var a = await _service.SignInAsync("carta", "carta");
            var b = await _service.SignInAsync("cartb", "cartb");
            var c = await _service.SignInAsync("cartc", "cartc");

            // prepareform builds the imprest form's attachment from its number: a name that
            // includes the number, and one argument holding the imprest id 19320. The same object
            // is posted back as an attached form.
            var form = await OkAsync(HttpMethod.Get, "api/cartable/prepareform?workspaceId=1&sysId=3&formId=17&fpId=1&entityNo=1932", a);
            Assert.Equal("تنخواه شماره ۱۹۳۲", (string)form["name"]);
            Assert.Equal("19320", (string)form["arguments"][0]["aValue"]);

            const string subject = "پیگیری تنخواه ۱۹۳۲";
            // Sent to group 19310 as a direct receiver (RcvType 0); the reply is the new
            // activity's id.
            int id = (int)await OkAsync(HttpMethod.Post, "api/cartable", a, NewActivity(subject, new object[] { new { UserId = 19310, RcvType = 0 } }, new[] { form }));

            // The group's members each get it, unread.
            var (bInbox, bRows) = await InboxAsync(b);
            // The row names the group as the receiver, not the member.
            var row = bRows.Single(r => (int)r["id"] == id);
            Assert.Equal("پیگیری تنخواه 1932", (string)row["subject"]);
            Assert.Equal("cartgroup", (string)row["receiver"]);
            Assert.Equal("مستقیم", (string)row["rcvType"]);
            Assert.True((bool)row["isNew"]);
            // The unreadinboxworks header equals the number of new rows in the unread list.
            int unread = Header(bInbox, "unreadinboxworks");
            Assert.Equal(bRows.Count(r => (bool)r["isNew"]), unread);
            Assert.Contains((await InboxAsync(c)).Item2, r => (int)r["id"] == id);

            // Viewing it reads it: the attachment is there, and the unread count drops.
            var activity = await OkAsync(HttpMethod.Get, $"api/cartable/activity?workspaceId=1&activityId={id}", b);
            Assert.Equal("لطفا بررسی شود", (string)activity["content"]);
            // Three work items, matching the three members of group 19310.
            Assert.Equal(3, activity["workItems"].Count());
            var attachment = activity["attachments"].Single();
            // The prepared form comes back as a Url attachment that keeps its argument.
            Assert.Equal((int)MinoTo.WFAttachmentType.Url, (int)attachment["attachmentType"]);
            Assert.Equal("19320", (string)attachment["arguments"].Single()["aValue"]);
            // b's view above marked its work item as read, so the count is one less.
            Assert.Equal(unread - 1, (int)(await OkAsync(HttpMethod.Get, "api/cartable/stats?workspaceId=1", b))["unreadInboxWorks"]);

            // b acts on it: the sender's outbox and c's in-tray show a new operation.
            int opId = (int)await OkAsync(HttpMethod.Post, "api/cartable/operation", b, new { WorkspaceId = 1, ActivityId = id, TypeId = 3, ODesc = "انجام شد" });
            // The first operation on the activity gets number 1, and TypeId 3 shows as Done in the
            // outbox.
            Assert.Equal(1, opId);
            // For the sender's outbox, status=2 with published=true; the activity shows as newly
            // operated on, and the header counts one unread operation.
            var (_, aRows, aOutbox) = await SendAsync(HttpMethod.Get, "api/cartable/outbox?workspaceId=1&status=2&typeId=-1&priority=-1&published=true", a);
            Assert.True((bool)aRows.Single(r => (int)r["id"] == id)["isNewlyOperatedOn"]);
            Assert.Equal("Done", (string)aRows.Single(r => (int)r["id"] == id)["opType"]);
            Assert.Equal(1, Header(aOutbox, "unreadoutboxoperations"));
            // c, a fellow receiver, also gets the operation as unread.
            Assert.Equal(1, (int)(await OkAsync(HttpMethod.Get, "api/cartable/stats?workspaceId=1", c))["unreadInboxOperations"]);
            // Viewing the activity reads the operation for a, so a's unread count drops to 0.
            var seen = await OkAsync(HttpMethod.Get, $"api/cartable/activity?workspaceId=1&activityId={id}", a);
            Assert.Equal("انجام شد", (string)seen["operations"].Single()["oDesc"]);
            Assert.Equal(0, (int)(await OkAsync(HttpMethod.Get, "api/cartable/stats?workspaceId=1", a))["unreadOutboxOperations"]);

            // b files it in a new folder of b's.
            int folderId = (int)await OkAsync(HttpMethod.Post, "api/cartable/folder", b, new { WorkspaceId = 1, Name = "پیگیری" });
            Assert.Contains((await OkAsync(HttpMethod.Get, "api/cartable/folders?workspaceId=1", b)), f => (int)f["id"] == folderId && (string)f["name"] == "پیگیری");
            // The work item id is b's, taken from the view above. Once it is moved, it is the only
            // item listed in that folder under all statuses (8).
            await OkAsync(HttpMethod.Put, "api/cartable/activityfolder", b, new { WorkspaceId = 1, ActivityId = id, WorkItemId = (int)activity["workItem"]["id"], FolderId = folderId });
            var filed = (await InboxAsync(b, 8, folderId)).Item2;
            Assert.Equal("پیگیری", (string)filed.Single()["folderName"]);

            // Archived, it leaves the in-trays and shows in the archive.
            var archived = await OkAsync(HttpMethod.Put, "api/cartable/archive", b, new { WorkspaceId = 1, ActivityId = id, Archive = true });
            // Archiving by b takes the activity out of both b's and c's in-trays and puts it in
            // b's archive.
            Assert.True((bool)archived["archived"]);
            Assert.DoesNotContain((await InboxAsync(b, 8)).Item2, r => (int)r["id"] == id);
            Assert.DoesNotContain((await InboxAsync(c, 8)).Item2, r => (int)r["id"] == id);
            Assert.Contains((await InboxAsync(b, archived: true)).Item2, r => (int)r["id"] == id);
        }

        [Fact]
        public async Task ReportRowsGoToTheCartableAsADraftListThatIsSentOnAndAnAttachedFormOpensItsReport()
        {
            var a = await _service.SignInAsync("carta", "carta");
            var b = await _service.SignInAsync("cartb", "cartb");

            // The rows of report 19401 with a minimum of 10 are saved as a list. The reply is a
            // draft activity's id, which shows as unpublished in the outbox, with the title as its
            // subject.
            int draftId = (int)await OkAsync(HttpMethod.Post, "api/cartable/listattachment", a,
                new { WorkspaceId = 1, ReportId = 19401, FpId = 1, ParamValues = new[] { "10" }, ListTitle = "Big rows", PageSize = 10 });
            var (_, drafts, _) = await SendAsync(HttpMethod.Get, "api/cartable/outbox?workspaceId=1&status=2&typeId=-1&priority=-1&published=false", a);
            Assert.Equal("Big rows", (string)drafts.Single(r => (int)r["id"] == draftId)["subject"]);

            // Posting with DraftId sends that draft, so cartb's in-tray row carries the draft's
            // id.
            await OkAsync(HttpMethod.Post, "api/cartable", a, new
            {
                DraftId = draftId, WorkspaceId = 1, TypeId = 1, Subject = "Big rows", Content = "see the list", Priority = 1,
                Receivers = new[] { new { UserId = 19302, RcvType = 0 } }
            });
            Assert.Contains((await InboxAsync(b)).Item2, r => (int)r["id"] == draftId);
            // attachmentId 1 is the list. Its fields are the report's columns, and its records are
            // arrays ordered by column.
            var list = await OkAsync(HttpMethod.Get, $"api/cartable/listattachment?workspaceId=1&activityId={draftId}&attachmentId=1", b);
            Assert.Equal("Big rows", (string)list["title"]);
            Assert.Equal(new[] { "Id", "Name", "Amount" }, list["fields"].Select(f => (string)f["name"]));
            // Pen (12.5) and Ink (40) reach the minimum of 10; Pad (3) does not.
            Assert.Equal(new[] { "Pen", "Ink" }, list["records"].Select(r => (string)r[1]));
            // Amounts come back as text and are parsed with the invariant culture, so the decimal
            // point is read the same way on any machine.
            Assert.Equal(12.5, double.Parse((string)list["records"][0][2], System.Globalization.CultureInfo.InvariantCulture));
            var c = await _service.SignInAsync("cartc", "cartc");
            // cartc is neither the sender nor a receiver of this activity, so reading its list is
            // forbidden.
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Get, $"api/cartable/listattachment?workspaceId=1&activityId={draftId}&attachmentId=1", c)).Item1);
            // A minimum of 1000 matches no row, so no list is made and the reply is the message
            // asserted below.
            var (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable/listattachment", a,
                new { WorkspaceId = 1, ReportId = 19401, FpId = 1, ParamValues = new[] { "1000" }, ListTitle = "None", PageSize = 10 });
            Assert.Equal("لیست نهایی اطلاعات خالی است.", (string)json);

            // The form attachment carries report 19402, the imprest form's report, with the
            // imprest id as its one parameter value.
            var form = await OkAsync(HttpMethod.Get, "api/cartable/prepareform?workspaceId=1&sysId=3&formId=17&fpId=1&entityNo=1932", a);
            int id = (int)await OkAsync(HttpMethod.Post, "api/cartable", a, NewActivity("form", new object[] { new { UserId = 19302, RcvType = 0 } }, new[] { form }));
            var info = await OkAsync(HttpMethod.Get, $"api/cartable/repparams?workspaceId=1&activityId={id}&attachmentId=1", b);
            Assert.Equal(19402, (int)info["reportId"]);
            Assert.Equal(new[] { "19320" }, info["paramValues"].Select(v => (string)v));
            (status, json, _) = await SendAsync(HttpMethod.Get, $"api/cartable/repparams?workspaceId=1&activityId={draftId}&attachmentId=1", b);
            // The draft's attachment is a list, not a report, so no report is found for it.
            Assert.Equal("گزارش پیوست مورد نظر یافت نشد.", (string)json);
            var d = await _service.SignInAsync("cartd", "cartd");
            (status, json, _) = await SendAsync(HttpMethod.Get, $"api/cartable/repparams?workspaceId=1&activityId={id}&attachmentId=1", d);
            // cartd gets 403 for the form's report parameters.
            Assert.Equal(HttpStatusCode.Forbidden, status);
        }

        [Fact]
        public async Task LookUpsListTypesWithTheUsersDefaultAndUsersAndGroups()
        {
            var a = await _service.SignInAsync("carta", "carta");
            // The System type is kept out of the list, and Letter is marked as carta's default.
            var types = await OkAsync(HttpMethod.Get, "api/cartable/activityTypes?workspaceId=1", a);
            Assert.DoesNotContain(types, t => (string)t["name"] == "System");
            Assert.True((bool)types.Single(t => (string)t["name"] == "Letter")["userDefault"]);

            // After this option row for user 19301 is inserted, Reply is reported as that user's
            // default, and the list holds only Done and Reply.
            _service.Execute("Company", "INSERT INTO __Options__ (UserId, Id, OptionVal) VALUES (19301, 660, '4')");
            var ops = await OkAsync(HttpMethod.Get, "api/cartable/operationTypes?workspaceId=1", a);
            Assert.Equal(new[] { "Done", "Reply" }, ops.Select(t => (string)t["name"]));
            Assert.True((bool)ops.Single(t => (string)t["name"] == "Reply")["userDefault"]);

            // users=false lists groups only; without the flag, users are listed as well.
            var groups = await OkAsync(HttpMethod.Get, "api/cartable/usersgroups?users=false", a);
            Assert.All(groups, g => Assert.True((bool)g["isGroup"]));
            Assert.Contains(groups, g => (int)g["id"] == 19310 && (string)g["name"] == "cartgroup");
            var all = await OkAsync(HttpMethod.Get, "api/cartable/usersgroups", a);
            Assert.Contains(all, u => (int)u["id"] == 19302 && !(bool)u["isGroup"]);
        }

        [Fact]
        public async Task MistakesGetTheCodesOwnErrors()
        {
            var a = await _service.SignInAsync("carta", "carta");
            var b = await _service.SignInAsync("cartb", "cartb");
            var d = await _service.SignInAsync("cartd", "cartd");

            // No rights, no direct receiver, no subject.
            var (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable", d, NewActivity("x", new object[] { new { UserId = 19301, RcvType = 0 } }));
            // cartd, which has no cartable rights, may not send.
            Assert.Equal(HttpStatusCode.Forbidden, status);
            (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable", a, NewActivity("x", new object[] { new { UserId = 19302, RcvType = 1 } }));
            // RcvType 1 is a copy. A send with only copy receivers is a 400 that carries the
            // message shown.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("حداقل یک گیرنده مستقیم را مشخص کنید.", (string)json);
            (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable", a, NewActivity("  ", new object[] { new { UserId = 19302, RcvType = 0 } }));
            // A subject made of spaces counts as empty.
            Assert.Equal("لطفا موضوع را وارد کنید.", (string)json);

            // A copy (CC) receiver gets it too; someone who neither sent nor received it sees nothing.
            int id = (int)await OkAsync(HttpMethod.Post, "api/cartable", a,
                NewActivity("copy", new object[] { new { UserId = 19302, RcvType = 0 }, new { UserId = 19303, RcvType = 1 } }));
            var c = await _service.SignInAsync("cartc", "cartc");
            // cartc, the copy receiver, has the activity in its all-status in-tray, with itself
            // named in ccReceivers.
            Assert.Contains((await InboxAsync(c, 8)).Item2, r => (int)r["id"] == id && (string)r["ccReceivers"] == "cartc");
            (status, json, _) = await SendAsync(HttpMethod.Get, $"api/cartable/activity?workspaceId=1&activityId={id}", d);
            // For cartd, which neither sent nor received the activity, the view answers 204 with
            // no body, so json is null.
            Assert.Equal(HttpStatusCode.NoContent, status);
            (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable/operation", d, new { WorkspaceId = 1, ActivityId = id, TypeId = 3 });
            // cartd may not add an operation to it either.
            Assert.Equal(HttpStatusCode.Forbidden, status);

            // An operation whose type needs a description; a private one is seen by its author only.
            (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable/operation", b, new { WorkspaceId = 1, ActivityId = id, TypeId = 4, ODesc = " " });
            // Type 4 needs a description, and a single space counts as none.
            Assert.Equal("لطفا شرح اقدام را وارد کنید.", (string)json);
            await OkAsync(HttpMethod.Post, "api/cartable/operation", b, new { WorkspaceId = 1, ActivityId = id, TypeId = 4, ODesc = "note", IsPrivate = true });
            // b's private operation is hidden from the sender a but shown to b.
            Assert.Empty((await OkAsync(HttpMethod.Get, $"api/cartable/activity?workspaceId=1&activityId={id}", a))["operations"]);
            Assert.Single((await OkAsync(HttpMethod.Get, $"api/cartable/activity?workspaceId=1&activityId={id}", b))["operations"]);

            // Folders: a name is needed, and only one's own folder and work item can be used.
            (status, json, _) = await SendAsync(HttpMethod.Post, "api/cartable/folder", a, new { WorkspaceId = 1, Name = "" });
            // An empty folder name is refused.
            Assert.Equal("لطفا نام پوشه را وارد کنید.", (string)json);
            int aFolder = (int)await OkAsync(HttpMethod.Post, "api/cartable/folder", a, new { WorkspaceId = 1, Name = "mine" });
            (status, json, _) = await SendAsync(HttpMethod.Put, "api/cartable/activityfolder", b, new { WorkspaceId = 1, ActivityId = id, WorkItemId = 1, FolderId = aFolder });
            // b cannot use a's folder, because it is not found among b's folders.
            Assert.Equal("پوشه مورد نظر یافت نشد.", (string)json);
            (status, json, _) = await SendAsync(HttpMethod.Put, "api/cartable/activityfolder", a, new { WorkspaceId = 1, ActivityId = id, WorkItemId = 1, FolderId = aFolder });
            // a owns the folder, but work item 1 of this activity is not in a's cartable.
            Assert.Equal("کار مورد نظر در کارتابل کاربر جاری یافت نشد.", (string)json);

            // Archiving someone else's work item.
            (status, json, _) = await SendAsync(HttpMethod.Put, "api/cartable/archive", d, new { WorkspaceId = 1, ActivityId = id, Archive = true });
            // cartd cannot archive an activity on which it has no work item.
            Assert.Equal(HttpStatusCode.Forbidden, status);
            (status, json, _) = await SendAsync(HttpMethod.Get, "api/cartable/prepareform?workspaceId=1&sysId=3&formId=17&fpId=1&entityNo=999", a);
            // No imprest has the number 999, so preparing its form is a 400.
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }
    }
}
