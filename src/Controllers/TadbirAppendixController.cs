using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MinoTo;
using BaseServices.Enums;
using BaseServices.Repository.Contract;
using Swashbuckle.AspNetCore.Annotations;

namespace BaseServices.Controllers
{
    /// <summary>
    /// Every action reads the caller's id from the "TadbirUserId" claim and checks a right on the
    /// accounting appendices form before calling the data layer. The right letter decides the
    /// operation.
    /// </summary>
    [Produces("application/json")]
    [Route("api/appendices")]
    public class TadbirAppendixController : Controller
    {
        #region ctor

        public TadbirAppendixController(ISysDataAccessLayer sysDataAccessLayer, WSDataAccessLayer wSDataAccessLayer)
        {
            _sysDataAccessLayer = sysDataAccessLayer;
            _wSDataAccessLayer = wSDataAccessLayer;
        }

        #endregion ctor

        private readonly ISysDataAccessLayer _sysDataAccessLayer;
        private readonly WSDataAccessLayer _wSDataAccessLayer;
        #region REST Services

        /// <summary>
        /// فهرست فایلهای پیوست شده بازاء یک سند مالی
        /// رجوع شود به تعاریف پشت برگه پرسش در ناحیه ارسال مجوز و به فایل راهنمای اینترنتی درخصوص جداول پشتیبان
        /// فقط آئتمهایی که در جدول پشتیبان فرم «سطرهای فایلهای پیوست شده» وجود دارند برگردانده میشوند
        /// فقط اقلامی که در پشتیبان فرم مورد بحث مجوز «دیدن» دارند برگردانده میشوند
        /// سیستم و فرم و تکنای سند و پاره سند و فرم و کلید رکورد و پاره کلید سند و فایل خاص
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <param name="sysId"></param>
        /// <param name="formId"></param>
        /// <param name="subFormId"></param>
        /// <param name="entityId"></param>
        /// <param name="entityFPId"></param>
        /// <returns>آرایه ای دوبعدی که منبع هر ردیف نام فایل است و ستونها به ترتیب زیر می باشند:
        /// نام فایل
        /// عنوان فایل
        /// توضیح فایل
        /// شماره رکورد
        /// حجم فایل - بایتها
        /// امتداد فایل
        /// توسط - کاربر
        /// درتاریخ
        /// </returns>
        [HttpGet]
        [Authorize]
        [SwaggerOperation(Tags = new string[] { "Appendix API" })]
        [ProducesResponseType(200, Type = typeof(string[][]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        public IActionResult Get(int workspaceId, int sysId, int formId, int subFormId, int entityId, int entityFPId)
        {
            int currentUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            // Listing needs the read right (R). A denied caller gets 403 with a message, and the
            // data layer is not called.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Accounting, ACC_FORM.BinAppendices_F, AccessRightPos.R, currentUserId))
            {
                return StatusCode(StatusCodes.Status403Forbidden, "کاربر جاری فاقد دسترسی مشاهده فرم «فایهای پیوست شده» در سیستم حسابداری است.");
            }

            string[][] result = _wSDataAccessLayer.GetBinAppendices(workspaceId, sysId, formId, subFormId, entityId, entityFPId, -1, out string message);
            // Only a null result counts as failure and returns the message as 400. An empty array
            // is still a 200.
            return (null == result) ? BadRequest(message) : new ObjectResult(result);
        }

        /// <summary>
        /// This uses the same filter and the same read-right check as the plain listing. Rows come
        /// back as typed models instead of string arrays, and the current user id is passed on.
        /// </summary>
        [HttpGet]
        [Route("structured")]
        [Authorize]
        [SwaggerOperation(Tags = new string[] { "Appendix API" })]
        [ProducesResponseType(200, Type = typeof(IEnumerable<BinAppendicesQueryResponseModel>))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        public IActionResult GetBinAppendicesStructured(int workspaceId, int sysId, int formId, int subFormId, int entityId, int entityFPId)
        {
            int currentUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Accounting, ACC_FORM.BinAppendices_F, AccessRightPos.R, currentUserId))
            {
                return StatusCode(StatusCodes.Status403Forbidden, "کاربر جاری فاقد دسترسی مشاهده فرم «فایهای پیوست شده» در سیستم حسابداری است.");
            }

            BinAppendicesQueryResponseModel[] result = _wSDataAccessLayer.GetBinAppendicesStructured(workspaceId, sysId, formId, subFormId, entityId, entityFPId, currentUserId, out string message);
            // Null means failure with the message as 400. An empty array is still a 200.
            return (null == result) ? BadRequest(message) : new ObjectResult(result);
        }



        /// <summary>
        /// افزودن فایلهای پیوست شده به یک سند مالی
        /// فایلها و سایر مقادیر از بدنه فرم درخواست خوانده می شوند
        /// فقط کاربرانی که در فرم «فایلهای پیوست شده» مجوز «ایجاد» دارند می توانند فایل اضافه کنند
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Authorize]
        [SwaggerOperation(Tags = new string[] { "Appendix API" })]
        [ProducesResponseType(200, Type = typeof(int))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        public IActionResult Post()
        {
            // Every exception in the upload path becomes a 400 whose body is the exception text.
            // This includes int.Parse failing on a non-numeric form field.
            try
            {
                int currentUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
                // The create right (C) is checked before Request.Form is read. A denied caller
                // gets 403 before any form field is looked at.
                if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Accounting, ACC_FORM.BinAppendices_F, AccessRightPos.C, currentUserId))
                {
                    return StatusCode(StatusCodes.Status403Forbidden, "کاربر جاری فاقد دسترسی ایجاد در فرم «فایهای پیوست شده» در سیستم حسابداری است.");
                }

                Microsoft.Extensions.Primitives.StringValues sv;
                // Zero stands for "not supplied". Only workspaceId and sysId are then required to
                // be non-zero.
                int workspaceId = 0;
                int sysId = 0;
                int formId = 0;
                int subFormId = 0;
                int entityId = 0;
                int entityFPId = 0;
                string name = null;

                if (Request.Form.TryGetValue("workspaceId", out sv))
                {
                    // Only the first value is used if the field is repeated in the form.
                    workspaceId = int.Parse(sv[0]);
                }

                // A missing field and an explicit 0 are rejected alike.
                if (workspaceId == 0)
                {
                    return BadRequest("workspaceId == 0");
                }

                if (Request.Form.TryGetValue("sysId", out sv))
                {
                    sysId = int.Parse(sv[0]);
                }

                if (sysId == 0)
                {
                    return BadRequest("sysId == 0");
                }

                // formId, subFormId, entityId and entityFPId stay 0 when absent and are passed on
                // without a check here.
                if (Request.Form.TryGetValue("formId", out sv))
                {
                    formId = int.Parse(sv[0]);
                }
                if (Request.Form.TryGetValue("subFormId", out sv))
                {
                    subFormId = int.Parse(sv[0]);
                }

                if (Request.Form.TryGetValue("entityId", out sv))
                {
                    entityId = int.Parse(sv[0]);
                }

                if (Request.Form.TryGetValue("entityFPId", out sv))
                {
                    entityFPId = int.Parse(sv[0]);
                }
                if (Request.Form.TryGetValue("name", out sv))
                {
                    // StringValues.ToString joins repeated values with commas, so a name sent
                    // twice arrives as "a,b". When the field is absent, name stays null.
                    name = sv.ToString();
                }

                // All files in the request go to the data layer together. No file is filtered or
                // checked at this level.
                int result = _wSDataAccessLayer.NewBinAppendices(workspaceId, sysId, formId, subFormId, entityId, entityFPId, currentUserId, name, Request.Form.Files, out string message);
                // Zero from the data layer means failure. Any other value is sent back as the 200
                // body.
                return (result == 0) ? BadRequest(message) : new ObjectResult(result);
            }
            catch (Exception t)
            {
                return BadRequest(t.ToString());
            }
        }


