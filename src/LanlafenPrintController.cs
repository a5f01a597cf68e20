/*
 * Print endpoints under api/print for authenticated callers. Post and QuickPrint take the user id
 * from the LanlafenUserId claim and ask a lower layer to export a report to a file. They stream
 * that file back as a PDF, and a null path becomes a 400 carrying the layer's error message. The
 * setdefault and setdefvariant endpoints store per-user print preferences through the system data
 * layer and answer true on success. All three collaborators come in through the constructor.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.IO;
using Swashbuckle.AspNetCore.Annotations;

using MinoTo;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authorization;
using BaseServices.Repository.Contract;

namespace BaseServices
{
    [Route("api/print")]
    [Produces("application/json")]
    public class LanlafenPrintController : Controller
    {
        private readonly ILanlafenPrint _lanlafenPrint;
        private readonly ISysDataAccessLayer _sysDataAccessLayer;
        private readonly WSDataAccessLayer _wsDataAccessLayer;


        [HttpPost]
        [Authorize]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.FileResult), 200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "Print API" })]
        public IActionResult Post([FromBody] PrintReportParams printReportParams)
        {
            // The claim value is parsed as an int, so a missing claim or a non-numeric value
            // throws here, before any report work starts.
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId")).Value);
            // procName stays empty when no saved user report is named or the lookup finds nothing,
            // and the empty string is passed on to PrintReport.
            string procName = "";
            // A UserReportId of 0 means no saved user report, so only a non-zero id looks up the
            // stored procedure name.
            if (printReportParams.UserReportId != 0)
            {
                // The out value is discarded, and only a null result is checked.
                URReport urReport = _wsDataAccessLayer.GetReportInfo(printReportParams.WorkspaceId, printReportParams.UserReportId, out _);
                if (urReport != null)
                    procName = urReport.ProcName;
            }

            // PrintReport returns the path of the exported file, or null with errMsg filled in.
            string exportPath = _lanlafenPrint.PrintReport(userId, printReportParams.WorkspaceId, printReportParams.FPId, printReportParams.SubsystemId, printReportParams.ReportName,
                                          printReportParams.ParamTypes, printReportParams.ParamValues, printReportParams.FilterExpressions,
                                            printReportParams.SortExpressions, procName, out string errMsg);

            if (exportPath == null)
                return BadRequest(errMsg);

            try
            {
                // File takes ownership of the stream and disposes it after the response is
                // written. If the path cannot be opened, the constructor throws and the catch
                // below handles it.
                FileStream fileGenerated = new FileStream(exportPath, FileMode.Open);
                return File(fileGenerated, "application/pdf");
            }
            catch (Exception ex)
            {
                // The full exception text, including its stack trace, becomes the 400 body.
                return BadRequest(ex.ToString());
            }
        }

        [HttpPost]
        [Authorize]
        [Route("quickprint")]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.FileResult), 200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "Print API" })]
        public IActionResult QuickPrint([FromBody] QuickPrintParams quickprintParams)
        {
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId")).Value);

            // Unlike Post, this goes straight to the workspace data layer with no procedure
            // lookup, and it also passes display texts and column widths.
            string exportPath = _wsDataAccessLayer.QuickPrint(quickprintParams.WorkspaceId, quickprintParams.FPId, userId,
                                          quickprintParams.ReportId, quickprintParams.ParamValues, quickprintParams.ParamTexts,
                                           quickprintParams.ColumnWidths, quickprintParams.FilterExpressions,
                                            quickprintParams.SortExpressions, out string errMsg);

            if (exportPath == null)
                return BadRequest(errMsg);

            try
            {
                // The stream is disposed by the file result once it has been sent.
                FileStream fileGenerated = new FileStream(exportPath, FileMode.Open);
                return File(fileGenerated, "application/pdf");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }

        }

        [HttpPost]
        [Authorize]
        [Route("setdefault")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "Print API" })]
        public IActionResult SetPrintReportUserDefault([FromBody] PrintReportUserDefaultParams printReportUserDefaultParams)
        {
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId")).Value);

            // For this user, the report identified by KeyReportName gets DefaultReportName as its
            // default.
            bool succeeded = _sysDataAccessLayer.SetPrintReportUserDefault(userId, printReportUserDefaultParams.KeyReportName, printReportUserDefaultParams.DefaultReportName, out string errMsg);
            if (!succeeded)
                return BadRequest(errMsg);

            // The success body is the literal true, matching the declared bool 200 response.
            return new ObjectResult(true);
        }
        [HttpPost]
        [Authorize]
        [Route("setdefvariant")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "Print API" })]
        public IActionResult SetDefaultPrintVariant([FromBody] PrintReportUserDefaultVariantParams printReportDefaultVariantParams)
        {
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId")).Value);

            // Records PrintId as this user's default print variant for ReportId, and errMsg
            // explains a false result.
            bool succeeded = _sysDataAccessLayer.SetDefaultPrintVariant(userId, printReportDefaultVariantParams.ReportId,
                                                                    printReportDefaultVariantParams.PrintId, out string errMsg);
            if (!succeeded)
                return BadRequest(errMsg);

            return new ObjectResult(true);
        }

        public LanlafenPrintController(ILanlafenPrint lanlafenPrint, ISysDataAccessLayer sysDataAccessLayer, WSDataAccessLayer wsDataAccessLayer)
        {
            _lanlafenPrint = lanlafenPrint;
            _sysDataAccessLayer = sysDataAccessLayer;
            _wsDataAccessLayer = wsDataAccessLayer;
        }
    }
}
