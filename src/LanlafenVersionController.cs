/*
 * Version and client-URL information under api/version. The service version is read from the
 * running assembly file, and the client URLs are passed through from properties of the workspace
 * data layer without authorization. Database and web XML versions are looked up per workspace and
 * require an authorized caller. The changelog endpoint fetches a JSON file from this same server
 * over HTTP and relays it. The web XML changelog falls back to the first workspace listed for user
 * id 1 when the given id is below 1.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Data;
using System.Data.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System.Reflection;
using System.Diagnostics;
using MinoTo;
using BaseServices.Repository.Contract;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

namespace BaseServices
{
    [Route("api/version")]
    [Produces("application/json")]
    public class LanlafenVersionController : Controller
    {
        private readonly WSDataAccessLayer _wsDataAccessLayer;
        private readonly ISysDataAccessLayer _sysDataAccessLayer;

        [HttpGet]
        [Route("service")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Version API" })]
        public IActionResult ServerVersion()
        {
            // The executing assembly is this service's own DLL, and its FileVersion is read from
            // the file on disk.
            var assembly = Assembly.GetExecutingAssembly();
            var fileInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

            return new ObjectResult(fileInfo.FileVersion);
        }

        [HttpGet]
        [Route("webshellurl")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Version API" })]
        public IActionResult GetWebshellClientUrl()
        {
            // Returns the configured value as it stands, with no authorization and no per-user
            // variation.
            return new ObjectResult(_wsDataAccessLayer.WebshellClientUrl);
        }

        [HttpGet]
        [Route("cartableurl")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Version API" })]
        public IActionResult GetCartableClientUrl()
        {
            return new ObjectResult(_wsDataAccessLayer.CartableClientUrl);
        }

        [HttpGet]
        [Route("dashboardurl")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Version API" })]
        public IActionResult GetDashboardClientUrl()
        {
            return new ObjectResult(_wsDataAccessLayer.DashboardClientUrl);
        }

        [HttpGet]
        [Route("clienturl")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Version API" })]
        public IActionResult GetClientUrl(string appName)
        {
            // Matching is case-sensitive. For example, "Cartable" or a missing appName falls to
            // the default branch and gets a 400.
            switch (appName)
            {
                case "cartable":
                    return new ObjectResult(_wsDataAccessLayer.CartableClientUrl);
                case "dashboard":
                    return new ObjectResult(_wsDataAccessLayer.DashboardClientUrl);
                case "calendar":
                    // The calendar URL is reachable only through this route, because no dedicated
                    // endpoint exists for it.
                    return new ObjectResult(_wsDataAccessLayer.CalendarClientUrl);
                default:
                    return BadRequest("appName acceptable values: cartable, dashboard, calendar");
            }
        }

        [HttpGet]
        [Route("changelog")]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.FileResult), 200)]
        [ProducesResponseType(typeof(string), 400)]
        [SwaggerOperation(Tags = new[] { "Version API" })]
        public async Task<IActionResult> Changelog(bool filterByDisplayType)
        {
            try
            {
                // A true filter flag is refused with a 400 before any HTTP call is made.
                if (filterByDisplayType)
                    return BadRequest("فیلتر بر اساس نوع نمایش پیاده\u200Cسازی نشده است");

                // A new HttpClient is created per request and disposed when the using block ends.
                using (var client = new HttpClient())
                {
                    string url = $"{Request.Scheme}://localhost:{HttpContext.Connection.LocalPort}/changelog/items.json";

                    var response = await client.GetAsync(url);

                    // Any status other than 200, including other 2xx codes, produces a 400 without
                    // reading the body.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        return BadRequest($"Failed to retrieve json response.");
                    }
                    response.EnsureSuccessStatusCode();
                    string responseBody = await response.Content.ReadAsStringAsync();
                    // The text is re-encoded as UTF-8 bytes and returned as a file result with a
                    // JSON content type.
                    return File(Encoding.UTF8.GetBytes(responseBody), "application/json");
                }
            }
            catch (Exception)
            {
                // Connection failures and other exceptions from the loopback call end in the same
                // 400 message.
                return BadRequest("Failed to retrieve json response.");
            }
        }

        [HttpGet]
        [Authorize]
        [Route("db")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Version API" })]
        public IActionResult DatabaseVersion(int workspaceId)
        {
            // A null version signals failure, and errorMessage becomes the 400 body.
            string dbVersion = _wsDataAccessLayer.GetDatabaseVersion(workspaceId, out string errorMessage);
            if (dbVersion == null)
                return BadRequest(errorMessage);

            return new ObjectResult(dbVersion);
        }

        [HttpGet]
        [Authorize]
        [Route("webxmlversion")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Version API" })]
        public IActionResult WebXmlVersion(int workspaceId)
        {
            // Same contract as the database version: a null result means failure and is explained
            // by errorMessage.
            string webVersion = _wsDataAccessLayer.GetWebXmlVersion(workspaceId, out string errorMessage);
            if (webVersion == null)
                return BadRequest(errorMessage);

            return new ObjectResult(webVersion);
        }

        [HttpGet]
        [Route("webxmlchangelog")]
        [ProducesResponseType(200, Type = typeof(URWebChangeLog[]))]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "Version API" })]
        public IActionResult WebXmlChangeLog(int workspaceId)
        {
            // Ids below 1, including the 0 bound when the query parameter is omitted, trigger the
            // fallback.
            if (workspaceId < 1)
            {
                // Lists the workspaces accessible to user id 1 and ignores msg. If none come back,
                // workspaceId keeps its original value and is passed on unchanged.
                WorkSpace[] workSpaces = _sysDataAccessLayer.GetUserAccessibleWorkspaces(1, false, out string msg);
                if (workSpaces != null && workSpaces.Length > 0)
                    workspaceId = workSpaces[0].Id;
            }

            // A null result becomes a 400, while an empty array still returns 200.
            URWebChangeLog[] webChangeLog = _wsDataAccessLayer.GetReportsWebChangeLog(workspaceId, out string errorMessage);
            if (webChangeLog == null)
                return BadRequest(errorMessage);

            return new ObjectResult(webChangeLog);
        }

        /// <summary>
        /// Both data layers are supplied by dependency injection and only stored here.
        /// </summary>
        public LanlafenVersionController(WSDataAccessLayer wsDataAccessLayer, ISysDataAccessLayer sysDataAccessLayer)
        {
            _wsDataAccessLayer = wsDataAccessLayer;
            _sysDataAccessLayer = sysDataAccessLayer;
        }
    }
}
