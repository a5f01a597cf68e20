/*
 * Provides an authorized JSON API under api/import that manages import projects and their fields,
 * SQL scripts and parameters, and the sessions that run them. Most actions first read the integer
 * LanlafenUserId claim. They then ask _sysDataAccessLayer.SEC_GetRight for one of two rights: View
 * on the multi-project screen for most reads, runs and session work, or View, Insert, Edit or
 * Delete on the plugin-loaded-projects screen for managing project definitions. The work itself
 * goes to _wSDataAccessLayer, or to _excelProcessor for two Excel previews. A non-empty
 * ExceptionString in the returned result becomes a 400 response. Uploaded files are first copied
 * to the temp directory, and only that path is passed on.
 */
using BaseServices.Models.Generic;
using BaseServices.LanlafenImport.Models;
using BaseServices.Utilities;
using BaseServices.Repository.Contract;
using BaseServices.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using MinoTo;
using ElvaTo;
using Claim = System.Security.Claims.Claim;

namespace BaseServices.Controllers
{
    /// <summary>
    /// Routes below are relative to api/import. Every action carries its own [Authorize], so a
    /// request without a valid identity gets a 401 before the claim lookup inside the action runs.
    /// </summary>
    [Produces("application/json")]
    [Route("api/import")]
    public class LanlafenImportController : Controller
    {
        #region Properties and Constructor

        /// <summary>
        /// Used only by PreviewExcel and ExcelSheetNames. Both pass it a temp file path and get
        /// failures back through an out string rather than as an exception.
        /// </summary>
        private readonly IExcelProcessor _excelProcessor;

        /// <summary>
        /// Handles every project, field, script, parameter, session and file operation. Each call
        /// returns a LanlafenServiceResult: an empty ExceptionString signals success, and Result
        /// then holds the payload.
        /// </summary>
        protected readonly WSDataAccessLayer _wSDataAccessLayer;
        /// <summary>
        /// Used only for SEC_GetRight, the per-user access check that comes before the real work in
        /// most actions.
        /// </summary>
        protected readonly ISysDataAccessLayer _sysDataAccessLayer;

        /// <summary>
        /// Import Controller Constructor.
        /// </summary>
        public LanlafenImportController(WSDataAccessLayer wSDataAccessLayer, ISysDataAccessLayer sysDataAccessLayer,
            IExcelProcessor excelProcessor)
        {
            _wSDataAccessLayer = wSDataAccessLayer;
            _sysDataAccessLayer = sysDataAccessLayer;

            // Runs each time the controller is built. ASP.NET Core creates a controller instance
            // per request by default, so this setup is repeated on every request.
            LanlafenSystemManagerDbConnection.Setup();

            _excelProcessor = excelProcessor;
        }

        #endregion

        #region ImportService