        /// <summary>
        /// به روز رسانی عنوان و توضیح یک فایل پیوست شده به یک سند مالی
        /// رجوع شود به تعاریف پشت برگه پرسش در ناحیه دریافت مجوز و به فایل راهنمای اینترنتی درخصوص جداول پشتیبان
        /// فقط آئتمهایی که در جدول پشتیبان فرم «سطرهای فایلهای پیوست شده» وجود دارند اصلاح می شوند
        /// فقط اقلامی که در پشتیبان فرم مورد بحث مجوز «اصلاح» دارند اصلاح می شوند
        /// سیستم و فرم و تکنای سند و پاره سند و فرم و کلید رکورد و پاره کلید سند و فایل خاص و عنوان جدید و توضیح جدید
        /// </summary>
        /// <param name="appendixParams"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorize]
        [SwaggerOperation(Tags = new string[] { "Appendix API" })]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        public IActionResult Put([FromBody] UpdateAppendixParams appendixParams)
        {
            int currentUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            // Changing title or description needs the update right (U).
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Accounting, ACC_FORM.BinAppendices_F, AccessRightPos.U, currentUserId))
            {
                return StatusCode(StatusCodes.Status403Forbidden, "کاربر جاری فاقد دسترسی اصلاح در فرم «فایهای پیوست شده» در سیستم حسابداری است.");
            }

