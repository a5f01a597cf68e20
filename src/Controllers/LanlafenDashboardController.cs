/*
 * Serves a JSON API under api/dashboard that lets a signed-in user manage dashboard pages and
 * widgets and fetch the data behind report, diagram, merch, Fratio chart and gauge widgets. Every
 * action runs the same pipeline: test bit 8 of the ServiceAccessType claim through
 * HasDashboardAccess, read the user id from the LanlafenUserId claim, make one call on the WS data
 * layer, then map the result. A non-empty ExceptionString becomes 400 with that text. Some actions
 * turn a null Result into 404 or 403, and anything else is returned as the body. The controller
 * keeps no state between requests beyond its two injected data layers.
 */
using BaseServices.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using MinoTo;
using BaseServices.Repository.Contract;

namespace BaseServices.Controllers
{

    /// <summary>
    /// Each action route is appended to api/dashboard, and Produces forces the JSON formatter for
    /// every ObjectResult. The class has no ApiController attribute, so simple parameters missing
    /// from a route template bind from the query string, and failed bindings fall back to their
    /// default values without an automatic 400. For example, GET
    /// api/dashboard/chart?workspaceId=1&amp;fpId=2&amp;widgetId=3 fills all three ints, while
    /// omitting widgetId passes 0 on to the data layer. ModelState is never checked in any action.
    /// </summary>
    [Produces("application/json")]
    [Route("api/dashboard")]
    public class LanlafenDashboardController : Controller
    {
        /// <summary>
        /// Every action makes its single data call through this instance, so it owns all
        /// persistence and report evaluation for the dashboard. Each call returns either a wrapper
        /// with ExceptionString and Result or, for widget deletion, a plain string.
        /// </summary>
        protected readonly WSDataAccessLayer _wSDataAccessLayer;
        protected readonly ISysDataAccessLayer _sysDataAccessLayer;

        /// <summary>
        /// Both dependencies are resolved by the dependency injection container, so both types must
        /// be registered for the controller to be created. The constructor only stores them and
        /// does no work of its own.
        /// </summary>
        public LanlafenDashboardController(WSDataAccessLayer wSDataAccessLayer, ISysDataAccessLayer sysDataAccessLayer)
        {
            _wSDataAccessLayer = wSDataAccessLayer;
            _sysDataAccessLayer = sysDataAccessLayer;
        }

        /// <summary>
        /// Tests a single bit, value 8, and ignores all the others. For example, 12 is binary 1100,
        /// and 12 &amp; 8 = 8, so access is granted. 7 is 0111, and 7 &amp; 8 = 0, so access is
        /// denied. A negative value such as -1 has every bit set and passes. Every action calls
        /// this first, for reads and writes alike.
        /// </summary>
        private bool HasDashboardAccess(int serviceAccessType)
        {
            return (serviceAccessType & 8) == 8;
        }

        #region Pages

