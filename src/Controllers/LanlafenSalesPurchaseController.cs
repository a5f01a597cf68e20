using System;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Swashbuckle.AspNetCore.Annotations;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using MinoTo;
using BaseServices.Controllers;

namespace BaseServices.Controllers
{
    /// <summary>
    /// Routes sit under api/salespurchase. This controller reads only through WSDataAccessLayer.
    /// </summary>
    [Produces("application/json")]
    [Route("api/salespurchase")]
    public class LanlafenSalesPurchaseController : Controller
    {
        private readonly WSDataAccessLayer _wSDataAccessLayer;

        /// <summary>
        /// سرویس سطح بالای دسترسی به فروش و خرید تدبیر
        /// </summary>
        public LanlafenSalesPurchaseController(WSDataAccessLayer wSDataAccessLayer)
        {
            this._wSDataAccessLayer = wSDataAccessLayer;
        }

        /// <summary>
        /// جستجوی مشتری در حسابها
        /// </summary>
        /// <param name="searchTerm">واژه جستجو در سرنام و نام و کد مشتری</param>
        /// <param name="notType">وضعیت حسابها0:همه 1:مشتریان 2:غیرمشتریان</param>
        /// <param name="fpId">شناسه مکاتبه حسابها</param>
        /// <response code="200">نتیجه جستجو در وضعیت خوشبینانه برگشت داده شد</response>
        /// <response code="401">کاربر جاری احراز هویت نشده است</response>
        /// <response code="400">در انجام عملیات خطایی رخ داده که شرح آن در متن خطا وجود دارد</response>
        [HttpGet, Authorize]
        [Route("customersearch")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Tags = new[] { "Sales/Purchase API" })]
        [ProducesResponseType(200, Type = typeof(PaginatedStringArrayData))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        public IActionResult LookupCustomers(int workspaceId, string searchTerm, int notType, int fpId)
        {
            // If the LanlafenUserId claim is missing or non-numeric, this throws before the lookup
            // runs.
            int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type.Equals("LanlafenUserId"))).Value);

            // This call is synchronous and reports failure through a null result plus the out
            // message. The -1 is passed unchanged on every request.
            var result = _wSDataAccessLayer.LookupCustomers(workspaceId, searchTerm, notType, fpId, -1, userId, out string message);

            // Only null signals failure. A non-null but empty result still returns 200, and
            // message is read only on this path.
            if (result == null)
            {
                return BadRequest(message);
            }

            return new ObjectResult(result);
        }



    }
}
