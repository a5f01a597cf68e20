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
        // accsearch, faccsearch, ccsearch and prjsearch are served by AccountingController (the fuller
        // implementation, with its back end); the web's copies below stay out of the build.
#if WEB_ACCOUNT_LOOKUPS
        /// <summary>
        /// لیستی از جداول حسابها همراه لیستهایی از ارقام قابل دسترس را به ترتیب سطوح آنها برمی گرداند
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <param name="fpId"></param>
        /// <param name="searchTerm"></param>
        /// <param name="faccId"></param>
        /// <param name="costcenterId"></param>
        /// <param name="projectId"></param>
        /// <param name="usableAccs"></param>
        /// <param name="specialAccountId"></param>
        /// <param name="spCostAccType"></param>
        /// <param name="sysGrpAccId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorize]
        [Route("accsearch")]
        [ProducesResponseType(200, Type = typeof(PaginatedStringArrayData))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new string[] { "Accounts API" })]
        public IActionResult LookupAccounts(int workspaceId, int fpId, string searchTerm, int faccId, int costcenterId, int projectId, bool usableAccs, SP_ACC_ID specialAccountId, int spCostAccType, int sysGrpAccId)
        {
            int currentUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            PaginatedStringArrayData result = _wSDataAccessLayer.LookupAccounts(workspaceId, fpId, currentUserId, searchTerm, faccId, costcenterId, projectId, usableAccs, specialAccountId, spCostAccType, sysGrpAccId, out string message);
            return (result != null) ? new ObjectResult(result) as IActionResult : BadRequest(message);
        }

        /// <summary>
        /// لیستی از جدول جزء حسابها همراه لیستهایی از ارقام قابل دسترس را به ترتیب سطوح آنها برمی گرداند
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <param name="fpId"></param>
        /// <param name="searchTerm"></param>
        /// <param name="accountFullId"></param>
        /// <param name="costcenterId"></param>
        /// <param name="projectId"></param>
        /// <param name="usableAccs"></param>
        /// <param name="specialAccountId"></param>
        /// <param name="spCostAccType"></param>
        /// <param name="sysGrpAccId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorize]
        [Route("faccsearch")]
        [ProducesResponseType(200, Type = typeof(PaginatedStringArrayData))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new string[] { "Accounts API" })]
        public IActionResult LookupDetailAccounts(int workspaceId, int fpId, string searchTerm, string accountFullId, int costcenterId, int projectId, bool usableAccs, SP_ACC_ID specialAccountId, int spCostAccType, int sysGrpAccId)
        {
            int currentUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            PaginatedStringArrayData result = _wSDataAccessLayer.LookupDetailAccounts(workspaceId, fpId, currentUserId, searchTerm, accountFullId, costcenterId, projectId, usableAccs, specialAccountId, spCostAccType, sysGrpAccId, out string message);
            return (result != null) ? new ObjectResult(result) as IActionResult : BadRequest(message);
        }

        /// <summary>
        /// لیستی از حسابهای معین همراه لیستهایی از ارقام قابل دسترس را به ترتیب سطوح آنها برمی گرداند
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <param name="fpId"></param>
        /// <param name="searchTerm"></param>
        /// <param name="accountFullId"></param>
        /// <param name="faccId"></param>
        /// <param name="projectId"></param>
        /// <param name="specialAccountId"></param>
        /// <param name="spCostAccType"></param>
        /// <param name="sysGrpAccId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorize]
        [Route("ccsearch")]
        [ProducesResponseType(200, Type = typeof(PaginatedStringArrayData))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new string[] { "Accounts API" })]
        public IActionResult Lookupcostcenters(int workspaceId, int fpId, string searchTerm, string accountFullId, int faccId, int projectId, SP_ACC_ID specialAccountId, int spCostAccType, int sysGrpAccId)
        {
            int currentUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            PaginatedStringArrayData result = _wSDataAccessLayer.LookupCostCenters(workspaceId, fpId, currentUserId, searchTerm, accountFullId, faccId, projectId, specialAccountId, spCostAccType, sysGrpAccId, out string message);
            return (result != null) ? new ObjectResult(result) as IActionResult : BadRequest(message);
        }

        /// <summary>
        /// لیستی از پروژه ها همراه لیستهایی از ارقام قابل دسترس را به ترتیب سطوح آنها برمی گرداند
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <param name="fpId"></param>
        /// <param name="searchTerm"></param>
        /// <param name="accountFullId"></param>
        /// <param name="faccId"></param>
        /// <param name="costcenterId"></param>
        /// <param name="specialAccountId"></param>
        /// <param name="spCostAccType"></param>
        /// <param name="sysGrpAccId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorize]
        [Route("prjsearch")]
        [ProducesResponseType(200, Type = typeof(PaginatedStringArrayData))]
        [ProducesResponseType(401)]
        [ProducesResponseType(400, Type = typeof(string))]
        [SwaggerOperation(Tags = new string[] { "Accounts API" })]
        public IActionResult LookupProjects(int workspaceId, int fpId, string searchTerm, string accountFullId, int faccId, int costcenterId, SP_ACC_ID specialAccountId, int spCostAccType, int sysGrpAccId)
        {
            int currentUserId = int.Parse(User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
            PaginatedStringArrayData result = _wSDataAccessLayer.LookupProjects(workspaceId, fpId, currentUserId, searchTerm, accountFullId, faccId, costcenterId, specialAccountId, spCostAccType, sysGrpAccId, out string message);
            return (result != null) ? new ObjectResult(result) as IActionResult : BadRequest(message);
        }
#endif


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