            // Only the title and description change; the other fields locate the record. Unlike
            // listing and upload, no subFormId is involved.
            if (_wSDataAccessLayer.UpdateAppendix(appendixParams.workspaceId, appendixParams.sysId, appendixParams.formId, appendixParams.entityId, appendixParams.entityFPId, appendixParams.id, appendixParams.newTitle, appendixParams.newDescription, out string message))
            {
                return new ObjectResult(true);
            }

            return BadRequest(message);

        }

        public class UpdateAppendixParams
        {
            public int workspaceId { get; set; }
            public int sysId { get; set; }
            public int formId { get; set; } //فرم
            public int entityId { get; set; } //تکنای سند
            public int entityFPId { get; set; } //پاره سند
            public int id { get; set; }
            public string newTitle { get; set; } //عنوان جدید
            public string newDescription { get; set; } //توضیح جدید
        }

        /// <summary>
        /// حذف فایل پیوست شده به یک سند مالی
        /// رجوع شود به تعاریف پشت برگه پرسش در ناحیه دریافت مجوز و به فایل راهنمای اینترنتی درخصوص جداول پشتیبان
        /// فقط آئتمهایی که در جدول پشتیبان فرم «سطرهای فایلهای پیوست شده» وجود دارند حذف می شوند
        /// فقط اقلامی که در پشتیبان فرم مورد بحث مجوز «اصلاح» دارند حذف می شوند
        /// سیستم و فرم و تکنای سند و پاره سند و فرم و کلید رکورد و پاره کلید سند و فایل خاص و عنوان جدید و توضیح جدید
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <param name="sysId"></param>
        /// <param name="formId"></param>
        /// <param name="entityId"></param>
        /// <param name="entityFPId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorize]
        [SwaggerOperation(Tags = new string[] { "Appendix API" })]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        public IActionResult Delete(int workspaceId, int sysId, int formId, int entityId, int entityFPId, int id)
        {
            int currentUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            // Deletion is gated by the update right (U), the same right Put checks.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Accounting, ACC_FORM.BinAppendices_F, AccessRightPos.U, currentUserId))
            {
                return StatusCode(StatusCodes.Status403Forbidden, "کاربر جاری فاقد دسترسی اصلاح در فرم «فایهای پیوست شده» در سیستم حسابداری است.");
            }

            // True from the data layer gives 200 with true. False gives 400 with the message.
            if (_wSDataAccessLayer.DeleteAppendix(workspaceId, sysId, formId, entityId, entityFPId, id, out string message))
            {
                return new ObjectResult(true);
            }

            return BadRequest(message);
        }

        /// <summary>
        /// فهرست امتدادهای مناسب برای تبادل پشتیبان را باز می گرداند
        /// همین فهرست در سامان تعیین امتدادها در فرایند افزودن فایلهای پیوست شده هم بررسی میشود
        /// </summary>
        /// <returns></returns>
        [HttpGet("validextension")]
        [Authorize]
        [SwaggerOperation(Tags = new string[] { "Appendix API" })]
        [ProducesResponseType(200, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        public IActionResult GetValidExtensions()
        {
            // Any authenticated caller may read this list. No form right is checked.
            string[] result = _wSDataAccessLayer.ValidExtensions;
            return new ObjectResult(result);
        }

        /// <summary>
        /// بدست آوردن حداکثر حجم مجاز برای انتقال پیوست در یک ورک اسپیس
        /// - if != 0, error = null 
        /// - if == 0, error != null => input error
        /// </summary>
        /// <returns>(int maxlength - bytes, string error)</returns>
        [HttpGet("binmaxfilesize")]
        [Authorize]
        [SwaggerOperation(Tags = new string[] { "Appendix API" })]
        [ProducesResponseType(200, Type = typeof(string[]))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        public IActionResult GetBinMaxFileSize(int workspaceId)
        {
            var tuple = _wSDataAccessLayer.GetBinMaxFileSize(workspaceId);
            // A non-empty error wins even if a size came back. Otherwise the size in bytes is the
            // body.
            if (!string.IsNullOrEmpty(tuple.Item2)) return BadRequest(tuple.Item2);
            return new ObjectResult(tuple.Item1);
        }
        #endregion REST Services
    }
}
