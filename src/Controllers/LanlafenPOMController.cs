/*
 * Exposes the production-information endpoints under api/pom, covering daily production headers,
 * their input and output production rows, and lookups for operation orders, shifts, stations and
 * orders. Most actions take the same path: read the user id from the "LanlafenUserId" claim, ask
 * _sysDataAccessLayer.SEC_GetRight for a View, Editable or Delete right on the fmPOMProducingInfo
 * form, call the matching method on _wSDataAccessLayer, then return 400 with the result's
 * ExceptionString if it is non-empty, or wrap result.Result in an ObjectResult otherwise. The
 * lookup and validation actions from GetPOMOperationOrdersAsync through GetPOMOrdersAsync make no
 * SEC_GetRight call and rely only on [Authorize]. The two injected data access layers are the only
 * state the actions share.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Swashbuckle.AspNetCore.Annotations;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using MinoTo;
using BaseServices.Controllers;
using BaseServices.Enums;
using BaseServices.Repository.Contract;

namespace BaseServices.Controllers
{
    /// <summary>
    /// The class route prefix combines with each action's Route, so a request such as GET
    /// api/pom/productinfolist?workspaceId=1&amp;fpid=3&amp;status=... reaches
    /// GetPOMProductInfoAsync, and results are serialized as JSON.
    /// </summary>
    [Produces("application/json")]
    [Route("api/pom")]
    public class LanlafenPOMController : Controller
    {
        /// <summary>
        /// Performs every data read and write in this controller; each action reads its outcome
        /// from the returned object's ExceptionString and Result.
        /// </summary>
        protected readonly WSDataAccessLayer _wSDataAccessLayer;
        /// <summary>
        /// Used only for SEC_GetRight permission checks, keyed by subsystem, form, right position
        /// and user id.
        /// </summary>
        protected readonly ISysDataAccessLayer _sysDataAccessLayer;

        /// <summary>
        /// ASP.NET Core's dependency injection supplies both layers when it creates the controller
        /// for a request.
        /// </summary>
        public LanlafenPOMController(WSDataAccessLayer wSDataAccessLayer, ISysDataAccessLayer sysDataAccessLayer)
        {
            this._wSDataAccessLayer = wSDataAccessLayer;
            this._sysDataAccessLayer = sysDataAccessLayer;
        }

        /// <summary>
        /// دریافت اطلاعات تولید محصول (گزارش تولید روزانه) بر حسب ورک اسپیس، فرآیند تولید و وضعیت گزارش تولید روزانه
        /// </summary>
        /// <param name="fpid">شناسه فرآیند تولید</param>
        /// <param name="status">وضعیت گزارش تولید روزانه</param>
        /// <response code="200">لیست محصولات اطلاعات تولید روزانه با موفقیت برگشت داده شد</response>
        /// <response code="401">کاربر جاری احراز هویت نشده است</response>
        /// <response code="403">کاربر جاری فاقد دسترسی جاری است</response>
        /// <response code="400">در انجام عملیات خطایی رخ داده که شرح آن در متن خطا وجود دارد</response>
        [HttpGet]
        [Route("productinfolist")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(POMProductInfoModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        public async Task<IActionResult> GetPOMProductInfoAsync(int workspaceId, int fpid, POMProductInfoStatus status)
        {
            // If the token has no "LanlafenUserId" claim, FirstOrDefault yields null and reading
            // .Value throws. If the value is not an integer, int.Parse throws a FormatException.
            // Either way the action ends before any permission or data call.
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type.Equals("LanlafenUserId"))).Value);

            // The right check runs before any data access, so a user without View on
            // fmPOMProducingInfo gets 403 with the Persian message and the data layer is never
            // called.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.POM, ACC_FORM.fmPOMProducingInfo, AccessRightPos.View, userId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم ثبت آمار است.");
            }

            // The arguments go in a different order from the action's own parameters: workspaceId,
            // userId, status, then fpid. The user id is forwarded along with the filters. The
            // action has no route tokens, so workspaceId, fpid and status all bind from the query
            // string, and an absent int binds as 0.
            var result = await _wSDataAccessLayer.GetPOMProductInfoAsync(workspaceId, userId, status, fpid);

            // An error takes precedence over Result: any non-empty ExceptionString becomes a 400
            // whose body is that text, even if Result is also set.
            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            // An ObjectResult with no explicit status code is sent as 200, and Result is
            // serialized as the response body.
            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// اطلاعات تولید  بر حسب کد محصول، شناسه فرآیند تولید و ورک اسپیس  
        /// </summary>
        /// <param name="pinfoid">شناسه اطلاعات تولید</param>
        /// <param name="fpid">شناسه فرآیند تولید</param>
        /// <param name="stationid">شناسه ایستگاه کاری</param>
        /// <param name="endproductid">شناسه محصول نهایی در اطلاعات تولید</param>
        /// <param name="workspaceId">شماره ورک اسپیس</param>
        /// <response code="200">اطلاعات تولید با موفقیت برگشت داده شد</response>
        /// <response code="401">کاربر جاری احراز هویت نشده است</response>
        /// <response code="403">کاربر جاری فاقد دسترسی جاری است</response>
        /// <response code="400">در انجام عملیات خطایی رخ داده که شرح آن در متن خطا وجود دارد</response>
        [HttpGet]
        [Route("pinfoproductionlist")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(POMProductInfoProductionModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        public async Task<IActionResult> GetPOMProductInfoProductionAsync(int pinfoid, int fpid, int stationid, int endproductid, int workspaceId)
        {
            // Uses the same claim parsing as the other actions; here the user id is used only for
            // the permission check below.
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type.Equals("LanlafenUserId"))).Value);

            // Reading detail rows needs only the View right, the same one the header list needs.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.POM, ACC_FORM.fmPOMProducingInfo, AccessRightPos.View, userId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم ثبت آمار است.");
            }

            // All five identifiers come from the query string. Unlike GetPOMProductInfoAsync, no
            // user id is passed, so the data layer receives only the production-info, process,
            // station, end-product and workspace keys.
            var result = await _wSDataAccessLayer.GetPOMProductInfoProductionAsync(pinfoid, fpid, stationid, endproductid, workspaceId);

            // Uses the same error convention as the other actions: a non-empty ExceptionString
            // becomes a 400.
            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            // On success, the data layer's Result is returned as the 200 body.
            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// ثبت و یا اصلاح اطلاعات تولید
        /// </summary>
        /// <param name="fpId">شناسه فرآیند تولید</param>
        /// <param name="productInfoId">شناسه محصول نهایی در ردیف اطلاعات تولید</param>
        /// <param name="pomproduction">اطلاعات تولید</param>
        [HttpPost]
        [Authorize]
        [Route("pomproduction/new/{workspaceId}/{fpId}/{productInfoId}")]
        [ProducesResponseType(200, Type = typeof(POMProductInfoProductionModel))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        public async Task<IActionResult> NewOrUpdatePOMProductInfoProduction(int workspaceId, int fpId, int productInfoId, [FromBody] POMProductInfoProductionModel pomproduction)
        {
            // The caller's identity is needed only for the Editable check that follows; the save
            // call itself does not receive it.
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type.Equals("LanlafenUserId"))).Value);

            // Creating and updating share one endpoint and need the Editable right; View alone is
            // not enough.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.POM, ACC_FORM.fmPOMProducingInfo, AccessRightPos.Editable, userId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد فرم ثبت آمار است.");
            }

            // workspaceId, fpId and productInfoId come from the route segments, and the row comes
            // from the JSON body. The action does not inspect the body, so whatever model binding
            // produces is handed to the data layer, which decides whether to create or update.
            var result = await _wSDataAccessLayer.NewOrUpdatePOMProductInfoProduction(workspaceId, fpId, productInfoId, pomproduction);

            // Rejections from the data layer, such as a failed save, come back to the client as
            // 400 with the error text.
            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            // On success, Result is returned as the 200 body; the declared response type is the
            // production model.
            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// The route tokens {FPId} and {Id} bind to the parameters FPId and id, because route
        /// values match parameter names without regard to case.
        /// </summary>
        [HttpDelete]
        [Authorize]
        [Route("pomproduction/delete/{workspaceId}/{FPId}/{Id}")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]

        public async Task<IActionResult> DeletePOMProductInfoProduction(int workspaceId,int FPId, int id)
        {

            // As elsewhere, a missing or non-numeric "LanlafenUserId" claim throws here, before
            // the Delete check.
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type.Equals("LanlafenUserId"))).Value);

            // Deleting needs its own Delete right position, separate from the Editable right used
            // by the save endpoints.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.POM, ACC_FORM.fmPOMProducingInfo, AccessRightPos.Delete, userId))
            {
                return StatusCode(403, "کاربر جاری فاقد حذف ایجاد فرم ثبت آمار است.");
            }

            // The workspace, the process id and the row id go to the data layer; the declared 200
            // type for its Result is bool.
            var result = await _wSDataAccessLayer.DeletePOMProductInfoProduction(workspaceId, FPId,id);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// Mirrors pinfoproductionlist for output production rows. It takes the same five query
        /// parameters and needs the same View right, but calls the OutPut variant of the data
        /// method.
        /// </summary>
        [HttpGet]
        [Route("pinfooutputproductionlist")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(POMProductInfoOutPutProductionModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        public async Task<IActionResult> GetPOMProductInfoOutPutProductionAsync(int pinfoid, int fpid, int stationid, int endproductid, int workspaceId)
        {
            // The user id is used only to check the View right before the output rows are read.
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type.Equals("LanlafenUserId"))).Value);

            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.POM, ACC_FORM.fmPOMProducingInfo, AccessRightPos.View, userId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم ثبت آمار است.");
            }

            // As with input production rows, no user id reaches the data layer for this read.
            var result = await _wSDataAccessLayer.GetPOMProductInfoOutPutProductionAsync(pinfoid, fpid, stationid, endproductid, workspaceId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// The delete counterpart for output production rows. It has the same route shape and
        /// Delete right as pomproduction/delete but calls DeletePOMOutPutProductInfoProduction.
        /// </summary>
        [HttpDelete]
        [Authorize]
        [Route("pomoutputproduction/delete/{workspaceId}/{FPId}/{Id}")]
        [ProducesResponseType(200, Type = typeof(bool))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]

        public async Task<IActionResult> DeletePOMOutPutProductInfoProduction(int workspaceId, int FPId, int id)
        {

            // The claim must be present and numeric, or the action throws before the Delete check.
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type.Equals("LanlafenUserId"))).Value);

            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.POM, ACC_FORM.fmPOMProducingInfo, AccessRightPos.Delete, userId))
            {
                return StatusCode(403, "کاربر جاری فاقد حذف ایجاد فرم ثبت آمار است.");
            }

            // The id from the route names the output row to remove, scoped by workspace and
            // process.
            var result = await _wSDataAccessLayer.DeletePOMOutPutProductInfoProduction(workspaceId, FPId, id);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// The create-or-update endpoint for output rows. The body binds to
        /// POMProductInfoOutPutProductionModel, and the route keys match those of
        /// pomproduction/new.
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("pomoutputproduction/new/{workspaceId}/{fpId}/{productInfoId}")]
        [ProducesResponseType(200, Type = typeof(POMProductInfoProductionModel))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        public async Task<IActionResult> NewOrUpdatePOMInfoOutPutProduction(int workspaceId, int fpId, int productInfoId, [FromBody] POMProductInfoOutPutProductionModel pomoutput)
        {
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type.Equals("LanlafenUserId"))).Value);

            // Saving output rows uses the same Editable right on fmPOMProducingInfo as saving
            // input rows.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.POM, ACC_FORM.fmPOMProducingInfo, AccessRightPos.Editable, userId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد فرم ثبت آمار است.");
            }

            // The route keys and the body model go to the data layer; the user id does not.
            var result = await _wSDataAccessLayer.NewOrUpdatePOMInfoOutPutProduction(workspaceId, fpId, productInfoId, pomoutput);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            // A successful save returns the data layer's Result as the 200 body.
            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// دریافت فهرست دستوربرنامه‌های تولید بر حسب ایستگاه کاری و محصول نهایی
        /// </summary>
        /// <param name="stationid">شماره ایستگاه کاری</param>
        /// <param name="endproductid">شماره محصول نهایی</param>
        /// <param name="workspaceId">شماره ورک اسپیس</param>
        /// <response code="200">دستوربرنامه‌های تولید با موفقیت برگشت داده شد</response>
        /// <response code="401">کاربر جاری احراز هویت نشده است</response>
        /// <response code="403">کاربر جاری فاقد دسترسی جاری است</response>
        /// <response code="400">در انجام عملیات خطایی رخ داده که شرح آن در متن خطا وجود دارد</response>
        [HttpGet]
        [Route("pomoperationorderlist/{stationid}/{endproductid}/{workspaceId}")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(POMOperationOrderModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        public async Task<IActionResult> GetPOMOperationOrdersAsync(int stationid, int endproductid, int workspaceId)
        {
            // The user id is read but no SEC_GetRight call follows. The id is passed to the data
            // layer as the last argument, after the station, end product and workspace from the
            // route.
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type.Equals("LanlafenUserId"))).Value);

            // A missing or non-numeric claim still throws on the line above, so this call only
            // runs for tokens that carry a numeric "LanlafenUserId".
            var result = await _wSDataAccessLayer.GetPOMOperationOrdersAsync(stationid, endproductid, workspaceId, userId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// بررسی اینکه آیا بعد از دستور برنامه تولید تغییری در راهنمای تولید وجود دارد یا خیر 
        /// </summary>
        [HttpGet]
        [Route("pomoperationorderisvalid/{bomid}/{opid}/{workspaceId}")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        public async Task<IActionResult> IsValidOperationOrderAsync(int bomid, int opid, int workspaceId)
        {


            // No claim is read and no right is checked, so any authenticated caller can run this
            // check. Per its summary, it reports whether the production guide changed after the
            // operation order; the declared 200 type is bool.
            var result = await _wSDataAccessLayer.IsValidOperationOrderAsync(bomid, opid, workspaceId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// بررسی معتبر بودن مقدار وارد شده در فرم اطلاعات تولید نسبت به نوع و کارکرد حواله انبار حوالجات ملحوظ در دستور برنامه تولید 
        /// </summary>
        [HttpGet]
        [Route("pomoperationorderamountisvalid/{orderid}/{fpid}/{amount}/{workspaceId}")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(bool))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        public async Task<IActionResult> IsValidOrderAmountAsync(int orderid, int fpid, double amount, int workspaceId)
        {


            // The amount binds from a route segment, so GET
            // .../pomoperationorderamountisvalid/7/3/12.5/1 gives orderid 7, fpid 3, amount 12.5
            // and workspaceId 1. Route values are parsed with the invariant culture, so the
            // decimal separator is a dot.
            var result = await _wSDataAccessLayer.IsValidOrderAmountAsync(orderid, fpid, amount, workspaceId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            return new ObjectResult(result.Result);
        }

        [HttpGet]
        [Route("pomshiftlist/{workspaceId}")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(POMShiftModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        public async Task<IActionResult> GetPOMShiftAsync(int workspaceId)
        {

            // Takes only the workspace id, with no user filter or right check, so every
            // authenticated caller gets the same shift list for a workspace.
            var result = await _wSDataAccessLayer.GetPOMShiftAsync(workspaceId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            return new ObjectResult(result.Result);
        }

        [HttpGet]
        [Route("pomstationlist/{workspaceId}")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(POMStation))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        public async Task<IActionResult> GetPOMStationAsync(int workspaceId)
        {

            // As with shifts, the station list depends only on workspaceId from the route.
            var result = await _wSDataAccessLayer.GetPOMStationAsync(workspaceId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            return new ObjectResult(result.Result);
        }

        [HttpGet]
        [Route("pomorderlist/{workspaceId}/{fpid}/{stationid}")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(POMOrderModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        public async Task<IActionResult> GetPOMOrdersAsync(int workspaceId, int fpid, int stationid)
        {

            // The route order is workspaceId, fpid, stationid, matching this call's argument
            // order; no user id is involved.
            var result = await _wSDataAccessLayer.GetPOMOrdersAsync(workspaceId, fpid, stationid);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            return new ObjectResult(result.Result);
        }

        /// <summary>
        /// ثبت / اصلاح داده‌های تولید
        /// </summary>
        /// <param name="productInfoModel">داده‌های تولید</param>
        [HttpPost]
        [Authorize]
        [Route("pomproducinfo/new/{workspaceId}")]
        [ProducesResponseType(200, Type = typeof(POMProductInfoModel))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "pom API" })]
        public async Task<IActionResult> NewOrUpdatePOMProductInfo(int workspaceId, [FromBody] POMProductInfoModel productInfoModel)
        {
            // The user id is used twice: first for the Editable check, then as the last argument
            // of the save call.
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type.Equals("LanlafenUserId"))).Value);

            // Saving a production header needs the same Editable right as saving its rows.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.POM, ACC_FORM.fmPOMProducingInfo, AccessRightPos.Editable, userId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد فرم ثبت آمار است.");
            }

            // This is the only save action here that passes the caller's id to the data layer,
            // along with the workspace and the header model from the JSON body.
            var result = await _wSDataAccessLayer.NewOrUpdatePOMProductInfo(workspaceId, productInfoModel, userId);

            if (!string.IsNullOrEmpty(result.ExceptionString))
            {
                return BadRequest(result.ExceptionString);
            }

            // On success, the data layer's Result (declared as POMProductInfoModel) is returned as
            // the 200 body.
            return new ObjectResult(result.Result);
        }


    }


}
