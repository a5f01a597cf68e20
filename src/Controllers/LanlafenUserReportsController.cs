/*
 * Exposes an authenticated JSON API under api/urreports for report and report-book metadata,
 * report data and charts, Excel export and import, report commands, saved column widths and
 * calendar events. Where an action needs the caller's identity, it reads the numeric user id from
 * the LanlafenUserId claim and passes it on. Each action delegates to one of three injected
 * collaborators, which report failure through return values and out parameters. The action then
 * maps the outcome to a status: null or a non-empty error string gives 400, a security flag gives
 * 403, a non-empty validation array gives 422, and sentinels such as -1 or a missing ReportInfo
 * give 404. Because several signals can be set at once, the order of the checks after each call
 * decides which status wins. Excel files pass through the server's temp directory.
 */
using System;
using System.IO;
using System.Linq;
using MinoTo;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using Swashbuckle.AspNetCore.Annotations;
using BaseServices.Enums;
using BaseServices.Repository.Contract;

namespace BaseServices.Controllers
{
    // --------------------------------------------------------------
    [Produces("application/json")]
    [Route("api/urreports")]
    // --------------------------------------------------------------
    public class LanlafenUserReportsController : Controller
    {
        // --------------------------------------------------------------
        private readonly ISysDataAccessLayer _sysDataAccessLayer;
        /// <summary>
        /// Workspace-level data access used by most actions: report and book metadata, report and
        /// chart data, lookups, command evaluation, user options and calendar events. Failure is
        /// signalled per call by a null result, false, -1 or a non-empty out string, as each action
        /// below checks.
        /// </summary>
        private readonly WSDataAccessLayer _wSDataAccessLayer;
        /// <summary>
        /// Builds and reads Excel workbooks. The export methods take a directory and return the
        /// path of the file they wrote, or null on failure. The import method reads a workbook from
        /// a given path and returns false on failure.
        /// </summary>
        private readonly IExcelProcessor _excelProcessor;
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("sysreportinfo")]
        [ProducesResponseType(200, Type = typeof(URReport))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "UserReports Metadata API" })]
        public IActionResult GetSysReportInfo(int workspaceId, int sysId, int formId, int subFormId)
        {
            // Looks up the report attached to a system form by its system, form and sub-form ids.
            // No user id is passed, so only authentication guards this call. A null result is the
            // only failure signal, and exceptionString becomes the 400 body.
            URReport result = _wSDataAccessLayer.GetSysReportInfo(workspaceId, sysId, formId, subFormId, out string exceptionString);
            if (result == null)
                return BadRequest(exceptionString);
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("reportinfo")]
        [ProducesResponseType(200, Type = typeof(URReport))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "UserReports Metadata API" })]
        public IActionResult GetReportInfo(int workspaceId, int reportId)
        {
            // Same contract as GetSysReportInfo but keyed by report id within the workspace.
            // CanFilter and CheckAccessRight reuse this call to read SysId and FormId for their
            // rights routing.
            URReport result = _wSDataAccessLayer.GetReportInfo(workspaceId, reportId, out string exceptionString);
            if (result == null)
                return BadRequest(exceptionString);
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("information")]
        [ProducesResponseType(200, Type = typeof(UserReport))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Metadata API" })]
        public IActionResult GetAllUserReportInfo([FromBody]GetAllUserReportInfoParams methodParams)
        {
            // The claim parse, the key check and the data call all run inside this try, so any
            // thrown exception comes back as 400 with the exception text.
            try
            {
                // Only the first key in the dictionary's enumeration order is inspected. A key
                // such as @pUserId:smallint passes, while @pUserId alone is rejected with a 400
                // whose message shows that example form. An empty dictionary skips the check, and
                // a null ParameterValues throws into the catch below.
                if (methodParams.ParameterValues.Count > 0 && methodParams.ParameterValues.Keys.ElementAt(0).IndexOf(':') == -1)
                    return BadRequest("فرمت مثالی کلید ParameterValues => @pUserId:smallint");

                // The authenticated principal must carry a LanlafenUserId claim holding an
                // integer. If the claim is absent, FirstOrDefault yields null and .Value throws; a
                // non-numeric value makes int.Parse throw. Here both cases end in the catch, and
                // the other actions repeat this same lookup.
                int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
                UserReport result = _wSDataAccessLayer.GetAllUserReportInfo(methodParams.WorkspaceId, methodParams.ReportId, methodParams.ConditionCode, methodParams.FPId, userId, methodParams.ParameterValues, out string exceptionString);
                // There are two failure levels here. A null result means the lookup itself failed
                // (400). A result whose ReportInfo is null is reported as 404 with the same
                // message.
                if (result == null)
                    return BadRequest(exceptionString);
                if (result.ReportInfo == null)
                    return StatusCode(404, exceptionString);
                return new ObjectResult(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("prints")]
        [ProducesResponseType(200, Type = typeof(PrintReportVariants[]))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Metadata API" })]
        public IActionResult GetPrintReportVariants(int workspaceId, int reportId)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The user id is passed so the data layer answers for this caller. exceptionIsSecurity
            // separates a permission refusal from other failures.
            PrintReportVariants[] result = _wSDataAccessLayer.GetPrintReportVariants(workspaceId, userId, reportId, out bool exceptionIsSecurity, out string exceptionString);
            if (result == null)
            {
                // This flag is only consulted when result is null: a security failure maps to 403
                // and anything else to 400.
                if (exceptionIsSecurity)
                    return StatusCode(403, exceptionString);
                else
                    return BadRequest(exceptionString);
            }

            Response.GetTypedHeaders().Append("Cache-Control", "no-cache, no-store, must-revalidate");
            Response.GetTypedHeaders().Append("Pragma", "no-cache");
            Response.GetTypedHeaders().Append("Expires", "0");
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("canfilter")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Security API" })]
        public IActionResult CanFilter(int workspaceId, int reportId)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Resolves which right position governs filtering for this report and user, with -1 as
            // the failure sentinel. The position found is then checked for the user rather than
            // returned directly.
            int rightPosition = _wSDataAccessLayer.GetSpecialAccessRightPosition(workspaceId, reportId, userId, AccessRightPos.CanFilter, out string exceptionString);
            if (rightPosition == -1)
                return BadRequest(exceptionString);

            // exceptionString is reused as the out target, so when the report is null the 400
            // message comes from this second call.
            URReport result = _wSDataAccessLayer.GetReportInfo(workspaceId, reportId, out exceptionString);
            if (result == null)
                return BadRequest(exceptionString);
            // A FormId of -1 routes to the report-level check UserReport_SEC_GetRight. Any other
            // FormId routes to the system form's check using the report's own SysId and FormId.
            // For example, FormId 12 with SysId 3 calls SEC_GetRight(3, 12, rightPosition,
            // userId).
            if (result.FormId == -1)
                return new ObjectResult(_wSDataAccessLayer.UserReport_SEC_GetRight(workspaceId, reportId, rightPosition, userId));
            else
                return new ObjectResult(_sysDataAccessLayer.SEC_GetRight(result.SysId, result.FormId, rightPosition, userId));
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("getright")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Security API" })]
        public IActionResult CheckAccessRight(int workspaceId, int reportId, int pos)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Unlike CanFilter, the caller supplies the right position pos directly, with no
            // lookup or range check in this action. The same FormId routing then chooses which
            // check answers.
            URReport result = _wSDataAccessLayer.GetReportInfo(workspaceId, reportId, out string exceptionString);
            if (result == null)
                return BadRequest(exceptionString);

            if (result.FormId == -1)
                return new ObjectResult(_wSDataAccessLayer.UserReport_SEC_GetRight(workspaceId, reportId, pos, userId));
            else
                return new ObjectResult(_sysDataAccessLayer.SEC_GetRight(result.SysId, result.FormId, pos, userId));
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("sysbookinfo")]
        [ProducesResponseType(200, Type = typeof(URBook))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Metadata API" })]
        public IActionResult GetSysBookInfo(int workspaceId, int sysId, int formId, int tagId)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            // The View right on the form is checked before the book is loaded. A denial is
            // reported as 404, not 403, with a message that embeds sysId and formId.
            if (!_sysDataAccessLayer.SEC_GetRight(sysId, formId, (int)AccessRightPos.View, userId))
                return StatusCode(404, string.Format("کاربر جاری فاقد دسترسی مشاهده این فرم است. کد سیستم = {0}، کد فرم = {1}", sysId, formId));

            // Only reached when the user has View right on the form; a null book gives 400.
            URBook result = _wSDataAccessLayer.GetSysURBook(workspaceId, sysId, formId, tagId, out string exceptionString);
            if (result == null)
                return BadRequest(exceptionString);
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("bookinfo")]
        [ProducesResponseType(200, Type = typeof(URBook))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "UserReports Metadata API" })]
        public IActionResult GetBookInfo(int workspaceId, int bookId)
        {
            // Unlike GetSysBookInfo, no per-user right is checked here; only authentication guards
            // this call.
            URBook result = _wSDataAccessLayer.GetURBook(workspaceId, bookId, out string exceptionString);
            if (result == null)
                return BadRequest(exceptionString);
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("lookup")]
        [ProducesResponseType(200, Type = typeof(PaginatedStringArrayData))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Metadata API" })]
        public IActionResult GetSearchTypeData([FromQuery]SearchTypeDataRetrievalParams dataRetrievalParams)
        {
            // Guards against an unbound parameter object; the 400 body names the missing argument.
            if (dataRetrievalParams == null)
                return BadRequest("dataRetrievalParams == null");

            // All search and paging inputs travel inside dataRetrievalParams, and a null page is
            // the failure signal.
            PaginatedStringArrayData result = _wSDataAccessLayer.GetSearchTypeData(dataRetrievalParams, out string exceptionString);
            if (result == null)
                return BadRequest(exceptionString);
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("lookupval")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Metadata API" })]
        public IActionResult LookupTextInSearchType(int workspaceId, int searchTypeId, string value, int fpId)
        {
            // Looks up text for value within search type searchTypeId. Only null means failure, so
            // an empty string still returns 200.
            string result = _wSDataAccessLayer.LookupTextInSearchType(workspaceId, searchTypeId, value, fpId, out string exceptionString);
            if (result == null)
                return BadRequest(exceptionString);
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("userreports")]
        [ProducesResponseType(200, Type = typeof(URReport[]))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "UserReports Metadata API" })]
        public IActionResult GetUserReports(int workspaceId)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            // Lists the workspace's reports for the current user id. A null result, not an empty
            // array, signals failure.
            URReport[] result = _wSDataAccessLayer.GetUserReports(workspaceId, userId, out string exceptionString);
            if (result == null)
                return BadRequest(exceptionString);
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("data")]
        [ProducesResponseType(200, Type = typeof(PaginatedStringArrayData))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Data API" })]
        public IActionResult GetReportData([FromBody]DataRetrievalParams dataRetrievalParams)
        {
            if (dataRetrievalParams == null)
                return BadRequest("dataRetrievalParams == null");

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            // Validation errors are checked first, so a request that fails validation gets 422
            // even if result is null. After that, a null result gives 400, and TotalDataSize -1 is
            // the not-found sentinel and gives 404.
            PaginatedStringArrayData result = _wSDataAccessLayer.GetReportData(dataRetrievalParams, userId, out string[] validationErrors, out string exceptionString);
            if (validationErrors != null)
                return StatusCode(422, validationErrors);
            if (result == null)
                return BadRequest(exceptionString);
            if (result.TotalDataSize == -1)
                return StatusCode(404, exceptionString);
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("excelexport")]
        [ProducesResponseType(200, Type = typeof(FileResult))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Data API" })]
        public IActionResult ExportToExcel([FromBody] DataRetrievalParams dataRetrievalParams)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            // Export requires the Export special right on this report for this user. The right is
            // checked before any file is written, and a refusal gives 403.
            if (!_wSDataAccessLayer.VerifySpecialAccessRight(dataRetrievalParams.WorkspaceId, dataRetrievalParams.ReportId, AccessRightPos.Export, userId, out string exceptionString))
                return StatusCode(403, exceptionString);

            // The workbook is written into the server temp directory and its path is returned. The
            // null path is checked before validationErrors, so if both are set the caller sees
            // 400, not 422.
            string fileName = _excelProcessor.ExportToExcel(Path.GetTempPath(), dataRetrievalParams, userId, out string[] validationErrors, out exceptionString);
            if (fileName == null)
                return BadRequest(exceptionString);
            if (validationErrors != null)
                return StatusCode(422, validationErrors);

            try
            {
                // FileMode.Open throws if the file cannot be opened, and that exception becomes
                // 400. The FileStreamResult returned by File takes the stream, and ASP.NET Core
                // disposes it after the body is sent.
                FileStream fileStream = new FileStream(fileName, FileMode.Open);
                return File(fileStream, "application/vnd.ms-excel");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("chartdata")]
        [ProducesResponseType(200, Type = typeof(LanlafenChartData))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Data API" })]
        public IActionResult GetReportChartData([FromBody]ReportChartDataParams dataRetrievalParams)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Passes the chart shape from the body: one or two horizontal grouping fields, a date
            // grouping method and the vertical value fields. It also passes parameters, filters
            // and sort expressions. As with report data, validation errors win over a null result.
            LanlafenChartData result = _wSDataAccessLayer.GetReportChartData(dataRetrievalParams.WorkspaceId, dataRetrievalParams.FpId, userId, dataRetrievalParams.ReportId, dataRetrievalParams.ParamValues, dataRetrievalParams.FilterExpressions,
                dataRetrievalParams.SortExpressions, dataRetrievalParams.HorizColumnFieldNo, dataRetrievalParams.HorizColumnFieldNo2, dataRetrievalParams.DateGroupingMethod, dataRetrievalParams.VerticalColumnFieldNos, out string[] validationErrors, out string exceptionString);
            if (validationErrors != null)
                return StatusCode(422, validationErrors);

            if (result == null)
                return BadRequest(exceptionString);
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("chart2excel")]
        [ProducesResponseType(200, Type = typeof(FileResult))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "UserReports Data API" })]
        public IActionResult ChartToExcel([FromBody] ChartToExcelData chartToExcelData)
        {
            // Builds a workbook only from the labels and series sent in the body. No user id or
            // report right is involved. The file is then streamed back the same way as in
            // ExportToExcel.
            string fileName = _excelProcessor.ChartToExcel(Path.GetTempPath(), chartToExcelData.HorizontalLabels, chartToExcelData.Series, out string exceptionString);
            if (fileName == null)
                return BadRequest(exceptionString);

            try
            {
                FileStream fileStream = new FileStream(fileName, FileMode.Open);
                return File(fileStream, "application/vnd.ms-excel");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("excelimport")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Commands API" })]
        public IActionResult ImportFromExcel()
        {
            // Expects a multipart form: scalar settings come from form fields and the workbook
            // from the first uploaded file. Every exception in this action, including parse
            // failures and a missing file, is returned as 400.
            try
            {
                int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

                // workspaceId, reportId and commandId are required. A missing field leaves 0, and
                // a literal 0 is rejected the same way. Only the first value of a repeated field
                // is read, and a non-numeric value throws into the catch.
                int workspaceId = 0;
                // nameof ties each form field name to the local variable's name, so renaming a
                // local changes the field the client must send.
                if (Request.Form.TryGetValue(nameof(workspaceId), out var formData))
                    workspaceId = int.Parse(formData[0]);
                if (workspaceId == 0)
                    return BadRequest("workspaceId == 0");

                int reportId = 0;
                if (Request.Form.TryGetValue(nameof(reportId), out formData))
                    reportId = int.Parse(formData[0]);
                if (reportId == 0)
                    return BadRequest("reportId == 0");

                int commandId = 0;
                if (Request.Form.TryGetValue(nameof(commandId), out formData))
                    commandId = int.Parse(formData[0]);
                if (commandId == 0)
                    return BadRequest("commandId == 0");

                // The command right is checked before the column mappings or the file are touched,
                // so an unauthorised caller gets 403 whatever else the form holds.
                if (!_wSDataAccessLayer.VerifyCommandAccessRight(workspaceId, reportId, commandId, userId, out string exceptionString))
                    return StatusCode(403, exceptionString);

                string excelColumns = null;
                // excelColumns must be present, but an empty value is accepted and yields zero
                // mappings.
                if (Request.Form.TryGetValue(nameof(excelColumns), out formData))
                    excelColumns = formData[0];
                else
                    return BadRequest("excelColumns == null");

                // Mappings are separated by '$', and empty pieces are dropped: "A$B$$C$" becomes
                // ["A", "B", "C"]. The raw string, not this array, is what gets stored as a user
                // option below.
                string[] mappings = excelColumns.Split('$', StringSplitOptions.RemoveEmptyEntries);

                // The remaining fields are optional, with defaults skipRows 1, rowLimit 0 and
                // rebuildTempTable false. bool.Parse accepts true or false in any letter case and
                // throws on anything else.
                int skipRows = 1;
                if (Request.Form.TryGetValue(nameof(skipRows), out formData))
                    skipRows = int.Parse(formData[0]);

                int rowLimit = 0;
                if (Request.Form.TryGetValue(nameof(rowLimit), out formData))
                    rowLimit = int.Parse(formData[0]);

                bool rebuildTempTable = false;
                if (Request.Form.TryGetValue(nameof(rebuildTempTable), out formData))
                    rebuildTempTable = bool.Parse(formData[0]);

                IFormFileCollection files = Request.Form.Files;
                // Indexing throws when no file was uploaded, which ends in the outer catch; any
                // further files are ignored.
                var originalFileStream = files[0];

                // ایجاد فایلی به نام سرور
                var tempFileName = Path.GetTempFileName();
                // GetTempFileName creates an empty file with a unique name. It is deleted here, so
                // only the .xlsx copy made below stays on disk.
                System.IO.File.Delete(tempFileName);
                // tempFileName is already an absolute path, so Path.Combine returns it unchanged.
                // The result is that same path with .xlsx appended, such as tmpXXXX.tmp.xlsx in
                // the temp directory.
                var fileName = Path.Combine(Path.GetTempPath(), tempFileName + ".xlsx");
                // The finally deletes the copied workbook on every exit path, including the early
                // 400 returns after a failed SetOption and a failed import.
                try
                {
                    // FileMode.CreateNew throws if the target already exists instead of
                    // overwriting it.
                    using (Stream stream = originalFileStream.OpenReadStream())
                        using (FileStream fileStream = new FileStream(fileName, FileMode.CreateNew))
                    {
                        // The whole upload is buffered as one array sized from the stream length
                        // and then written out. The using blocks close both streams before the
                        // importer opens the file by path.
                        byte[] inBuf = new byte[stream.Length];
                        stream.Read(inBuf, 0, (int)stream.Length);
                        fileStream.Write(inBuf);
                    }

                    // The start record, end record and raw column mappings are saved as per-user
                    // options for this workspace before the import. Any failed save returns 400,
                    // and the import is not run.
                    if (!_wSDataAccessLayer.SetOption(workspaceId, userId, LanlafenOption.ReportCommandExcelStartRecord, skipRows.ToString(), out exceptionString))
                        return BadRequest(exceptionString);
                    if (!_wSDataAccessLayer.SetOption(workspaceId, userId, LanlafenOption.ReportCommandExcelEndRecord, rowLimit.ToString(), out exceptionString))
                        return BadRequest(exceptionString);
                    if (!_wSDataAccessLayer.SetOption(workspaceId, userId, LanlafenOption.ReportCommandExcelColumnMappings, excelColumns, out exceptionString))
                        return BadRequest(exceptionString);

                    // The importer receives the split mappings, the row settings and the path of
                    // the copy; false is its failure signal.
                    if (!_excelProcessor.ImportFromExcel(workspaceId, userId, reportId, commandId, mappings, skipRows, rowLimit, rebuildTempTable, fileName, out exceptionString))
                        return BadRequest(exceptionString);
                    return new ObjectResult(true);
                }
                finally
                {
                    System.IO.File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("editorselect")]
        [ProducesResponseType(200, Type = typeof(string[][]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Commands API" })]
        public IActionResult GetEditorInputData([FromBody] GetEditorInputDataParams getEditorInputDataParams)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            // The command right is checked before the editor's input rows are fetched.
            // exceptionString is then reused for the data call.
            if (!_wSDataAccessLayer.VerifyCommandAccessRight(getEditorInputDataParams.WorkspaceId, getEditorInputDataParams.ReportId, getEditorInputDataParams.CommandId, userId, out string exceptionString))
                return StatusCode(403, exceptionString);

            // Returns rows as arrays of strings, with null as the failure signal.
            string[][] result = _wSDataAccessLayer.GetEditorInputData(getEditorInputDataParams.WorkspaceId, getEditorInputDataParams.ReportId, getEditorInputDataParams.CommandId,
                getEditorInputDataParams.ParamValues, getEditorInputDataParams.FPId, userId, out exceptionString);
            if (result == null)
                return BadRequest(exceptionString);

            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("editorsave")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Commands API" })]
        public IActionResult InsertOrModifyEditorRecord([FromBody] EditorPostData postData)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            // Access is checked against the editor id alone, without a report or command id.
            if (!_wSDataAccessLayer.VerifyEditorAccessRight(postData.WorkspaceId, postData.EditorId, userId, out string exceptionString))
                return StatusCode(403, exceptionString);

            // The Insert flag is passed through to the data layer. The returned array has three
            // meanings: null is a failure (400), non-empty holds validation errors (422), and
            // empty is success.
            string[] validationErrors = _wSDataAccessLayer.InsertOrModifyEditorRecord(postData.WorkspaceId, postData.EditorId, postData.Insert, postData.ParamKeyValues, out exceptionString);
            if (validationErrors == null)
                return BadRequest(exceptionString);

            if (validationErrors.Length > 0)
                return StatusCode(422, validationErrors);

            return new ObjectResult(true);
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("evalifelsecommand")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Commands API" })]
        public IActionResult EvaluateIfElseCommand([FromBody] EvaluateCommandParams commandParams)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The bool result cannot carry a failure, so a non-empty exceptionString is the only
            // error signal, and isSecurity then picks 403 over 400. A false result with no message
            // is a normal answer.
            bool result = _wSDataAccessLayer.EvaluateIfElseCommand(commandParams.WorkspaceId, commandParams.ReportId, commandParams.CommandId, userId, commandParams.ParamValues, out bool isSecurity, out string exceptionString);
            if (!string.IsNullOrEmpty(exceptionString))
            {
                if (isSecurity)
                    return StatusCode(403, exceptionString);
                else
                    return BadRequest(exceptionString);
            }

            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("evalfunccommand")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Commands API" })]
        public IActionResult EvaluateSetParamValueCommand([FromBody] EvaluateCommandParams commandParams)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Same error contract as EvaluateIfElseCommand; on success the computed string is
            // returned as it comes.
            string result = _wSDataAccessLayer.EvaluateSetParamValueCommand(commandParams.WorkspaceId, commandParams.ReportId, commandParams.CommandId, userId, commandParams.ParamValues, out bool isSecurity, out string exceptionString);
            if (!string.IsNullOrEmpty(exceptionString))
            {
                if (isSecurity)
                    return StatusCode(403, exceptionString);
                else
                    return BadRequest(exceptionString);
            }

            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("actionquerycommand")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Commands API" })]
        public IActionResult ExecuteActionQueryCommand([FromBody] ActionQueryCommandData commandData)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Sends the command's parameters, the report's parameters and the current row's
            // values. Null means failure, split into 403 or 400 by isSecurity. A non-empty array
            // gives 422 validation errors, and an empty array returns true.
            string[] validationErrors = _wSDataAccessLayer.ExecuteActionQueryCommand(commandData.WorkspaceId, commandData.ReportId, commandData.CommandId, userId, commandData.ParamValues, commandData.ReportParamValues, commandData.CurrentRowValues, out bool isSecurity, out string exceptionString);
            if (validationErrors == null)
            {
                if (isSecurity)
                    return StatusCode(403, exceptionString);
                else
                    return BadRequest(exceptionString);
            }

            if (validationErrors.Length > 0)
                return StatusCode(422, validationErrors);

            return new ObjectResult(true);
        }
        // --------------------------------------------------------------
        [HttpDelete]
        [Authorize]
        [Route("deletecommand")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Commands API" })]
        public IActionResult ExecuteDeleteCommand(DeleteCommandParams commandParams)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The parameter has no [FromBody], so for this HttpDelete action it is bound from
            // route, query or form values. OnlyValidate is passed through to the data layer. The
            // null, non-empty and empty result contract matches ExecuteActionQueryCommand.
            string[] validationErrors = _wSDataAccessLayer.ExecuteDeleteCommand(commandParams.WorkspaceId, commandParams.ReportId, commandParams.CommandId, userId, commandParams.ParamValues,
                commandParams.ReportParamValues, commandParams.CurrentRowValues, commandParams.OnlyValidate, out bool isSecurity, out string exceptionString);
            if (validationErrors == null)
            {
                if (isSecurity)
                    return StatusCode(403, exceptionString);
                else
                    return BadRequest(exceptionString);
            }

            if (validationErrors.Length > 0)
                return StatusCode(422, validationErrors);

            return new ObjectResult(true);
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("validateparams")]
        [ProducesResponseType(200, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "UserReports Commands API" })]
        public IActionResult ExaminParamValidators([FromBody] ExaminParamValidatorsParams paramValidators)
        {
            // No user id is used; the validators for the given CallPoint are run against
            // ParamValues. Validation failures come back with 200 as the array itself. Only a null
            // array means the check could not run.
            string[] validationErrors = _wSDataAccessLayer.ExaminParamValidators(paramValidators.WorkspaceId, paramValidators.ReportId, paramValidators.CallPoint, paramValidators.ParamValues, out string exceptionString);
            if (validationErrors == null)
                return BadRequest(exceptionString);

            return new ObjectResult(validationErrors);
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("widths")]
        [ProducesResponseType(200, Type = typeof(int[]))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "UserReports Data API" })]
        [ResponseCache(NoStore = true)]
        public IActionResult GetSavedColumnWidths(int sysId, int formId, int subFormId)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            // Widths are kept per user and per system form and sub-form, with no workspace id, and
            // null means failure. [ResponseCache(NoStore = true)] sets Cache-Control: no-store, so
            // a freshly saved layout is not served from a cache.
            int[] widths = _sysDataAccessLayer.GetSavedColumnWidths(userId, sysId, formId, subFormId, out string exceptionString);
            if (widths == null)
                return BadRequest(exceptionString);

            return new ObjectResult(widths);
        }
        // --------------------------------------------------------------
        [HttpPost]
        [Authorize]
        [Route("widths")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "UserReports Data API" })]
        public IActionResult SavedColumnWidths([FromBody] ColumnWidthsParams columnWidthsParams)
        {
            // Guards against an unbound body; the 400 message names the missing argument.
            if (columnWidthsParams == null)
                return BadRequest("columnWidthsParams == null");

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // Stores the widths for this user, form and sub-form; the GET on the same route reads
            // them back, and false is the failure signal.
            if (!_sysDataAccessLayer.SavedColumnWidths(userId, columnWidthsParams.SysId, columnWidthsParams.FormId, columnWidthsParams.SubFormId, columnWidthsParams.Widths, out string exceptionString))
                return BadRequest(exceptionString);

            return new ObjectResult(true);
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("alerts")]
        [ProducesResponseType(200, Type = typeof(CalendarEventFunctionOutput[]))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "Calendar API" })]
        public IActionResult GetTodayAlerts(int workspaceId, int fpId)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            // Failure is signalled by a non-empty exceptionString, not by a null array, so
            // whatever events holds is returned on success.
            CalendarEventFunctionOutput[] events = _wSDataAccessLayer.GetTodayAlerts(workspaceId, userId, fpId, out string exceptionString);
            if (!string.IsNullOrEmpty(exceptionString))
                return BadRequest(exceptionString);

            return new ObjectResult(events);
        }
        // --------------------------------------------------------------
        // Event Sources
        [HttpGet]
        [Authorize]
        [Route("events")]
        [ProducesResponseType(200, Type = typeof(CalendarEventFunctionOutput[]))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "Calendar API" })]
        public async Task<IActionResult> GetCalendarEventsAsync(int workspaceId, int fpId, DateTime start, DateTime end, int calendarId = 0)
        {
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);
            // The awaited call returns one object carrying both Result and ExceptionString.
            // calendarId defaults to 0 when the query omits it. The arguments are passed in a
            // different order from the action's own parameter list.
            var result = await _wSDataAccessLayer.GetCalendarEventsAsync(workspaceId, userId, calendarId, start, end, fpId);
            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }
        // --------------------------------------------------------------
        [HttpGet]
        [Authorize]
        [Route("formcmd")]
        [ProducesResponseType(200, Type = typeof(URCommand))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "UserReports Data API" })]
        public IActionResult PrepareCommandToShowSysForm(int workspaceId, int sysId, int formId, int fpId, int entityId, string entityId2)
        {
            // Builds a command for showing a system form for an entity given by the integer
            // entityId and the string entityId2. Only a non-empty exceptionString marks failure.
            URCommand result = _wSDataAccessLayer.PrepareCommandToShowSysForm(workspaceId, sysId, formId, fpId, entityId, entityId2, out string exceptionString);
            if (!string.IsNullOrEmpty(exceptionString))
                return BadRequest(exceptionString);
            return new ObjectResult(result);
        }
        // --------------------------------------------------------------
        public LanlafenUserReportsController(ISysDataAccessLayer sysDataAccessLayer, WSDataAccessLayer wSDataAccessLayer, IExcelProcessor excelProcessor)
        {
            // All three collaborators come from dependency injection. WSDataAccessLayer is
            // requested as a concrete class, so that class itself must be registered in the
            // container.
            _sysDataAccessLayer = sysDataAccessLayer;
            _wSDataAccessLayer = wSDataAccessLayer;
            _excelProcessor = excelProcessor;
        }
        // --------------------------------------------------------------
    }
}
