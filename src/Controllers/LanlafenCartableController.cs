/*
 * Exposes the cartable HTTP API: creating work items and operations, listing inbox and outbox,
 * managing folders, preparing and reading attachments, and archiving. Most actions first read the
 * caller's numeric id from the LanlafenUserId claim and then ask the system data layer for one or
 * more rights through SEC_GetRight, turning a false answer into a 403 with a message. Work then
 * goes to the workspace data layer, whose calls mostly return a pair of result (Item1) and error
 * text (Item2); non-empty error text becomes a 400 and otherwise Item1 is returned as the body.
 * The inbox and outbox listings make a second call for unread counters and send them as response
 * headers.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MinoTo;
using System.Linq;
using System.Collections.Generic;
using System.Security.Claims;
using MinoTo.Extension;
using System.Dynamic;
using LanlafenCodePageServices;
using BaseServices.Enums;
using BaseServices.Repository.Contract;

namespace BaseServices.Controllers
{
    /// <summary>
    /// Action routes combine with the api/cartable prefix, so Post answers at api/cartable itself
    /// and the other actions at api/cartable/ followed by their segment; Produces fixes the
    /// response content type to JSON.
    /// </summary>
    [Produces("application/json")]
    [Route("api/cartable")]
    public class LanlafenCartableController : Controller
    {
        /// <summary>
        /// Workspace-scoped data access that performs the actual cartable reads and writes; each
        /// action inspects its reply through Item1 and Item2, or through a plain string for the
        /// folder move.
        /// </summary>
        protected readonly WSDataAccessLayer _wSDataAccessLayer;
        /// <summary>
        /// System data access that answers permission questions through SEC_GetRight by subsystem,
        /// form, right position and user, and also supplies the user and group lists.
        /// </summary>
        protected readonly ISysDataAccessLayer _sysDataAccessLayer;
        public LanlafenCartableController(WSDataAccessLayer wSDataAccessLayer, ISysDataAccessLayer sysDataAccessLayer)
        {
            _wSDataAccessLayer = wSDataAccessLayer;
            _sysDataAccessLayer = sysDataAccessLayer;
        }

        #region POST


        /// <summary>
        /// برای ارسال کار جدید به کارتابل همراه با فرم ها، مدارک، گزارش ها و لیست های پیوست آن استفاده می شود
        /// </summary>
        [HttpPost]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(Int32))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> Post([FromBody]WFActivityNewModel newActivity)
        {
            // The caller's id comes from the LanlafenUserId claim of the authenticated principal.
            // The claim must exist and hold an integer: otherwise reading Value or int.Parse
            // throws before any permission check runs. Nearly every action below opens with this
            // same lookup.
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            //کنترل دسترسی ها در جاها و سطح مختلف
            //دسترسی ایجاد کار
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, ACC_FORM.Cartable_to_do, AccessRightPos.Ejra, nLanlafenUserId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد کار است.");
            //دسترسی ارجاع
            if (newActivity.RefId != 0 && !_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, ACC_FORM.Cartable_ref, AccessRightPos.Secret, nLanlafenUserId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی ارجاع کار است.");
            //دسترسی ارجاع محرمانه
            if (newActivity.Secret && !_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, ACC_FORM.Cartable_ref, AccessRightPos.SecretRef, nLanlafenUserId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد کار محرمانه است.");
            //ضمیمه ها
            if (newActivity.AttachedForms != null)
            {
                // Each attachment adds a right check chosen by its type, and a null AttachedForms
                // list skips the loop. All checks run in order and the first missing right returns
                // 403, so CreateNewActivity is reached only when every applicable right is held.
                foreach (WFAttachment attachment in newActivity.AttachedForms)
                {
                    // Form, document and report attachments share the SendSekke position on the
                    // to-do form, while lists need SendSecret. An attachment type with no case
                    // here adds no check. Several attachments of one type repeat the same
                    // permission query.
                    switch (attachment.AttachmentType)
                    {
                        case WFAttachmentType.Form:
                        case WFAttachmentType.Document:
                        case WFAttachmentType.Report:
                            //دسترسی ارسال برای فرم و مدرک
                            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, ACC_FORM.Cartable_to_do, AccessRightPos.SendSekke, nLanlafenUserId))
                                return StatusCode(403, "کاربر جاری فاقد دسترسی ارسال فرم به کارتابل است.");
                            break;
                        case WFAttachmentType.List:
                            //دسترسی ارسال برای گزارش(لیست)
                            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, ACC_FORM.Cartable_to_do, AccessRightPos.SendSecret, nLanlafenUserId))
                                return StatusCode(403, "کاربر جاری فاقد دسترسی ارسال لیست به کارتابل است.");
                            break;
                    }
                }
            }
            // The work item is created with the caller's id. Item1 becomes the 200 body, declared
            // as an Int32, and Item2 carries any error text.
            var res = await _wSDataAccessLayer.CreateNewActivity(newActivity, nLanlafenUserId);
            // A null or empty Item2 means success; any other text is sent back unchanged as the
            // 400 body.
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        /// <summary>
        /// برای ارسال اقدام به کارتابل استفاده می شود
        /// </summary>
        [HttpPost("operation")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(Int32))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> PostOperation([FromBody]WFOperationNewModel newOperation)
        {
            // Same claim lookup as Post. The two checks that follow gate every operation on Ejra
            // for the referral form and, only for IsPrivate requests, also on SendRef; a
            // non-private request skips the second query.
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            //کنترل دسترسی ها در جاها و سطح مختلف
            //دسترسی ایجاد اقدام
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, ACC_FORM.Cartable_ref, AccessRightPos.Ejra, nLanlafenUserId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد اقدام است.");
            //دسترسی ایجاد اقدام خصوصی
            if (newOperation.IsPrivate && !_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, ACC_FORM.Cartable_ref, AccessRightPos.SendRef, nLanlafenUserId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد اقدام خصوصی است.");

            // Reached only after both checks pass. The result pair is handled exactly as in Post.
            var res = await _wSDataAccessLayer.CreateNewOperation(newOperation, nLanlafenUserId);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }
        #endregion POST

        #region GET

        /// <summary>
        /// لیست کلیه کارهایی که برای مخاطب اصلی کار یا هر یک از گیرندگان اقدام ارسال شده یا برمیگردد و به عبارت ساده تر کارهایی که کاربر جاری بایستی انجام دهد:
        ///پارامتر status به شرح زیر است
        ///- برای عدم فیلتر کردن وضعیت 0
        ///- کار در حال انجام 1
        ///- کار اقدام شده 2
        ///- کار ارسال ناقص 8
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("inbox")]
        [ProducesResponseType(200, Type = typeof(WFInboxQueryResponseModel[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> GetInbox(
        int workspaceId,
        WFInboxQueryStatusType status,
        int typeId,
        int folderId,
        bool archived,
        string searchTerm,
        int priority,
        bool checkStart,
        DateTime startDate,
        bool checkEnd,
        DateTime endDate,
        int startFrom = 0,
        int pageSize = 500)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The archived flag selects which form's View right is required: the archive form for
            // archived listings, the to-do form otherwise. The 403 message names the matching
            // area.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, archived ? ACC_FORM.Cartable_archive : ACC_FORM.Cartable_to_do, AccessRightPos.View, nLanlafenUserId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی " + (archived ? "بایگانی" : "کارتابل") + " است.");
            }

            // For archived listings the status is forced to Archived, so any status the client
            // sent is discarded. Example: archived=true with status=1 (in progress) becomes an
            // Archived query, while archived=false with status=0 keeps 0, meaning no status
            // filter.
            if (archived )
            {
                status = WFInboxQueryStatusType.Archived;
            }

            // All filters pass through unchanged. The checkStart and checkEnd flags travel
            // alongside the dates because an unbound DateTime parameter still holds
            // default(DateTime) and cannot signal absence. Paging defaults to offset 0 and 500
            // rows when the query string omits them.
            var res = await _wSDataAccessLayer.GetWFInboxQueryResults(workspaceId, nLanlafenUserId, status, typeId, folderId, archived, searchTerm, priority, checkStart, startDate, checkEnd, endDate, startFrom, pageSize);
            // If the listing fails its error is returned at once, and the stats call below is
            // never made.
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
            {
                // The unread counters are fetched only after a successful listing. If this second
                // call fails, the loaded rows are discarded and the stats error becomes the 400
                // body.
                var notificationStats = await _wSDataAccessLayer.GetWFNotificationStats(workspaceId, nLanlafenUserId);
                if (!string.IsNullOrEmpty(notificationStats.Item2))
                    return BadRequest(notificationStats.Item2);
                else
                {
                    // The counters travel as headers rather than in the body, so the body stays a
                    // plain array of inbox rows. Each value is serialised with JsonConvert so the
                    // client can parse it back as JSON.
                    HttpContext.Response.Headers.Add("unreadinboxworks", JsonConvert.SerializeObject(notificationStats.Item1.UnreadInboxWorks));
                    HttpContext.Response.Headers.Add("unreadinboxoperations", JsonConvert.SerializeObject(notificationStats.Item1.UnreadInboxOperations));
                    HttpContext.Response.Headers.Add("unreadoutboxoperations", JsonConvert.SerializeObject(notificationStats.Item1.UnreadOutboxOperations));
                }
                // The inbox rows become the 200 body, alongside the three counter headers.
                return new ObjectResult(res.Item1);
            }
        }

        /// <summary>
        /// لیست کلیه کارهایی که توسط پیش خوان و به اسم او ارسال شده است چه کار هایی که خودش مخاطب اصلی آن است و چه کارهایی که به دست همکار ارسال شده است
        ///پارامترهای اختیاری status  به شرح زیر است
        ///- برای عدم فیلتر کردن وضعیت 0
        ///- کار در حال انجام 1
        ///- کار اقدام شده 2
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("outbox")]
        [ProducesResponseType(200, Type = typeof(WFOutboxQueryResponseModel[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> GetOutbox(
        int workspaceId,
        WFOutboxQueryStatusType status,
        int typeId,
        bool archived,
        string searchTerm,
        int priority,
        bool published,
        bool checkStart,
        DateTime startDate,
        bool checkEnd,
        DateTime endDate,
        int startFrom = 0,
        int pageSize = 500)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // As in GetInbox, View on the archive or to-do form is required depending on archived.
            // The outbox adds a published filter and has no folder filter.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, archived ? ACC_FORM.Cartable_archive : ACC_FORM.Cartable_to_do, AccessRightPos.View, nLanlafenUserId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی " + (archived ? "بایگانی" : "کارتابل") + " است.");
            }

            if (archived)
            {
                // Archived overrides the requested outbox status, just as it does for the inbox.
                status = WFOutboxQueryStatusType.Archived;
            }

            // Same paging defaults and date-flag pairing as the inbox query, with published passed
            // through as its own filter.
            var res = await _wSDataAccessLayer.GetWFOutboxQueryResults(workspaceId, nLanlafenUserId, status, typeId, archived, searchTerm, priority, published, checkStart, startDate, checkEnd, endDate, startFrom, pageSize);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
            {
                // These are the same three counters the inbox sends, fetched for the same
                // workspace and user, so either listing also delivers all three unread counts. A
                // failure here discards the already-loaded outbox rows.
                var notificationStats = await _wSDataAccessLayer.GetWFNotificationStats(workspaceId, nLanlafenUserId);
                if (!string.IsNullOrEmpty(notificationStats.Item2))
                    return BadRequest(notificationStats.Item2);
                else
                {
                    HttpContext.Response.Headers.Add("unreadinboxworks", JsonConvert.SerializeObject(notificationStats.Item1.UnreadInboxWorks));
                    HttpContext.Response.Headers.Add("unreadinboxoperations", JsonConvert.SerializeObject(notificationStats.Item1.UnreadInboxOperations));
                    HttpContext.Response.Headers.Add("unreadoutboxoperations", JsonConvert.SerializeObject(notificationStats.Item1.UnreadOutboxOperations));
                }
                return new ObjectResult(res.Item1);
            }
        }


        /// <summary>
        /// دریافت لیست همه انواع و نوع های بدون زیرمجموعه کار
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("activityTypes")]
        [ProducesResponseType(200, Type = typeof(WFActivityType[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> GetWFActivityTypes(int workspaceId)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // No SEC_GetRight check precedes this call. Any authenticated caller gets the types
            // for the given workspace, with their id passed along.
            var res = await _wSDataAccessLayer.GetWFActivityTypes(workspaceId, nLanlafenUserId);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        /// <summary>
        /// دریافت لیست همه انواع و نوع های بدون زیرمجموعه اقدامات
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("operationTypes")]
        [ProducesResponseType(200, Type = typeof(WFOperationType[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> GetWFOperationTypes(int workspaceId)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Same pattern as the activity types, applied to operation types.
            var res = await _wSDataAccessLayer.GetWFOperationTypes(workspaceId, nLanlafenUserId);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        /// <summary>
        /// دریافت لیست پوشه های کار کاربر جاری به منظور نمایش در منوی جابجا کردن
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("folders")]
        [ProducesResponseType(200, Type = typeof(WFFolder[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> GetWFFolders(int workspaceId)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Folders are requested for the workspace with the caller's id passed along. No
            // permission check precedes the call.
            var res = await _wSDataAccessLayer.GetWFFolders(workspaceId, nLanlafenUserId);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        /// <summary>
        /// ایجاد پوشه جدید
        /// </summary>
        [HttpPost("folder")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(Int32))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> NewFolder([FromBody]NewWFFolderModel newFolderInfo)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Creating a folder needs Ejra on the folder form. Only WorkspaceId and Name are taken
            // from the body; the owner is the claim's user, not anything the client sends.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, ACC_FORM.Cartable_folder, AccessRightPos.Ejra, nLanlafenUserId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد پوشه است.");

            // Item1, the value returned for the new folder, becomes the 200 body, declared as an
            // Int32.
            var res = await _wSDataAccessLayer.CreateNewFolder(newFolderInfo.WorkspaceId, newFolderInfo.Name, nLanlafenUserId);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        /// <summary>
        /// قراردادن کار در یک پوشه کار کاربر جاری
        /// ارسال شناسه پوشه صفر به منزله خارج کردن فعالیت از درون پوشه است در واقع برگردن به صندوق ورودی
        /// </summary>
        [HttpPut("activityfolder")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> ChangeWFWorkItemFolder([FromBody]WFSetWorkItemFolder model)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // This data-layer call reports only an error string, where null or empty means the
            // move succeeded. Both ActivityId and WorkItemId are forwarded, and no SEC_GetRight
            // check precedes the move.
            var res = await _wSDataAccessLayer.ChangeWFWorkItemFolder(model.WorkspaceId, model.ActivityId, model.WorkItemId, model.FolderId, nLanlafenUserId);
            if (!string.IsNullOrEmpty(res))
                return BadRequest(res);

            // Success carries no body here, unlike the other actions, which return their Item1.
            return Ok();
        }

        /// <summary>
        /// دریافت اطلاعات کار
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("activity")]
        [ProducesResponseType(200, Type = typeof(WFActivity))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> GetWFActivity(int workspaceId, int activityId)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Note the argument order: workspace, then user, then activity. The same call is
            // reused by the attachment actions below as a visibility check.
            var res = await _wSDataAccessLayer.GetWFActivity(workspaceId, nLanlafenUserId, activityId);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        /// <summary>
        /// دریافت اطلاعات کاربر گروها و سازمان بر حسب نیاز
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("usersgroups")]
        [ProducesResponseType(200, Type = typeof(LanlafenUserGroup[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> GetUsersAndGroupsAsync(bool users = true, bool groups = true)
        {
            // Does not read the user claim. The two query flags, both true by default, choose
            // whether users, groups or both are loaded.
            var res = await _sysDataAccessLayer.GetUsersAndGroupsAsync(users, groups);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        /// <summary>
        /// دریافت آمار کارها و اقدامات خوانده نشده کاربر جاری
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("stats")]
        [ProducesResponseType(200, Type = typeof(WFNotificationStats))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> GetWFNotificationStats(int workspaceId)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Returns as the body the same counters that the inbox and outbox send in headers.
            var res = await _wSDataAccessLayer.GetWFNotificationStats(workspaceId, nLanlafenUserId);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        /// <summary>
        /// آماده سازی آبجکت پیوست یک فرم موجود برای ارسال به کارتابل
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("prepareform")]
        [ProducesResponseType(200, Type = typeof(WFAttachment))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> PrepareFormWFAttachmentRecord(int workspaceId, int sysId, int formId, int fpId, string entityNo)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The caller supplies the subsystem and form as raw integers, which are cast straight
            // to the enums. The cast itself accepts any integer, and View is then looked up for
            // whatever pair results.
            if (!_sysDataAccessLayer.SEC_GetRight((SubSystems)sysId, (ACC_FORM)formId, AccessRightPos.View, nLanlafenUserId))
                return StatusCode(403, "کاربر جاری دسترسی مشاهدهٔ فرم مورد نظر را ندارد.");

            // fpId and entityNo are passed through untouched. The result is a WFAttachment, the
            // same type that Post iterates in AttachedForms.
            var res = await _wSDataAccessLayer.PrepareFormWFAttachmentRecord(workspaceId, nLanlafenUserId, sysId, formId, fpId, entityNo);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        /// <summary>
        /// اطلاعات مورد نیاز برای مشاهده لیست
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("listattachment")]
        [ProducesResponseType(200, Type = typeof(WFKeyValueStoreData))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> GetKeyValueStoreData(int workspaceId, int activityId, int attachmentId)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Step one of three: the activity is loaded only to tie the request to the caller.
            // Error text gives a 400, and a null result with no error gives a 403.
            var activity = await _wSDataAccessLayer.GetWFActivity(workspaceId, nLanlafenUserId, activityId);
            if (!string.IsNullOrEmpty(activity.Item2))
                return BadRequest(activity.Item2);
            if (activity.Item1 == null)
                return StatusCode(403, "کاربر جاری دسترسی مشاهدهٔ کار مورد نظر را ندارد.");

            // Step two loads the stored list data. This call takes no user id, so the per-user
            // check above is what links the data to the caller.
            var res = await _wSDataAccessLayer.GetKeyValueStoreData(workspaceId, activityId, attachmentId);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            // Step three: the stored attachment names its own subsystem and form, and the caller
            // must also hold View on that form. The data has to be fetched first because these ids
            // come from it.
            if (!_sysDataAccessLayer.SEC_GetRight((SubSystems)res.Item1.Attachment.SysId, (ACC_FORM)res.Item1.Attachment.FormId, AccessRightPos.View, nLanlafenUserId))
                return StatusCode(403, "کاربر جاری دسترسی مشاهدهٔ فرم مورد نیاز برای مشاهده لیست را ندارد.");
            return new ObjectResult(res.Item1);
        }


        /// <summary>
        /// ارسال سطرهای انتخاب شده گزارش به کارتابل
        /// قالب دستی ارسال
        /// {
        ///     "activityId":3,
        ///     "attachmentId":33,
        ///     "entityNo":"Grd_DateTimeFilterMaster",
        ///     "dataParams":[
        ///     [{"ParameterId":3,"FieldName":"F1013","FieldValue":"103"},
        ///     {"ParameterId":4,"FieldName":"F1014","FieldValue":"مقدار نمونه"}],
        ///     [{"ParameterId":16,"FieldName":"F6002","FieldValue":"مقدار نمونه"},{"ParameterId":17,"FieldName":"F6005","FieldValue":"بله"}]
        ///         ]
        /// }
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("listattachment")]
        [ProducesResponseType(200, Type = typeof(int))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> SendSelectedRowsToCartable([FromBody]SendListToCartableParams dataRetrievalParams)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Uses the same right as a List attachment in Post, namely SendSecret on the to-do
            // form.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, ACC_FORM.Cartable_to_do, AccessRightPos.SendSecret, nLanlafenUserId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی ارسال لیست به کارتابل است.");

            // The selected rows and the caller's id go to the data layer together. Item1 becomes
            // the 200 body and any Item2 text becomes a 400.
            var res = await _wSDataAccessLayer.SendSelectedRowsToCartable(dataRetrievalParams, nLanlafenUserId);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        /// <summary>
        /// دریافت پارامترهای گزارشی یک پیوست گزارشی
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("repparams")]
        [ProducesResponseType(200, Type = typeof(CartableUserReportInfo))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> GetReportAttachmentArguments(int workspaceId, int activityId, int attachmentId)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Same visibility gate as the list attachment read: error text gives a 400, and a null
            // activity gives a 403.
            var activity = await _wSDataAccessLayer.GetWFActivity(workspaceId, nLanlafenUserId, activityId);
            if (!string.IsNullOrEmpty(activity.Item2))
                return BadRequest(activity.Item2);
            if (activity.Item1 == null)
                return StatusCode(403, "کاربر جاری دسترسی مشاهدهٔ کار مورد نظر را ندارد.");

            // Once the activity passes the gate, the report arguments are loaded by workspace,
            // activity and attachment without a user id.
            var res = await _wSDataAccessLayer.GetReportAttachmentArguments(workspaceId, activityId, attachmentId);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            else
                return new ObjectResult(res.Item1);
        }

        #region Archive
        /// <summary>
        /// بایگانی کار یا برگشت آن از بایگانی
        /// </summary>
        [HttpPut]
        [Authorize]
        [Route("archive")]
        [ProducesResponseType(200, Type = typeof(WFActivity))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Cartable API" })]
        public async Task<IActionResult> ArchiveWFActivity([FromBody]WFArchiveActivityModel model)
        {
            int nLanlafenUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The form checked depends on direction: archiving needs RefactorSecret on the to-do
            // form, and restoring needs it on the archive form. Example: Archive=true checks the
            // to-do form and reports the missing archive right, while Archive=false checks the
            // archive form and reports the missing restore right.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Cartable, model.Archive ? ACC_FORM.Cartable_to_do : ACC_FORM.Cartable_archive, AccessRightPos.RefactorSecret, nLanlafenUserId))
                return StatusCode(403, model.Archive ? "کاربر جاری دسترسی بایگانی کار را ندارد." : "کاربر جاری دسترسی برگشت از بایگانی کار را ندارد.");

            // One data-layer method handles both directions, driven by model.Archive, with the
            // caller's id between the activity id and the flag.
            var res = await _wSDataAccessLayer.ArchiveWFActivity(model.WorkspaceId, model.ActivityId, nLanlafenUserId, model.Archive);
            if (!string.IsNullOrEmpty(res.Item2))
                return BadRequest(res.Item2);
            // Item1 is returned as the body, declared as a WFActivity.
            return new ObjectResult(res.Item1);
        }
        #endregion Archive
        #endregion GET
    }
}
