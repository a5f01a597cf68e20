/*
 * Exposes pay imprest records and their articles as JSON endpoints under api/imprest. Every action
 * follows the same sequence: it reads the caller's TadbirUserId claim, checks one access right for
 * that user through the system data layer, and only then calls the matching method on the WS data
 * layer. A non-empty ExceptionString on the returned result becomes a 400 carrying that text. The
 * list endpoint and the article create and delete endpoints return the object from
 * GetPreRemainingAsync, after filling it with the imprest list (and, on create, the new article).
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BaseServices.Enums;
using BaseServices.Repository.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using MinoTo;

namespace BaseServices.Controllers
{
    /// <summary>
    /// Attribute routes on individual actions append to this api/imprest prefix, so
    /// "article/{id}/{fpid}" becomes api/imprest/article/{id}/{fpid}.
    /// </summary>
    [Produces("application/json")]
    [Route("api/imprest")]
    public class TadbirPayImprestController : Controller
    {
        /// <summary>
        /// Performs every imprest and article operation, and also supplies the per-user values
        /// object that several actions return.
        /// </summary>
        protected readonly WSDataAccessLayer _wSDataAccessLayer;

        /// <summary>
        /// Used only for permission checks, before any call to the WS layer.
        /// </summary>
        protected readonly ISysDataAccessLayer _sysDataAccessLayer;

        /// <summary>
        /// No route template is given, so this answers GET api/imprest, and status is bound from
        /// the query string.
        /// </summary>
        [HttpGet]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(PayImprestApiResult))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "PayImprest API" })]
        public async Task<IActionResult> GetPayImprestsAsync(PayImprestStatus status)
        {
            // The claim value is parsed as an integer user id, and that id is passed both to the
            // rights check and to every data call.
            var nTadbirUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            // The right is checked against the PayImprest form at View level, and a denial returns
            // 403 before any data is read.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Tadbir, ACC_FORM.PayImprest, AccessRightPos.View, nTadbirUserId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی مشاهدهٔ فرم مدیریت تنخواه‌ها است.");
            }
            // The list is fetched before the values object, so a failed list query returns 400
            // without calling GetPreRemainingAsync.
            var res = await _wSDataAccessLayer.GetPayImprestsAsync(nTadbirUserId, status,true);
            if (!string.IsNullOrEmpty(res.ExceptionString))
            {
                return BadRequest(res.ExceptionString);
            }
            // Only the Result of this call is used, and its own ExceptionString is not checked
            // here.
            var userValues = (await _wSDataAccessLayer.GetPreRemainingAsync(nTadbirUserId)).Result;
            // The imprest list is attached to the values object, so the client gets both in one
            // PayImprestApiResult-shaped response.
            userValues.PayImprests = res.Result;
            return Ok(userValues);
        }

        /// <summary>
        /// POST to api/imprest with the editor model in the body; the result of the data layer is
        /// returned unchanged.
        /// </summary>
        [HttpPost]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(PayImprestsQueryResponseModel))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "PayImprest API" })]
        public async Task<IActionResult> NewPayImprestAsync([FromBody] PayImprestEditorModel model)
        {
            var nTadbirUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Tadbir, ACC_FORM.PayImprest, AccessRightPos.New, nTadbirUserId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد در فرم مدیریت تنخواه‌ها است.");
            }
            var res = await _wSDataAccessLayer.NewPayImprestAsync(nTadbirUserId, model);
            if (!string.IsNullOrEmpty(res.ExceptionString))
            {
                return BadRequest(res.ExceptionString);
            }
            return Ok(res.Result);
        }

        /// <summary>
        /// Both id and fpid come from the query string, because this DELETE has no route template.
        /// </summary>
        [HttpDelete]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "PayImprest API" })]
        public async Task<IActionResult> DeletePayImprestAsync(int id, int fpid)
        {
            var nTadbirUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Tadbir, ACC_FORM.PayImprest, AccessRightPos.Delete, nTadbirUserId))
            {
                // The rights check uses the Delete position, even though the 403 message is the
                // same text as the create endpoint's.
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد در فرم مدیریت تنخواه‌ها است.");
            }
            var res = await _wSDataAccessLayer.DeletePayImprestAsync(nTadbirUserId, id, fpid);
            if (!string.IsNullOrEmpty(res.ExceptionString))
            {
                return BadRequest(res.ExceptionString);
            }
            // This action also returns 400 when the call reports no exception but its boolean
            // Result is false.
            if (!res.Result)
            {
                return BadRequest("حذف تنخواه موفق نبود.");
            }
            return Ok();
        }

        /// <summary>
        /// The new article is attached to an imprest identified by the id and fpid route values;
        /// the body carries the article fields.
        /// </summary>
        [HttpPost("article/{id}/{fpid}")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(PayImprestApiResult))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "PayImprest API" })]
        public async Task<IActionResult> NewPayImprestArticleAsync(int id, int fpid, [FromBody] PayImprestArticleEditorModel model)
        {
            var nTadbirUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            // Articles are guarded by the PayImprestArticle form, not the PayImprest form used for
            // the imprests themselves.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Tadbir, ACC_FORM.PayImprestArticle, AccessRightPos.New, nTadbirUserId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی ایجاد در فرم ردیفهای مصرف تنخواه است.");
            }
            var res = await _wSDataAccessLayer.NewPayImprestArticleAsync(nTadbirUserId, id, fpid, model);
            if (!string.IsNullOrEmpty(res.ExceptionString))
            {
                return BadRequest(res.ExceptionString);
            }
            // After the insert, the values object is rebuilt so that the client receives updated
            // values together with the active imprest list.
            var userValues = (await _wSDataAccessLayer.GetPreRemainingAsync(nTadbirUserId)).Result;
            // Only Active imprests are returned here, with false as the last argument, whereas the
            // GET endpoint passes the caller's status and true.
            userValues.PayImprests = (await _wSDataAccessLayer.GetPayImprestsAsync(nTadbirUserId, PayImprestStatus.Active,false)).Result;
            // The created article is placed on the same response object as the refreshed values
            // and list.
            userValues.PayImprestArticle = res.Result;
            return Ok(userValues);
        }

        /// <summary>
        /// The route order is imprestid, fpid, id, but the data layer takes imprestid, id, fpid;
        /// PUT article/5/2/9 is passed on as (user, 5, 9, 2).
        /// </summary>
        [HttpPut("article/{imprestid}/{fpid}/{id}")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "PayImprest API" })]
        public async Task<IActionResult> UpdatePayImprestArticleAsync(int imprestid, int fpid, int id, [FromBody] PayImprestArticleEditorModel model)
        {
            var nTadbirUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Tadbir, ACC_FORM.PayImprestArticle, AccessRightPos.Modify, nTadbirUserId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی اصلاح در ردیفهای مصرف تنخواه است.");
            }
            // The return value is used only for its ExceptionString, and success returns an empty
            // 200.
            var res = await _wSDataAccessLayer.UpdatePayImprestArticleAsync(nTadbirUserId, imprestid, id, fpid, model);
            if (!string.IsNullOrEmpty(res.ExceptionString))
            {
                return BadRequest(res.ExceptionString);
            }
            return Ok();
        }

        /// <summary>
        /// The route order is id, payImprestId, fpid, while the call below passes payImprestId
        /// before id; DELETE article/9/5/2 becomes (user, 5, 9, 2).
        /// </summary>
        [HttpDelete("article/{id}/{payImprestId}/{fpid}")]
        [Authorize]
        [ProducesResponseType(200, Type = typeof(PayImprestApiResult))]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "PayImprest API" })]
        public async Task<IActionResult> DeletePayImprestArticleAsync(int id, int payImprestId, int fpid)
        {
            var nTadbirUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Tadbir, ACC_FORM.PayImprestArticle, AccessRightPos.Delete, nTadbirUserId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی حذف در فرم ردیفهای مصرف تنخواه است.");
            }
            var res = await _wSDataAccessLayer.DeletePayImprestArticleAsync(nTadbirUserId, payImprestId, id, fpid);
            if (!string.IsNullOrEmpty(res.ExceptionString))
            {
                return BadRequest(res.ExceptionString);
            }
            // As with article creation, a successful delete returns refreshed values and the
            // active imprest list, but no article.
            var userValues = (await _wSDataAccessLayer.GetPreRemainingAsync(nTadbirUserId)).Result;
            userValues.PayImprests = (await _wSDataAccessLayer.GetPayImprestsAsync(nTadbirUserId, PayImprestStatus.Active,false)).Result;
            return Ok(userValues);
        }

        /// <summary>
        /// Closing an imprest is guarded by the RequestForAction right on the PayImprestArticle
        /// form rather than on the PayImprest form.
        /// </summary>
        [HttpPut("close/{id}/{fpid}")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "PayImprest API" })]
        public async Task<IActionResult> ClosePayImprestAsync(int id, int fpid)
        {
            var nTadbirUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            // The ReOpen action checks this same right, so any user who may close an imprest may
            // also reopen one.
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Tadbir, ACC_FORM.PayImprestArticle, AccessRightPos.RequestForAction, nTadbirUserId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی درخواست بررسی در فرم ردیفهای مصرف تنخواه است.");
            }
            var res = await _wSDataAccessLayer.ClosePayImprestAsync(nTadbirUserId, id, fpid);
            if (!string.IsNullOrEmpty(res.ExceptionString))
            {
                return BadRequest(res.ExceptionString);
            }
            return Ok();
        }

        /// <summary>
        /// Mirrors ClosePayImprestAsync; only the data layer method differs, and success returns an
        /// empty 200.
        /// </summary>
        [HttpPut("reopen/{id}/{fpid}")]
        [Authorize]
        [ProducesResponseType(200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new[] { "PayImprest API" })]
        public async Task<IActionResult> ReOpenPayImprestAsync(int id, int fpid)
        {
            var nTadbirUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.Tadbir, ACC_FORM.PayImprestArticle, AccessRightPos.RequestForAction, nTadbirUserId))
            {
                return StatusCode(403, "کاربر جاری فاقد دسترسی درخواست بررسی در فرم ردیفهای مصرف تنخواه است.");
            }
            var res = await _wSDataAccessLayer.ReOpenPayImprestAsync(nTadbirUserId, id, fpid);
            if (!string.IsNullOrEmpty(res.ExceptionString))
            {
                return BadRequest(res.ExceptionString);
            }
            return Ok();
        }

        /// <summary>
        /// Both data layers are supplied through the constructor and stored in readonly fields, so
        /// every action on this instance uses the same pair.
        /// </summary>
        public TadbirPayImprestController(WSDataAccessLayer wSDataAccessLayer, ISysDataAccessLayer sysDataAccessLayer)
        {
            _wSDataAccessLayer = wSDataAccessLayer;
            _sysDataAccessLayer = sysDataAccessLayer;
        }
    }
}