        /// <summary>
        /// پروژه های اجرای فرمان های پلاگین ها
        /// </summary>
        [HttpGet("project")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWIProject[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> GetImportProjectsAsync()
        {
            #region CheckPermission

            // The token must carry a "LanlafenUserId" claim holding an integer. If the claim is
            // missing, Value is read on null and throws; if it is not numeric, int.Parse throws.
            // In both cases no right check runs.
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // Reading projects needs the View right on the multi-project screen of the Windows
            // subsystem. A false answer ends the request with a 403 and a Persian message before
            // any data is fetched.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            // The data layer reports failures through ExceptionString. An exception it throws
            // instead is not caught in this action.
            LanlafenServiceResult<TWIProject[]> result = await _wSDataAccessLayer.GetImportProjectsAsync();

            // Only ExceptionString decides the outcome. When it is null or empty, Result is
            // returned as is, even when it is an empty array.
            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok(result.Result);
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// دریافت لیست جدولهای یک پایگاه داده
        /// </summary>
        /// <param name="workspaceId">کد بانک اطلاعاتی</param>
        /// <param name="payroll">نهایار حقوق</param>
        /// <param name="onlyUDTables">فقط جدولهای کاربر</param>
        [HttpGet("tables")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> GetWorkspaceTablesAsync(int workspaceId, bool payroll,
            bool onlyUDTables = true)
        {
            // Listing a workspace's tables is gated by View on the plugin-loaded-projects screen,
            // not by the multi-project screen used for the project reads around it.
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                    ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.View, userId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهده در فرم «پلاگینهای ثبت شده» است.");

            // None of the parameters appear in the route, so they bind from the query string. For
            // example, tables?workspaceId=5&payroll=false leaves onlyUDTables at true. The
            // trailing empty string is passed unchanged as the last argument.
            LanlafenServiceResult<string[]> result =
                await _wSDataAccessLayer.GetWorkspaceTablesAsync(workspaceId, payroll, onlyUDTables, "");

            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok(result.Result);
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// دریافت یک پروژه
        /// </summary>
        [HttpGet("project/{id}")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWIProject))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> GetImportProjectAsync(int id)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // Same View check on the multi-project screen as the project list, so anyone who may
            // list projects may also read a single one.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");

            #endregion

            // This class has no [ApiController] attribute, so a route segment that is not a number
            // does not produce an automatic 400. The action runs with id left at 0, and the data
            // layer decides what that yields.
            LanlafenServiceResult<TWIProject> result = await _wSDataAccessLayer.GetImportProjectAsync(id);

            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok(result.Result);
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// درج پروژه جدید
        /// </summary>
        [HttpPost("project/{workspaceId}")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWIProject))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> InsertImportProjectAsync(int workspaceId, [FromBody] TWIProject project)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
            // Creating a project needs the Insert right on the plugin-loaded-projects screen.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                    ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Insert, userId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد در فرم «پلاگینهای ثبت شده» است.");

            // workspaceId comes from the route and project from the JSON body, and the data layer
            // takes them in the opposite order. If the body cannot be bound, project stays null
            // and that null is passed on.
            LanlafenServiceResult<TWIProject> result =
                await _wSDataAccessLayer.InsertImportProjectAsync(project, workspaceId);

            // The body is the TWIProject returned by the data layer, not the object that was
            // posted.
            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok(result.Result);
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// ویرایش یک پروژه
        /// </summary>
        [HttpPut("project/{workspaceId}")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> UpdateImportProjectAsync(int workspaceId, [FromBody] TWIProject project)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
            // Update uses the same route shape as insert, but with PUT and the Edit right.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                    ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Edit, userId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی اصلاح در فرم «پلاگینهای ثبت شده» است.");

            LanlafenServiceResult<bool> result =
                await _wSDataAccessLayer.UpdateImportProjectAsync(project, workspaceId);

            // Only ExceptionString is read here; the bool Result is never examined. The delete
            // actions, by contrast, turn a false Result into a 400.
            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok();
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// automagically build TWIFields for a project ("refresh" button). Project supplied through "id"
        /// </summary>
        [HttpPut("project/{workspaceId}/refresh/{id}")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWIField[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> BuildTWFieldsAsync(int workspaceId, int id)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
            // Rebuilding fields counts as an edit of the project, so the Edit right on the
            // plugin-loaded-projects screen is checked.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                    ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Edit, userId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی اصلاح در فرم «پلاگینهای ثبت شده» است.");

            // The project is loaded first because the build step takes a TWIProject object rather
            // than an id. If the load reports an error, the build is never attempted.
            LanlafenServiceResult<TWIProject> wResult = await _wSDataAccessLayer.GetImportProjectAsync(id);

            if (!string.IsNullOrEmpty(wResult.ExceptionString))
                return BadRequest(wResult.ExceptionString);

            // The route's workspace and the loaded project go in together. For example, PUT
            // project/3/refresh/12 loads project 12 and builds its fields against workspace 3.
            LanlafenServiceResult<TWIField[]> result =
                await _wSDataAccessLayer.BuildTWFieldsAsync(wResult.Result, workspaceId);

            // The built fields are the body on success, so the caller does not need a separate
            // fields read afterwards.
            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok(result.Result);
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// حذف پروژه
        /// </summary>
        [HttpDelete("project")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> DeleteImportProjectAsync(int id)
        {
            // The route template is just project, so id binds from the query string, as in DELETE
            // api/import/project?id=12. A missing id binds as 0.
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
            // Deleting a project needs the Delete right on the plugin-loaded-projects screen.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                    ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Delete, userId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی حذف در فرم «پلاگینهای ثبت شده» است.");

            LanlafenServiceResult<bool> result = await _wSDataAccessLayer.DeleteImportProjectAsync(id);

            // There are two failure paths. A reported exception returns its own text. A false
            // Result without an exception returns a fixed Persian message saying the deletion did
            // not succeed.
            if (string.IsNullOrEmpty(result.ExceptionString))
                if (result.Result)
                    return Ok();
                else
                    return BadRequest("حذف پروژه موفق نبود.");
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// دریافت فیلدهای زیر نظر یک پروژه
        /// </summary>
        [HttpGet("project/{id}/fields")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWIField[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> GetProjectTWFieldsAsync(int id)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // A project's fields need the same View right on the multi-project screen as the
            // project itself.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            // id is taken from the route, e.g. GET project/12/fields.
            LanlafenServiceResult<TWIField[]> result = await _wSDataAccessLayer.GetProjectTWIFieldsAsync(id);

            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok(result.Result);
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// ویرایش یک فیلد
        /// </summary>
        [HttpPut("field")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> UpdateTWIFieldAsync([FromBody] TWIField field)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
            // Field updates need Edit on the plugin-loaded-projects screen.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                    ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Edit, userId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی اصلاح در فرم «پلاگینهای ثبت شده» است.");

            // Nothing is taken from the route, so everything the data layer needs comes from the
            // posted TWIField.
            LanlafenServiceResult<bool> result = await _wSDataAccessLayer.UpdateTWIFieldAsync(field);

            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok();
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// دریافت اسکریپت های یک پروژه
        /// </summary>
        [HttpGet("project/{id}/scripts")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWISQLScript[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> GetProjectTWIScriptsAsync(int id)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // Scripts are readable with the multi-project View right, like the other per-project
            // reads.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            LanlafenServiceResult<TWISQLScript[]> result = await _wSDataAccessLayer.GetProjectTWIScriptsAsync(id);

            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok(result.Result);
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// درج اسکریپت جدید
        /// </summary>
        [HttpPost("script")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWISQLScript))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> InsertTWISQLScriptAsync([FromBody] TWISQLScript script)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
            // Adding a script is treated as an edit of its project, so Edit is checked rather than
            // Insert.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                    ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Edit, userId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی اصلاح در فرم «پلاگینهای ثبت شده» است.");

            // No project id is in the route; the posted script is all the data layer receives. The
            // returned script is the body.
            LanlafenServiceResult<TWISQLScript> result = await _wSDataAccessLayer.InsertTWISQLScriptAsync(script);

            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok(result.Result);
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// ویرایش یک اسکریپت
        /// </summary>
        [HttpPut("script")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> UpdateTWISQLScriptAsync([FromBody] TWISQLScript script)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
            // Script updates need Edit on the plugin-loaded-projects screen, like field updates.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                    ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Edit, userId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی اصلاح در فرم «پلاگینهای ثبت شده» است.");

            // As with the project update, only ExceptionString is examined; the bool Result does
            // not change the response.
            LanlafenServiceResult<bool> result = await _wSDataAccessLayer.UpdateTWISQLScriptAsync(script);

            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok();
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// حذف اسکریپت
        /// </summary>
        [HttpDelete("project/{projectId}/script/{id}")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> DeleteTWISQLScriptAsync(int projectId, int id)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
            // Removing a script needs the Delete right on the plugin-loaded-projects screen.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                    ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Delete, userId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی حذف در فرم «پلاگینهای ثبت شده» است.");

            // Both ids come from the route, in route order. For example, DELETE project/4/script/9
            // passes 4 as projectId and 9 as id.
            LanlafenServiceResult<bool> result = await _wSDataAccessLayer.DeleteTWISQLScriptAsync(projectId, id);

            // As with project deletion, a false Result without an exception becomes a 400 with a
            // fixed Persian message.
            if (string.IsNullOrEmpty(result.ExceptionString))
                if (result.Result)
                    return Ok();
                else
                    return BadRequest("حذف اسکریپت موفق نبود.");
            else
                return BadRequest(result.ExceptionString);
        }

        /// <summary>
        /// درج پارامتر جدید
        /// </summary>
        [HttpPost("para")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWIParameter))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> InsertTWIParameterAsync([FromBody] TWIParameter model)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
            // Adding a parameter is treated as an edit of the project, so the Edit right is
            // checked.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                    ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Edit, userId))
                return StatusCode(403, "کاربر جاری فاقد دسترسی اصلاح در فرم «پلاگینهای ثبت شده» است.");

            // The parameter returned by the data layer is sent back as the body.
            LanlafenServiceResult<TWIParameter> result = await _wSDataAccessLayer.InsertTWIParameterAsync(model);

            if (string.IsNullOrEmpty(result.ExceptionString))
                return Ok(result.Result);
            else
                return BadRequest(result.ExceptionString);
        }

        #region File processing APIs

        /// <summary>
        /// نمایش پیشنمایش محتویات یک صفحه از فایل اکسل که در بادی در قالب فرم داده ارسال شده است.
        /// </summary>
        /// <param name="sheetIndex">ورک شیت مورد نظر - آغاز از صفر</param>
        /// <param name="skipRows">تعداد ردیف های دیگر که باید صرفنظر شوند - اختیاری - پیش فرض صفر</param>
        /// <param name="rowLimit">ماکزیمم تعدادی از ردیف های شیبت که باید بازگردانده شود، اختیاری، پیش فرض ده</param>
        /// <returns></returns>
        [HttpPost]
        [Authorize]
        [Route("previewexcel/{sheetIndex}/{skipRows}/{rowLimit}")]
        [ProducesResponseType(200, Type = typeof(string[][]))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public IActionResult PreviewExcel(int sheetIndex, int skipRows = 0, int rowLimit = 10)
        {
            #region Return right values

            // Only [Authorize] applies here; no SEC_GetRight call is made. All steps run inside
            // the try, so indexing files[0] on a form with no upload throws and comes back as a
            // 400 carrying the exception text.
            try
            {
                var files = Request.Form.Files;

                // Only the first uploaded file is read; any further files in the form are ignored.
                var file = files[0];

                // GetTempFileName creates an empty file and returns its full path; that file is
                // deleted and its name with an ".xlsx" suffix is used, which CreateNew then
                // creates. If that name already exists, CreateNew throws and the catch returns a 400.
                var tempFileName = Path.GetTempFileName();
                System.IO.File.Delete(tempFileName);
                var tempFile = Path.Combine(Path.GetTempPath(), tempFileName + ".xlsx");

                using (var fileStream = (file.OpenReadStream()))
                using (var tempFileStream = new FileStream(tempFile, FileMode.CreateNew))
                {
                    // The buffer is sized by the upload's full length, so the whole file is held
                    // in memory once before being written to disk.
                    var buffer = new byte[fileStream.Length];

                    fileStream.Read(buffer, 0, (int)fileStream.Length);

                    tempFileStream.Write(buffer);
                }

                // sheetIndex counts from zero, and skipRows and rowLimit are passed through
                // unchanged. For example, previewexcel/0/2/10 asks for up to 10 rows of the first
                // sheet after skipping 2. The route template requires all three segments, so each
                // request supplies them.
                string[][] results = _excelProcessor.PreviewExcel(tempFile, sheetIndex, skipRows, rowLimit, out string ex);
                // The temp file is deleted before ex is checked, so it is gone whether or not the
                // processor reported an error.
                System.IO.File.Delete(tempFile);

                if (!string.IsNullOrEmpty(ex))
                    return BadRequest(ex);

                // An ObjectResult with no status code is written as 200, with the jagged array
                // serialized to JSON.
                return new ObjectResult(results);
            }
            catch (Exception mex)
            {
                // ToString includes the exception type, message and stack trace, and that whole
                // text is the 400 body.
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        /// <summary>
        /// Reads some rows from textValue and returns splitted values
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("previewtext/{skipRows}/{rowLimit}")]
        [ProducesResponseType(200, Type = typeof(string[][]))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public IActionResult ProcessTextFile(int skipRows = 0, int rowLimit = 10)
        {
            #region Return right values

            // Like the Excel preview, this action calls no SEC_GetRight. Three optional form
            // fields tune the parsing, and each keeps its default when absent.
            try
            {
                Microsoft.Extensions.Primitives.StringValues v;

                TWITextSourceType textType = TWITextSourceType.Separated;
                // textType is sent as the enum's integer value. The cast accepts any integer. A
                // non-numeric value makes int.Parse throw, and the catch turns that into a 400.
                if (this.Request.Form.TryGetValue("textType", out v))
                    textType = (TWITextSourceType)int.Parse(v[0]);

                // The default delimiter is a comma. Only the first value of a repeated form field
                // is used.
                string delimiterOrPattern = ",";
                if (this.Request.Form.TryGetValue("delimiterOrPattern", out v))
                    delimiterOrPattern = v[0];

                string encodingname = ",";
                if (this.Request.Form.TryGetValue("encodingName", out v))
                    encodingname = v[0];

                var files = Request.Form.Files;

                var file = files[0];

                // GetRandomFileName only generates a name and creates no file, unlike
                // GetTempFileName in PreviewExcel, so here the name is joined to the temp
                // directory directly.
                var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");

                using (var fileStream = (file.OpenReadStream()))
                using (var tempFileStream = new FileStream(tempFile, FileMode.CreateNew))
                {
                    var buffer = new byte[fileStream.Length];

                    fileStream.Read(buffer, 0, (int)fileStream.Length);

                    tempFileStream.Write(buffer);
                }

                // Parsing is done by the data layer, not by _excelProcessor, and the call is
                // synchronous. The temp path is passed together with the parsing options and row
                // bounds.
                var r = _wSDataAccessLayer.ProcessTextFile(tempFile, textType, delimiterOrPattern, encodingname, skipRows, rowLimit);
                System.IO.File.Delete(tempFile);

                // Failures come back in ExceptionString of the returned pair, as with the async
                // calls. The temp file has already been deleted by this point.
                if (!string.IsNullOrEmpty(r.ExceptionString))
                    return BadRequest(r.ExceptionString);

                return new ObjectResult(r.Result);
            }
            catch (Exception mex)
            {
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        /// <summary>
        /// Returns a list of all sheet names of an excel file sent to this api through body as form.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("excelsheets")]
        [ProducesResponseType(200, Type = typeof(string[]))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public IActionResult ExcelSheetNames()
        {
            #region Return right values

            // Same upload-to-temp steps as PreviewExcel, including the GetTempFileName-based name,
            // which yields a path ending in .tmp.xlsx. No SEC_GetRight check is made.
            try
            {
                var files = Request.Form.Files;

                var file = files[0];

                var tempFileName = Path.GetTempFileName();
                System.IO.File.Delete(tempFileName);
                var tempFile = Path.Combine(Path.GetTempPath(), tempFileName + ".xlsx");

                using (var fileStream = (file.OpenReadStream()))
                using (var tempFileStream = new FileStream(tempFile, FileMode.CreateNew))
                {
                    var buffer = new byte[fileStream.Length];

                    fileStream.Read(buffer, 0, (int)fileStream.Length);

                    tempFileStream.Write(buffer);
                }

                // The sheet names are the direct return value; ex carries any failure.
                var r = _excelProcessor.ExcelSheetNames(tempFile, out string ex);
                System.IO.File.Delete(tempFile);

                // A non-empty ex wins even if names were returned, and becomes the 400 body.
                if (!string.IsNullOrEmpty(ex))
                    return BadRequest(ex);

                return new ObjectResult(r);
            }
            catch (Exception mex)
            {
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        #endregion

        #region Get import Sessions

        /// <summary>
        /// Get a list of sessions
        /// </summary>
        [HttpGet("session")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWISession[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> GetSessionsAsync([FromQuery] PagingParameterModel paging)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // Listing sessions needs View on the multi-project screen.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            #region Return right values

            // paging binds from query-string fields through [FromQuery].
            var result = await _wSDataAccessLayer.GetSessionsAsync(paging);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // Paged reads return a tuple. Item1 is paging metadata, serialized to JSON into the
            // custom paging-headers response header. Item2 is the page of items that becomes the
            // body.
            HttpContext.Response.Headers.Add("paging-headers", JsonConvert.SerializeObject(result.Result.Item1));

            return Ok(result.Result.Item2);

            #endregion
        }

        /// <summary>
        /// Get a session by its id
        /// </summary>
        [HttpGet("session/{id}")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWISession))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> GetSessionByIdAsync(int id)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // A single session needs the same View right as the list.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            #region Return right values

            // id comes from the route, e.g. GET session/15.
            var result = await _wSDataAccessLayer.GetSessionByIdAsync(id);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return Ok(result.Result);

            #endregion
        }

        /// <summary>
        /// Removes an import session along with its logs
        /// </summary>
        [HttpDelete("session/{id}")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> DeleteSessionByIdAsync(int id)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.Delete, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی حذف در فرم «اجرای فرمانهای پلاگینها» است.");


            #endregion

            #region Return right values

            // Deleting a session, along with its logs, needs the Delete right on the multi-project
            // screen.
            var result = await _wSDataAccessLayer.DeleteSessionByIdAsync(id);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // The data layer's Result is sent back as the body without being tested.
            // DeleteImportProjectAsync, by contrast, turns a false Result into a 400.
            return Ok(result.Result);

            #endregion
        }

        /// <summary>
        /// Get logs for script runs, for a sessionId
        /// </summary>
        [HttpGet("session/logs/script/{id}")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWIScriptLog[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> GetSessionScriptLogsAsync(int id, [FromQuery] PagingParameterModel paging, bool onlyErrors = false, bool sortOnDuration = false)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // Script logs need View on the multi-project screen.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            #region Return right values

            // onlyErrors and sortOnDuration bind from the query string and default to false. Both
            // are forwarded with the route's session id and the paging model, e.g.
            // session/logs/script/15?onlyErrors=true.
            var result = await _wSDataAccessLayer.GetSessionScriptLogsAsync(id, paging, onlyErrors, sortOnDuration);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // The paging metadata goes into the paging-headers header, as in GetSessionsAsync, and
            // only the log page forms the body.
            HttpContext.Response.Headers.Add("paging-headers", JsonConvert.SerializeObject(result.Result.Item1));

            return Ok(result.Result.Item2);

            #endregion
        }

        /// <summary>
        /// Get logs for each row import, for a sessionId
        /// </summary>
        [HttpGet("session/logs/rows/{id}")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWIImportLog[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> GetSessionImportLogsAsync(int id, [FromQuery] PagingParameterModel paging, bool onlyErrors = false, bool sortOnDuration = false)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // Row-import logs need the same View right as the script logs.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            #region Return right values

            // Mirrors the script-log call: the route's session id, paging, and the two query flags
            // are forwarded in the same order.
            var result = await _wSDataAccessLayer.GetSessionImportLogsAsync(id, paging, onlyErrors,sortOnDuration);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // Item1 becomes the paging-headers header and Item2, the row logs, becomes the body.
            HttpContext.Response.Headers.Add("paging-headers", JsonConvert.SerializeObject(result.Result.Item1));

            return Ok(result.Result.Item2);

            #endregion
        }

        #endregion

        #region Verification Results


        /// <summary>
        /// Returns one page of verification results for a specified TWISession
        /// </summary>
        [HttpGet("session/verification/results")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(TWIVerificationResult[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> GetSessionVerificationResultsAsync(int id, [FromQuery] PagingParameterModel paging)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // Verification results need View on the multi-project screen.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            #region Return right values

            // Unlike the log routes, id is not part of the route template, so it binds from the
            // query string, e.g. session/verification/results?id=7.
            var result = await _wSDataAccessLayer.GetSessionVerificationResultsAsync(id, paging);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            HttpContext.Response.Headers.Add("paging-headers", JsonConvert.SerializeObject(result.Result.Item1));

            return Ok(result.Result.Item2);

            #endregion
        }

        /// <summary>
        /// Exports all verification results for a specified TWISession to excel, and downloads the appropriate file
        /// </summary>
        [HttpGet("session/verification/results/excel")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(FileResult))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> ExportSessionVerificationResultsToExcelAsync(int id, [FromQuery] PagingParameterModel paging)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // Exporting verification results needs only the View right, like reading them.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            #region Return right values

            // The export takes the same query-bound id and paging model. Its Result is used below
            // as a file path.
            var result = await _wSDataAccessLayer.ExportSessionVerificationResultsToExcelAsync(id, paging);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            try
            {
                // result.Result is a file path produced by the data layer. The response disposes this
                // stream once it is sent.
                FileStream exportFile = new FileStream(result.Result, FileMode.Open);
                // The content type is the legacy Excel MIME type. No download file name is given,
                // so File adds no Content-Disposition header.
                return File(exportFile, "application/vnd.ms-excel");
            }
            catch (Exception mex)
            {
                // This catch covers only opening the exported file; data-layer errors were handled
                // above.
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Gets a SessionId, and creates the sql dump of TWISession. Then returns it as a sql file
        /// </summary>
        [HttpGet("session/{id}/sqldump")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(FileResult))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> BuildSqlDumpOfRunAsync(int id, bool onlyErrors = false)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // Producing a dump needs the View right on the multi-project screen.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            #region Return right values

            // onlyErrors comes from the query string, defaults to false, and is forwarded with the
            // session id. Result is the whole dump as one string.
            var result = await _wSDataAccessLayer.BuildSqlDumpOfRunAsync(id, onlyErrors);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            try
            {
                // The dump is written into memory and streamed back from there.
                var mstr = new MemoryStream();
                // The StreamWriter defaults to UTF-8 without a byte-order mark. It is not
                // disposed, because disposing it would also close the MemoryStream the response
                // still has to read.
                var x = new StreamWriter(mstr);
                x.Write(result.Result);
                // Flush moves the writer's buffered characters into mstr. Without it, the stream
                // could be empty or cut short.
                x.Flush();
                // Rewinds to the start. Otherwise the result would read from the end of the stream
                // and send no content.
                mstr.Seek(0, SeekOrigin.Begin);
                // The resulting FileStreamResult disposes mstr once the response has been written.
                return File(mstr, "text/plain");
            }
            catch (Exception mex)
            {
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        /// <summary>
        /// Cancels the import session
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("cancel/{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> CancelImportSessionAsync(int id)
        {
            #region CheckPermission

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

            // Cancelling a session needs only the View right on the multi-project screen.
            if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                AccessRightPos.View, userId) == false)
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");


            #endregion

            #region Return right values

            // The session id comes from the route, e.g. POST cancel/15.
            var result = await _wSDataAccessLayer.CancelImportSessionAsync(id);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // A false Result with no exception is answered with 404 rather than 400. A true Result
            // gives an empty 200.
            if (!result.Result)
                return NotFound();

            return Ok();

            #endregion
        }

        #region Windows Version XML File and Zip File

        /// <summary>
        /// returns xml file of said projectId from database, formatted for windows lanlafen
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("xml/export/{projectId}")]
        [ProducesResponseType(200, Type = typeof(FileResult))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> ExportProjectToWindowsXmlFile(int projectId)
        {
            #region Return right values

            try
            {
                #region Check Permission

                // Here the claim lookup and right check sit inside the try, so a missing or
                // non-numeric claim returns a 400 with the exception text instead of leaving the
                // action as an exception.
                int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
                if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                        ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN, AccessRightPos.View, userId))
                    return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهده در فرم «اجرای فرمانهای پلاگینها» است.");

                #endregion

                // Result is used below as the path of the exported file.
                var r = await _wSDataAccessLayer.ExportProjectToWindowsXmlFile(projectId);

                if (!string.IsNullOrEmpty(r.ExceptionString))
                    return BadRequest(r.ExceptionString);

                // File(...) takes ownership of this stream and disposes it when the response has
                // been sent, which deletes the file.
                FileStream exportFile = new FileStream(r.Result, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);

                // Sent as octet-stream with no download file name, so the client gets only the raw
                // bytes.
                return File(exportFile, "application/octet-stream");
            }
            catch (Exception mex)
            {
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        /// <summary>
        /// creates an entry of TWIProject based on content passed on in .xml file formatted for windows lanlafen
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("xml/{workspaceId}/{tryCreateTable}")]
        [ProducesResponseType(200, Type = typeof(TWIProject))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> CreateProjectFromWindowsXmlFile(int workspaceId, bool tryCreateTable)
        {
            #region Return right values

            // The upload is read before the try. A form with no file, or a request that is not a
            // form, throws out of the action rather than returning a 400.
            var files = Request.Form.Files;

            var file = files[0];

            // tempFile and tempFilesDir are declared outside the try because the cleanup after the
            // data-layer call uses them. tempFilesDir stays null unless the upload is a zip, and
            // that null decides which cleanup runs.
            string tempFile = "";
            string tempFilesDir = null;

            try
            {
                #region Check Permission

                int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
                // Importing a project from XML creates one, so the Insert right on the
                // plugin-loaded-projects screen is checked.
                if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                        ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Insert, userId))
                    return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد در فرم «پلاگینهای ثبت شده» است.");

                #endregion

                // The suffix of the client's file name is kept for the temp file, so the .zip test
                // below sees it. A name without an extension gives an empty string.
                string fileExtension = Path.GetExtension(file.FileName);

                tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + fileExtension);

                // GetRandomFileName creates nothing, so a collision is checked for here. Each
                // retry also appends a number from a Random seeded with the current millisecond,
                // which allows 1000 different seeds.
                while (System.IO.File.Exists(tempFile))
                    tempFile = Path.Combine(Path.GetTempPath(),
                        Path.GetRandomFileName() + (new Random(DateTime.Now.Millisecond).Next()) + fileExtension);

                using (var fileStream = (file.OpenReadStream()))
                using (var tempFileStream = new FileStream(tempFile, FileMode.CreateNew))
                {
                    var buffer = new byte[fileStream.Length];

                    fileStream.Read(buffer, 0, (int)fileStream.Length);

                    tempFileStream.Write(buffer);
                }

                // ToLower makes the test case-insensitive, so an upload named project.ZIP is also
                // extracted.
                if (fileExtension.ToLower() == ".zip")
                {
                    // A random non-negative integer names a new directory under the temp path. The
                    // loop redraws until no directory of that name exists.
                    tempFilesDir = Path.Combine(Path.GetTempPath(), (new Random()).Next().ToString());

                    while (System.IO.Directory.Exists(tempFilesDir))
                        tempFilesDir = Path.Combine(Path.GetTempPath(), (new Random()).Next().ToString());

                    System.IO.Compression.ZipFile.ExtractToDirectory(tempFile, tempFilesDir);
                    // The zip is deleted as soon as it is extracted. From here on tempFile points
                    // into the extraction directory, so only that directory needs removing later.
                    System.IO.File.Delete(tempFile);

                    // The search goes one level deep. An XML file at the archive root is
                    // preferred; otherwise only the first subdirectory is searched. If that holds
                    // none, or there is no subdirectory, a 400 with a Persian message is returned.
                    // When there are several candidates, First takes whichever GetFiles lists
                    // first.
                    if (Directory.GetFiles(tempFilesDir, "*.xml").Any())
                        tempFile = Directory.GetFiles(tempFilesDir, "*.xml").First();
                    else if (Directory.GetDirectories(tempFilesDir).Any())
                        if (Directory.GetFiles(Directory.GetDirectories(tempFilesDir).First(), "*.xml").Any())
                            tempFile = Directory.GetFiles(Directory.GetDirectories(tempFilesDir).First(), "*.xml")
                                .First();
                        else
                            return BadRequest("فایل باز شده فاقد XML است.");
                    else
                        return BadRequest("فایل باز شده فاقد XML یا دایرکتوری داخلی است.");
                }
            }
            catch (Exception mex)
            {
                return BadRequest(mex.ToString());
            }

            // The data layer gets the temp path, the client's original file name, the route's
            // workspace, and tryCreateTable as given.
            var projectResult =
                await _wSDataAccessLayer.CreateProjectFromWindowsXmlFile(tempFile, file.FileName, workspaceId,
                    tryCreateTable);
            // Cleanup follows the branch taken. For a zip, the whole extraction directory,
            // including the XML just used, is removed recursively; otherwise the single uploaded
            // file is deleted.
            if (tempFilesDir != null) Directory.Delete(tempFilesDir, true); else System.IO.File.Delete(tempFile);

            // Errors from the data layer get a fixed English prefix before being returned, unlike
            // the local Persian messages above.
            if (!string.IsNullOrEmpty(projectResult.ExceptionString))
                return BadRequest("Error passed from CreateProjectFromWindowsXmlFile:" +
                                  projectResult.ExceptionString);

            return Ok(projectResult.Result);

            #endregion
        }

        /// <summary>
        /// a zip file containing a .tsp file containing xml, and .insert.sql file
        /// takes an existing projectId for saving in a standard zip format.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("zip/save/{projectId}")]
        [ProducesResponseType(200, Type = typeof(FileResult))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> SaveImportProjectAsync(int projectId)
        {
            #region Return right values

            try
            {
                #region Check Permission

                int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
                // Packaging an existing project checks View on the plugin-loaded-projects screen,
                // even though the route is a POST.
                if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                        ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.View, userId))
                    return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهده در فرم «پلاگینهای ثبت شده» است.");

                #endregion

                string tempFile = null;

                // The upload is optional here. With no files, tempFile stays null, and null is
                // what the data layer receives.
                var files = Request.Form.Files;

                if (files.Count > 0)
                {
                    var file = files[0];
                    string fileExtension = Path.GetExtension(file.FileName);

                    // Same naming and collision loop as the XML import, keeping the client's
                    // extension.
                    tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + fileExtension);

                    while (System.IO.File.Exists(tempFile))
                        tempFile = Path.Combine(Path.GetTempPath(),
                            Path.GetRandomFileName() + (new Random(DateTime.Now.Millisecond).Next()) + fileExtension);

                    using (var fileStream = (file.OpenReadStream()))
                    using (var tempFileStream = new FileStream(tempFile, FileMode.CreateNew))
                    {
                        var buffer = new byte[fileStream.Length];

                        fileStream.Read(buffer, 0, (int)fileStream.Length);

                        tempFileStream.Write(buffer);
                    }
                }

                // The project id comes from the route; the optional uploaded file path goes
                // alongside it.
                var r = await _wSDataAccessLayer.SaveImportProjectAsync(projectId, tempFile);
                // Only a temp file this action created is deleted; the null check covers requests
                // without an upload.
                if (tempFile != null) System.IO.File.Delete(tempFile);

                if (!string.IsNullOrEmpty(r.ExceptionString))
                    return BadRequest(r.ExceptionString);

                // File(...) with a stream returns a FileStreamResult, which disposes the stream
                // after the response is written, and that deletes the file.
                FileStream exportFile = new FileStream(r.Result, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);

                // Result is the path of the packaged zip. Opening it with DeleteOnClose removes it
                // once the response stream is closed.
                return File(exportFile, "application/octet-stream");
            }
            catch (Exception mex)
            {
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        /// <summary>
        /// .zip Sample for a project.
        /// slect a zip file containing a .tsp file containing xml, and .insert.sql file
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("zip/load/{workspaceId}/{tryCreateTable}")]
        [ProducesResponseType(200, Type = typeof(TWIProject))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> LoadImportProjectAsync(int workspaceId, bool tryCreateTable)
        {
            #region Return right values

            try
            {
                #region Check Permission

                int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
                // Loading a project from a zip creates one, so, as for the XML import, the Insert
                // right on the plugin-loaded-projects screen is required.
                if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                        ACC_FORM.FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN, AccessRightPos.Insert, userId))
                    return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد در فرم «پلاگینهای ثبت شده» است.");

                #endregion

                // The saved upload always gets a .zip suffix, whatever the client's file name. The
                // collision loop works as in CreateProjectFromWindowsXmlFile.
                string tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");

                while (System.IO.File.Exists(tempFile))
                    tempFile = Path.Combine(Path.GetTempPath(),
                        Path.GetRandomFileName() + (new Random(DateTime.Now.Millisecond).Next()) + ".zip");

                var files = Request.Form.Files;

                var file = files[0];

                using (var fileStream = (file.OpenReadStream()))
                using (var tempFileStream = new FileStream(tempFile, FileMode.CreateNew))
                {
                    var buffer = new byte[fileStream.Length];

                    fileStream.Read(buffer, 0, (int)fileStream.Length);

                    tempFileStream.Write(buffer);
                }

                // workspaceId and tryCreateTable from the route are passed as given, with the
                // saved zip's path.
                var r = await _wSDataAccessLayer.LoadImportProjectAsync(tempFile, workspaceId, tryCreateTable);
                // The zip is deleted right after the data layer returns and before its result is
                // checked.
                System.IO.File.Delete(tempFile);

                if (!string.IsNullOrEmpty(r.ExceptionString))
                    return BadRequest(r.ExceptionString);

                // The body is the TWIProject created by the data layer.
                return Ok(r.Result);
            }
            catch (Exception mex)
            {
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        /// <summary>
        /// extracts the .insert.sql file. from a valid existing TWIProject zip archive for importing purposes
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("zip/sample/download")]
        [ProducesResponseType(200, Type = typeof(FileResult))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public IActionResult ExtractSampleFileFromProject()
        {
            #region Return right values

            try
            {
                #region Check Permission

                int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);
                // Extracting a sample needs only View on the multi-project screen, although the
                // route is a POST with an upload.
                if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM,
                        ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN, AccessRightPos.View, userId))
                    return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهده در فرم «اجرای فرمانهای پلاگینها» است.");

                #endregion

                string tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");

                while (System.IO.File.Exists(tempFile))
                    tempFile = Path.Combine(Path.GetTempPath(),
                        Path.GetRandomFileName() + (new Random(DateTime.Now.Millisecond).Next()) + ".zip");

                var files = Request.Form.Files;

                var file = files[0];

                using (var fileStream = (file.OpenReadStream()))
                using (var tempFileStream = new FileStream(tempFile, FileMode.CreateNew))
                {
                    var buffer = new byte[fileStream.Length];

                    fileStream.Read(buffer, 0, (int)fileStream.Length);

                    tempFileStream.Write(buffer);
                }

                // Unlike the other zip actions, this data-layer call is synchronous. Result is the
                // path of the extracted sample, or null.
                var r = _wSDataAccessLayer.ExtractSampleFileFromProject(tempFile);
                System.IO.File.Delete(tempFile);

                if (!string.IsNullOrEmpty(r.ExceptionString))
                    return BadRequest(r.ExceptionString);

                // A null Result with no exception becomes a 404.
                if (r.Result == null)
                    return NotFound();

                // The sample is read whole so that the folder it was extracted to can go at once.
                byte[] sample = System.IO.File.ReadAllBytes(r.Result);
                // The folder containing r.Result is removed recursively. The data layer must
                // therefore put the sample in a folder that holds nothing else still needed.
                Directory.Delete(Path.GetDirectoryName(r.Result), true);

                // Returns the bytes already in memory, so nothing on disk is left for the response
                // to clean up.
                return File(sample, "application/octet-stream");
            }
            catch (Exception mex)
            {
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        #endregion

        #region Sessions Management

        /// <summary>
        /// Resumes an import session from where it had left.
        /// This api only allows the owner of the session to restart the session
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("resume/{sessionId}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> ResumeImportingFileAsync(int sessionId)
        {
            #region Return right values

            try
            {
                #region CheckPermission

                int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

                // Resuming needs only the View right on the multi-project screen.
                if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                    AccessRightPos.View, userId) == false)
                    return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");

                #endregion CheckPermission

                // Ownership is not compared in this action. The caller's userId is passed to the
                // data layer alongside the route's sessionId.
                var result = await _wSDataAccessLayer.ResumeImportingFileAsync(sessionId, userId);

                #region return result

                if (!string.IsNullOrEmpty(result.ExceptionString))
                    return BadRequest(result.ExceptionString);

                // The value of Result is not read; a call without an exception returns an empty
                // 200.
                return Ok();

                #endregion
            }
            catch (Exception mex)
            {
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Registers an import-session and returns the created sessionId, and imports the content of the file into the selected model
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("run")]
        [ProducesResponseType(200, Type = typeof(int))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Import API" })]
        public async Task<IActionResult> StartImportingFileAsync()
        {
            #region Return right values

            try
            {
                #region CheckPermission

                // The claim lookup sits inside the try, so a bad claim becomes a 400 here.
                int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == ("LanlafenUserId")).Value);

                if (_sysDataAccessLayer.SEC_GetRight(SubSystems.WINDOWS_SYSTEM, ACC_FORM.FLD_CODE_MULTI_PROJECT_SCREEN,
                    AccessRightPos.View, userId) == false)
                    return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم «اجرای فرمانهای پلاگینها»ست.");

                #endregion

                // All inputs arrive as multipart form fields next to the file, not as route or
                // query values. v is reused for each lookup.
                Microsoft.Extensions.Primitives.StringValues v;

                int projectId = 0;

                // projectId, workspaceId and fpId each default to 0 when absent, and 0 is
                // rejected, which makes all three required. A non-numeric value makes int.Parse
                // throw, and the catch returns the exception text as a 400.
                if (this.Request.Form.TryGetValue("projectId", out v))
                    projectId = int.Parse(v[0]);

                if (projectId == 0)
                    return BadRequest("projectId == 0");

                int workspaceId = 0;

                if (this.Request.Form.TryGetValue("workspaceId", out v))
                    workspaceId = int.Parse(v[0]);

                if (workspaceId == 0)
                    return BadRequest("workspaceId == 0");

                int fpId = 0;

                if (this.Request.Form.TryGetValue("fpId", out v))
                    fpId = int.Parse(v[0]);

                if (fpId == 0)
                    return BadRequest("fpId == 0");

                int sheetIndex = 0;

                if (this.Request.Form.TryGetValue("sheetIndex", out v))
                    sheetIndex = int.Parse(v[0]);

                // skipRows defaults to 1 here, whereas the preview routes default it to 0.
                int skipRows = 1;

                if (this.Request.Form.TryGetValue("skipRows", out v))
                    skipRows = int.Parse(v[0]);

                // rowLimit defaults to 0 and is passed on unchanged; the data layer decides what 0
                // means.
                int rowLimit = 0;

                if (this.Request.Form.TryGetValue("rowLimit", out v))
                    rowLimit = int.Parse(v[0]);

                bool log = true;

                // log defaults to true. bool.Parse accepts True or False in any letter case;
                // anything else throws and becomes a 400.
                if (this.Request.Form.TryGetValue("log", out v))
                    log = bool.Parse(v[0]);

                string paramValues = "";

                if (this.Request.Form.TryGetValue("paramValues", out v))
                    paramValues = v[0];

                // Parameter values travel as one '$'-separated string, and empty pieces are
                // dropped. For example, 'a$$b$' gives ['a','b'], and a missing field gives an
                // empty array.
                var paraValues = paramValues.Split('$', StringSplitOptions.RemoveEmptyEntries);

                var files = Request.Form.Files;

                // Only the first uploaded file is imported.
                var file = files[0];

                // A random file name in the temp directory, with ".xlsx" appended; the import
                // deletes the file when it ends.
                var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");

                // Same collision loop as the zip routes.
                while (System.IO.File.Exists(tempFile))
                    tempFile = Path.Combine(Path.GetTempPath(),
                        Path.GetRandomFileName() + (new Random(DateTime.Now.Millisecond).Next()) + ".xlsx");

                using (var fileStream = (file.OpenReadStream()))
                using (var tempFileStream = new FileStream(tempFile, FileMode.CreateNew))
                {
                    var buffer = new byte[fileStream.Length];

                    fileStream.Read(buffer, 0, (int)fileStream.Length);

                    tempFileStream.Write(buffer);
                }

                // Everything gathered above goes to the data layer in one call, together with the
                // client's original file name and the caller's userId. Result, documented as the
                // created session id, is the 200 body.
                var result = await _wSDataAccessLayer.StartImportingFileAsync(projectId, file.FileName, tempFile,
                    workspaceId, fpId, userId, sheetIndex, skipRows, rowLimit, log, paraValues);

                #region return result

                // A non-empty ExceptionString from the start call becomes the 400 body as is.
                if (!string.IsNullOrEmpty(result.ExceptionString))
                    return BadRequest(result.ExceptionString);

                return Ok(result.Result);

                #endregion
            }
            catch (Exception mex)
            {
                return BadRequest(mex.ToString());
            }

            #endregion
        }

        #endregion
    }
}