        /// <summary>
        /// GET pages/{workspaceId} returns the caller's pages in that workspace. The user id passed
        /// down comes from the token, so two users asking for the same workspaceId can receive
        /// different lists.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("pages/{workspaceId}")]      //get user dashboard pages
        [ProducesResponseType(200, Type = typeof(WebDashboardPage[]))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetUserDashboardPages(int workspaceId)
        {
            // This check runs before the user id is read, so a user without dashboard rights gets
            // 403 even if the LanlafenUserId claim is absent. If the ServiceAccessType claim is
            // missing, FirstOrDefault returns null and reading .Value throws. A value that is not
            // an integer makes int.Parse throw. Either way the request fails before Forbid can be
            // returned.
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            // The user id always comes from the token claim, never from the route or body. Every
            // data-layer call is therefore scoped to the caller. A missing or non-numeric
            // LanlafenUserId claim throws here instead of returning a status code.
            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The data layer reports failure through ExceptionString, not by throwing, so that
            // string must be checked before Result is used.
            var result = await _wSDataAccessLayer.GetUserDashboardPages(workspaceId, userId);

            // Any non-empty message is sent back to the client as the 400 body, exactly as the
            // data layer wrote it.
            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // Result is not null-checked here. With the default output formatters, a null value in
            // an ObjectResult is written as 204 No Content, not as JSON null.
            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Same listing as GetUserDashboardPages, with the page whose id is curpageId left out.
        /// Both ids are route segments.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("pages/allpagesExceptCurPage/{workspaceId}/{curpageId}")]      //get user dashboard pages except the current one
        [ProducesResponseType(200, Type = typeof(WebDashboardPage[]))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetUserDashboardPagesExceptCurPage(int workspaceId, int curpageId)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The data layer takes the user id before the page id, which is not the order of the
            // route segments.
            var result = await _wSDataAccessLayer.GetUserDashboardPagesExceptCurPage(workspaceId, userId, curpageId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// The body is bound as a bare JSON string, so the client must send a quoted literal such
        /// as "Sales", not an object like {"title":"Sales"}. A non-string JSON body fails to bind,
        /// and because ModelState is not checked, the data layer then receives a null title.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("pages/{workspaceId}/new")]      //create new user dashboard page. title sent in req body
        [ProducesResponseType(200, Type = typeof(WebDashboardPage))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> NewUserDashboardPage(int workspaceId, [FromBody] string title)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.NewUserDashboardPage(workspaceId, userId, title);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Only workspaceId is in the route, so the page id comes from the query, as in DELETE
        /// api/dashboard/pages/5?id=12. Without ?id, id stays 0 and that 0 is passed to the data
        /// layer.
        /// </summary>
        [HttpDelete]
        [Authorize]
        [Route("pages/{workspaceId}")]      //delete a user dashboard page
        [ProducesResponseType(200, Type = typeof(bool))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> DeleteUserDashboardPage(int workspaceId, int id)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The Boolean result from the data layer is returned as the JSON body on success.
            var result = await _wSDataAccessLayer.DeleteUserDashboardPage(workspaceId, userId, id);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// This route has two segments after pages, while the move route has three. The movewidget
        /// and layout routes start with literal segments, so these PUT templates do not collide.
        /// </summary>
        [HttpPut]
        [Authorize]
        [Route("pages/{workspaceId}/{id}")]      //set user dashboard page title
        [ProducesResponseType(200, Type = typeof(WebDashboardPage))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> ChangeUserDashboardPageTitle(int workspaceId, int id, [FromBody] string title)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The new title travels in the body as a bare JSON string, the same as for page
            // creation.
            var result = await _wSDataAccessLayer.ChangeUserDashboardPageTitle(workspaceId, userId, id, title);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// The up segment must be text that bool parses, such as true or false in any letter case.
        /// A value like 1 fails to bind and leaves up false, so the page moves in the false
        /// direction instead of returning an error.
        /// </summary>
        [HttpPut]
        [Authorize]
        [Route("pages/{workspaceId}/{id}/{up}")]      //move page view index up or down
        [ProducesResponseType(200, Type = typeof(WebDashboardPage))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> MoveUserDashboardPage(int workspaceId, int id, bool up)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.MoveUserDashboardPage(workspaceId, userId, id, up);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// pageId is the destination page and widgetId the widget being moved. Both are route
        /// segments, and userId is passed between workspaceId and pageId.
        /// </summary>
        [HttpPut]
        [Authorize]
        [Route("pages/movewidget/{workspaceId}/{pageId}/{widgetId}")]      //move a widget to a different page
        [ProducesResponseType(200, Type = typeof(WebDashboardPage))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> MoveDashboardWidgetToOtherPage(int workspaceId, int pageId, int widgetId)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.MoveDashboardWidgetToOtherPage(workspaceId, userId, pageId, widgetId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// The layout is taken from a single route segment. A value containing a slash must be
        /// URL-encoded, or the URL no longer matches this template.
        /// </summary>
        [HttpPut]
        [Authorize]
        [Route("pages/layout/{workspaceId}/{id}/{layout}")]      //set user dashboard page layout
        [ProducesResponseType(200, Type = typeof(WebDashboardPage))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> SetUserDashboardPageLayout(int workspaceId, int id, string layout)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.SetUserDashboardPageLayout(workspaceId, userId, id, layout);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        #endregion

        #region Widets

        /// <summary>
        /// GET widgets/{workspaceId}/{pageId} lists the widgets on one of the caller's pages. The
        /// data call takes the page id last, after the user id.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("widgets/{workspaceId}/{pageId}")]      //get user dashboard widgets of a page
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget[]))]
        [ProducesResponseType(401)]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetUserDashboardWidgets(int workspaceId, int pageId)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetUserDashboardWidgets(workspaceId, userId, pageId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Moves one widget's view index. It shares the widgets/{workspaceId}/... prefix with the
        /// widget listing but uses PUT and three segments, so the two do not conflict.
        /// </summary>
        [HttpPut]
        [Authorize]
        [Route("widgets/{workspaceId}/{id}/{up}")]      //move widget view index up or down
        [ProducesResponseType(200, Type = typeof(WebDashboardPage))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> MoveWidget(int workspaceId, int id, bool up)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // This call passes the widget id before the user id, the reverse of the page-move
            // call, and the order must match the data-layer signature.
            var result = await _wSDataAccessLayer.MoveWidget(workspaceId, id, userId, up);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        #endregion

        #region Reports

        #region Chart

        /// <summary>
        /// Only pageId comes from the route. The workspace, fp id and every chart setting come from
        /// the JSON body. If the body is missing or does not bind, chartParams is null, and the
        /// first member read throws before any data call is made.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("chart/{pageId}")]      //send report chart data to other page
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> SendChartToDashboard(int pageId, [FromBody] DashboardReportChartDataParams chartParams)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The body's fields are unpacked one by one in the data layer's parameter order. The
            // route's pageId and the token's userId are slotted in among them, so adding a field
            // to DashboardReportChartDataParams needs a matching argument here.
            var result = await _wSDataAccessLayer.AddUrReportWidgetToDatabase(chartParams.WorkspaceId, chartParams.FpId, userId,
                chartParams.ReportId, chartParams.ParamValues, chartParams.FilterExpressions,
                chartParams.SortExpressions, chartParams.HorizColumnFieldNo, chartParams.HorizColumnFieldNo2,
                chartParams.DateGroupingMethod, chartParams.VerticalColumnFieldNos, pageId, chartParams.Title, chartParams.ChartType);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Writes the current properties of a report chart widget. All ids except the user are
        /// route segments, and the widget definition is the JSON body.
        /// </summary>
        [HttpPut]
        [Authorize]
        [Route("chart/{workspaceId}/{fpId}/{pageId}")]      //set dashboard chart widget properties
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> SetDashboardChartProperties(int workspaceId, int fpId, int pageId, [FromBody] WebDashboardWidget widget)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            //send current props of widget to dashboardchart table
            var result = await _wSDataAccessLayer.SetDashboardChartProperties(workspaceId, fpId, pageId, userId, widget);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// All three ids bind from the query string, because the route has no parameters.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("chart")]      //get chart widget data (named PARAMS in doc)
        [ProducesResponseType(200, Type = typeof(LanlafenDashboardChartData))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetDashboardChartData(int workspaceId, int fpId, int widgetId)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetDashboardChartData(workspaceId, fpId, userId, widgetId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // A null Result with no ExceptionString is read as "no such widget for this user" and
            // yields 404 with an empty body.
            if (result.Result == null)
                return NotFound();

            return new ObjectResult(result.Result);
        }
        #endregion 

        #region Diagram

        /// <summary>
        /// Reads one diagram widget's data. The widget id parameter is named id here, so the query
        /// key is id, not widgetId as in the chart endpoint.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("diagram")]      //get acc report widget data (named PARAMS in doc)
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetAccChartData(int workspaceId, int fpId, int id)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetAccChartData(workspaceId, fpId, userId, id);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            if (result.Result == null)
                return NotFound();

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Lists the available diagrams for a workspace and fp id, both taken from the query
        /// string.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("diagrams")]      //get acc diagram widget collections
        [ProducesResponseType(200, Type = typeof(AccDiagramPublic[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetAccCharts(int workspaceId, int fpId)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetAccDiagrams(workspaceId, fpId, userId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // A null Result becomes 403 through StatusCode(403), which only sets the status code.
            // Forbid() would instead run the authentication handler's forbid step, which for some
            // schemes responds differently, such as with a redirect.
            if (result.Result == null)
                return StatusCode(403);

            return new ObjectResult(result.Result);
        }


        /// <summary>
        /// Stores a diagram widget on a page. All ids except the user come from the route, and the
        /// widget is the JSON body.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("diagram/{workspaceId}/{fpId}/{pageId}")]      //send diag report to dashboard
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> SetDashboardAccChart(int workspaceId, int fpId, int pageId, [FromBody] WebDashboardWidget widget)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            //send current props of widget to dashboardchart table
            var result = await _wSDataAccessLayer.SetDashboardAccChart(workspaceId, fpId, userId, pageId, widget);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // In the setters, a null Result is turned into 403, not 404, matching the other write
            // actions for diagram, merch and Fratio widgets.
            if (result.Result == null)
                return StatusCode(403);

            return new ObjectResult(result.Result);
        }

        #endregion 

        #region Merch

        /// <summary>
        /// Stores a merch report widget on a page. The route and body layout are the same as for
        /// the diagram and Fratio setters.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("merchchart/{workspaceId}/{fpId}/{pageId}")]      //send merch report to dashboard
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> SetDashboardMerchChart(int workspaceId, int fpId, int pageId, [FromBody] WebDashboardWidget widget)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            //send current props of widget to dashboardchart table
            var result = await _wSDataAccessLayer.SetDashboardMerchChart(workspaceId, fpId, userId, pageId, widget);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            if (result.Result == null)
                return StatusCode(403);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Reads merch widget data from query parameters workspaceId, fpId and id. A null Result
        /// gives an empty 404.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("merchchart")]      //get merch report widget data
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetMerchChartData(int workspaceId, int fpId, int id)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetMerchChartData(workspaceId, fpId, userId, id);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            if (result.Result == null)
                return NotFound();

            return new ObjectResult(result.Result);
        }

        #endregion

        #region Fratio Chart

        /// <summary>
        /// Stores a Fratio chart widget on a page. The ids come from the route, the widget from the
        /// body, and a null Result is reported as 403.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("fratiochart/{workspaceId}/{fpId}/{pageId}")]      //send Fratio chart to dashboard
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> SetDashboardFratioChart(int workspaceId, int fpId, int pageId, [FromBody] WebDashboardWidget widget)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            //send current props of widget to dashboardchart table
            var result = await _wSDataAccessLayer.SetDashboardFratioChart(workspaceId, fpId, userId, pageId, widget);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            if (result.Result == null)
                return StatusCode(403);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Reads a stored Fratio chart widget by its id, with all three ids given in the query
        /// string.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("fratiochart")]      //get Fratio report widget data
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetFRatioChartData(int workspaceId, int fpId, int id)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetFRatioChartData(workspaceId, fpId, userId, id);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            if (result.Result == null)
                return NotFound();

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Instead of looking up a stored widget by id, this takes the whole widget definition in
        /// the request body. That is why this read is a POST, while workspaceId and fpId still bind
        /// from the query string.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("fratiochartwidget")]      //get Fratio report widget data
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetFRatioChartDataByWidget(int workspaceId, int fpId, [FromBody] WebDashboardWidget fratioChart)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // The body widget is passed through unchanged. If the body does not bind, fratioChart
            // is null and that null reaches the data layer.
            var result = await _wSDataAccessLayer.GetFRatioChartDataByWidget(workspaceId, fpId, userId, fratioChart);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            if (result.Result == null)
                return NotFound();

            return new ObjectResult(result.Result);
        }

        #endregion

        #endregion

        #region Report Data

        /// <summary>
        /// Report parameter values arrive as a JSON array of strings in the body, for example
        /// ["a","b"]. The array is passed on as-is, so the order of its entries is left to the data
        /// layer.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("report/chart/{workspaceId}/{fpId}/{reportId}")]      //get chart widget data by report (named PARAMS in doc)
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetReportDashboardChartData(int workspaceId, int fpId, int reportId, [FromBody] string[] values)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetReportDashboardChartData(workspaceId, fpId, userId, reportId, values);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // A null Result gives 404, the same as the other data-read actions.
            if (result.Result == null)
                return NotFound();

            return new ObjectResult(result.Result);
        }

        #endregion

        #region Delete Chart

        /// <summary>
        /// پاک کردن، نمودار یا آزمون نسبتی
        /// </summary>
        [HttpDelete]
        [Authorize]
        [Route("widget")]   //delete dashboard chart
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        public async Task<IActionResult> DeleteDashboardChart(int workspaceId, int id)
        {
            // Deletes one widget by id, taken from the query as DELETE
            // api/dashboard/widget?workspaceId=1&id=7. A missing id binds as 0.
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            // This data-layer call returns a bare string, not a result wrapper. A null or empty
            // string means success, and anything else is the error text.
            var result = await _wSDataAccessLayer.DeleteDashboardWidget(workspaceId, userId, id);

            if (!string.IsNullOrEmpty(result))
                return BadRequest(result);

            // Success returns 200 with no body, because there is no result object to send.
            return Ok();
        }
        #endregion

        #region Non-Report Source Data

        /// <summary>
        /// Lists the report sources available to the caller in a workspace. workspaceId is read
        /// from the query string, and a null Result is not checked.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("reports")]      //get dashboard chart sources
        [ProducesResponseType(200, Type = typeof(URReport[]))]
        [ProducesResponseType(401)]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetDashboardChartSources(int workspaceId)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetDashboardChartSources(workspaceId, userId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Returns the data of one report for the given parameter values. The values travel in the
        /// body as a JSON string array, like in GetReportDashboardChartData.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("sampledata/{workspaceId}/{fpId}/{reportId}")]      //get report data
        [ProducesResponseType(200, Type = typeof(LanlafenDashboardUserReportData))]
        [ProducesResponseType(401)]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetDashboardSourceData(int workspaceId, int fpId, int reportId, [FromBody] string[] values)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetDashboardSourceData(workspaceId, fpId, userId, reportId, values);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            return new ObjectResult(result.Result);
        }

        #endregion

        #region FRatio

        /// <summary>
        /// ranged is optional in the query and defaults to false, so GET
        /// api/dashboard/formulas?workspaceId=1 and ...&amp;ranged=false do the same thing.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("formulas")]      //get formula list
        [ProducesResponseType(200, Type = typeof(FRFormula[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetFormulaList(int workspaceId, bool ranged = false)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetFormulaList(workspaceId, userId, ranged);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            // A null formula list is reported as 403, not 404.
            if (result.Result == null)
                return StatusCode(403);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Stores a Fratio gauge widget on a page. The shape is the same as the Fratio chart
        /// setter, with ids from the route and the widget from the body.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("fratiogauge/{workspaceId}/{fpId}/{pageId}")]      //send Fratio gauge to dashboard
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> SetDashboardFratioGauge(int workspaceId, int fpId, int pageId, [FromBody] WebDashboardWidget widget)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            //send current props of widget to dashboardchart table
            var result = await _wSDataAccessLayer.SetDashboardFratioGauge(workspaceId, fpId, userId, pageId, widget);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            if (result.Result == null)
                return StatusCode(403);

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Reads the current value for a stored gauge widget, with ids from the query string. A
        /// null Result gives an empty 404, like the other widget reads.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("fratiogauge")]      //get Fratio gauge widget data
        [ProducesResponseType(200, Type = typeof(WebDashboardWidget))]
        [ProducesResponseType(422, Type = typeof(string[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404, Type = typeof(string))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Dashboard API" })]
        public async Task<IActionResult> GetFRatioValue(int workspaceId, int fpId, int id)
        {
            if (!HasDashboardAccess(int.Parse(User.Claims.FirstOrDefault(c => c.Type == "ServiceAccessType").Value)))
                return Forbid();

            int userId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId").Value);

            var result = await _wSDataAccessLayer.GetFRatioValue(workspaceId, fpId, userId, id);

            if (!string.IsNullOrEmpty(result.ExceptionString))
                return BadRequest(result.ExceptionString);

            if (result.Result == null)
                return NotFound();

            return new ObjectResult(result.Result);
        }

        #endregion

    }


}
