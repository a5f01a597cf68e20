using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MinoTo;
using BaseServices.Repository.Contract;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using BaseServices.Models.Generic;
using Swashbuckle.AspNetCore.Annotations;

namespace BaseServices.Controllers
{
    [Produces("application/json")]
    [Route("api/accounting")]
    public class TadbirAccountingController : Controller
    {
        #region ctor

        public TadbirAccountingController(ISysDataAccessLayer sysDataAccessLayer, WSDataAccessLayer wSDataAccessLayer)
        {
            _sysDataAccessLayer = sysDataAccessLayer;
            _wSDataAccessLayer = wSDataAccessLayer;
        }

        #endregion ctor
        
        private readonly ISysDataAccessLayer _sysDataAccessLayer;
        private readonly WSDataAccessLayer _wSDataAccessLayer;
        #region public REST web services
        // accsearch, faccsearch, ccsearch and prjsearch are served by AccountingController.

        /// <summary>
        /// بصورت آرایه ای از آرایه های سه گانه باقیمانده حساب حسابها، جزء حسابها، حسابهای معین، پروژه ها و مراکز هزینه،
        /// نیاز به ارسال کلید حساب دارند FullId،
        /// آئتم مرکزی که براساس نوع حساب که عضو می تواند داشته باشد را با ارسال پاره کلید مرکزی activePart می توان تغییر داد
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <param name="fpId"></param>
        /// <param name="fullId"></param>
        /// <param name="usableAccs"></param>
        /// <param name="activePart"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorize]
        [Route("accrels")]
        [ProducesResponseType(200, Type = typeof(PaginatedStringArrayData[]))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new string[] { "Accounts API" })]
        public IActionResult GetAccountRelatedItems(int workspaceId, int fpId, string fullId, bool usableAccs, AccVectorPart activePart)
        {
            int currentUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            PaginatedStringArrayData[] result = _wSDataAccessLayer.GetAccountRelatedItems(workspaceId, fpId, currentUserId, fullId, usableAccs, activePart, out string message);
            return (result != null) ? new ObjectResult(result) as IActionResult : BadRequest(message);
        }
        #endregion public REST web services
    }
}
