/*
 * Exposes accounting lookups as authenticated HTTP GET endpoints under api/accounting. Each action
 * follows the same path: it reads the caller's APIHeader from the request and forwards it, with
 * the query parameters, to the injected IAccountingContract. It then turns the returned
 * (responseCode, data) tuple into a response. A code of 0 wraps the data as a successful
 * operation; any other code yields a 400 whose error string joins the action's serviceCode and the
 * contract's code with a hyphen. The injected contract is the only state, and authorization plus
 * the user-service and version filters run before the action body.
 */
using BaseServices.Controllers.Contract;
using BaseServices.Enums;
using BaseServices.Filters;
using BaseServices.Models;
using BaseServices.Services.Implementation;
using BaseServices.Services.Implementation.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using static System.Net.Mime.MediaTypeNames;

namespace BaseServices.Controllers
{
    /// <summary>
    /// IgnoreApi keeps every action here out of the generated API description, so these routes must
    /// be documented or discovered elsewhere even though they are reachable under the
    /// api/accounting prefix.
    /// </summary>
    [Produces(Application.Json)]
    [Route("api/accounting")]
    [EnableCors("LanlafenCorsPolicy")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class AccountingController : ControllerBase, IAccountingController
    {
        /// <summary>
        /// Assigned once by the constructor and only read afterwards; every action depends on it
        /// being non-null.
        /// </summary>
        private IAccountingContract _accountingContract;
        /// <summary>
        /// The dependency injection container supplies the contract implementation for each
        /// controller instance; no null check is made here.
        /// </summary>
        public AccountingController(IAccountingContract accountingContract)
        {
            _accountingContract = accountingContract;
        }
        /// <summary>
        /// The default serviceCodes run from 4201 to 4214, one per action in declaration order.
        /// serviceCode is an ordinary query parameter, so a request that supplies ?serviceCode=...
        /// changes the prefix of the error string but not the ServiceCode enum sent with it.
        /// fullId, tree and the paging values reach the contract unchanged, and their meaning is
        /// decided there.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("acccomponents")]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        public async Task<IActionResult> GetAccountComponents(int serviceCode = 4201, string fullId = null, int tree = 1, int pageNumber = 0, int pageSize = 0, int sort = 0)
        {
            // The header is extracted before the contract call because the contract needs it and
            // the error branch later reads its IsPersian flag.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            var (responseCode, data) = await _accountingContract.GetAccountComponents(apiHeader, fullId, tree, pageNumber, pageSize, sort);
            // Only exactly 0 counts as success; any other value, negative ones included, falls
            // through to the 400 branch.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Example: with the default serviceCode 4201 and a contract code of 7, the client
            // receives "4201-7".
            string errorCode = $"{serviceCode}-{responseCode}";
            // The ServiceCode member names the operation independently of the numeric serviceCode,
            // so both must be kept in step when an action is added or renumbered.
            return BadRequest(new WrapperResponse<object>(ServiceCode.ACCOUNT_COMPONENTS, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Attributes are listed in a different order than on the first action, but source order
        /// does not decide when filters run: MVC orders them by filter stage and Order value.
        /// </summary>
        [Route("accsearch")]
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize]
        public async Task<IActionResult> LookupAccounts(int serviceCode = 4202, int fAccId = 0, int costCenterId = 0, int projectId = 0, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // Omitted ids arrive as 0 and an omitted inputFilter as null; the contract alone
            // decides whether those mean "no filter".
            var (responseCode, data) = await _accountingContract.LookupAccounts(apiHeader, fAccId, costCenterId, projectId, inputFilter, pageNumber, pageSize, sort);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.LOOKUP_ACCOUNT, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Same shape as LookupAccounts, but the search is scoped by an account full id string
        /// instead of numeric ids.
        /// </summary>
        [HttpGet]
        [Route("faccsearch")]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize]
        public async Task<IActionResult> LookupDetailAccounts(int serviceCode = 4203, string accountFullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // accountFullId and inputFilter may both be null when absent from the query string.
            var (responseCode, data) = await _accountingContract.LookupDetailAccounts(apiHeader, accountFullId, inputFilter, pageNumber, pageSize, sort);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.LOOKUP_DETAILACC_ACCOUNT, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Mirrors LookupDetailAccounts with default serviceCode 4204; only the contract method and
        /// the ServiceCode member differ.
        /// </summary>
        [HttpGet]
        [Route("ccsearch")]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize]
        public async Task<IActionResult> LookupCostcenters(int serviceCode = 4204, string accountFullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // Receives the same argument list as the detail-account lookup, so a signature change
            // in one contract method usually means changing its siblings too.
            var (responseCode, data) = await _accountingContract.LookupCostcenters(apiHeader, accountFullId, inputFilter, pageNumber, pageSize, sort);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.LOOKUP_COST_CENTER, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Project lookup, default serviceCode 4205, again scoped by accountFullId.
        /// </summary>
        [HttpGet]
        [Route("prjsearch")]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize]
        public async Task<IActionResult> LookupProjects(int serviceCode = 4205, string accountFullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // A failure here is reported under ServiceCode.LOOKUP_PROJECT with the 4205 prefix
            // unless the caller overrides serviceCode.
            var (responseCode, data) = await _accountingContract.LookupProjects(apiHeader, accountFullId, inputFilter, pageNumber, pageSize, sort);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.LOOKUP_PROJECT, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Uses the same parameter set as GetAccountComponents, with tree defaulting to 1, but
        /// targets detail-account components with serviceCode 4206.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("facccomponents")]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        public async Task<IActionResult> GetDetailAccComponent(int serviceCode = 4206, string fullId = null, int tree = 1, int pageNumber = 0, int pageSize = 0, int sort = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // The tree flag and paging values go through as sent, so clients get whatever shape
            // the contract builds for them.
            var (responseCode, data) = await _accountingContract.GetDetailAccComponent(apiHeader, fullId, tree, pageNumber, pageSize, sort);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.DETAIL_ACC_COMPONENTS, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Cost-center counterpart of the component actions, default serviceCode 4207.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("cccomponents")]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        public async Task<IActionResult> GetCostCenterComponent(int serviceCode = 4207, string fullId = null, int tree = 1, int pageNumber = 0, int pageSize = 0, int sort = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // Shares its argument list with GetDetailAccComponent and GetProjectComponent, so all
            // three contract methods must keep matching signatures for these call sites to
            // compile.
            var (responseCode, data) = await _accountingContract.GetCostCenterComponent(apiHeader, fullId, tree, pageNumber, pageSize, sort);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.COST_CENTER_COMPONENTS, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Project counterpart of the component actions, default serviceCode 4208; this is the last
        /// of the paged, tree-capable endpoints.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("prjcomponents")]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        public async Task<IActionResult> GetProjectComponent(int serviceCode = 4208, string fullId = null, int tree = 1, int pageNumber = 0, int pageSize = 0, int sort = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // Contract failures come back as 400 with a "4208-<code>" string under
            // PROJECT_COMPONENTS.
            var (responseCode, data) = await _accountingContract.GetProjectComponent(apiHeader, fullId, tree, pageNumber, pageSize, sort);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.PROJECT_COMPONENTS, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Query binding in ASP.NET Core ignores case, so accId, fAccId, ccId and prjId bind to
        /// these capitalized parameters. Any id left out is passed as 0, or null for AccId.
        /// </summary>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize]
        [Route("loadAcc")]
        public async Task<IActionResult> LoadACC(int serviceCode = 4209, string AccId = null, int FAccId = 0, int CCId = 0, int PrjId = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // All four identifiers go to the contract together in one call, so a single response
            // covers the whole combination.
            var (responseCode, data) = await _accountingContract.LoadACC(apiHeader, AccId, FAccId, CCId, PrjId);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.LOAD_ACC, errorCode, apiHeader.IsPersian));
        }
        /// <summary>
        /// Same inputs and flow as LoadACC; only the contract method (LoadCustomerACC), the default
        /// serviceCode 4210 and the ServiceCode member differ.
        /// </summary>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize]
        [Route("loadCustomerAcc")]
        public async Task<IActionResult> LoadCustomerACC(int serviceCode = 4210, string AccId = null, int FAccId = 0, int CCId = 0, int PrjId = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // As with LoadACC, missing ids arrive as 0 or null rather than causing a binding
            // error.
            var (responseCode, data) = await _accountingContract.LoadCustomerACC(apiHeader, AccId, FAccId, CCId, PrjId);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.LOAD_CUSTOMER_ACC, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Single-account fetch keyed by fullId; a missing fullId reaches the contract as null
        /// instead of being rejected here.
        /// </summary>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize]
        [Route("account/getByFullId")]
        public async Task<IActionResult> GetAccountByFullId(int serviceCode = 4211, string fullId = null)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // The tuple has the same contract shape as every other action, so the success and
            // error handling below is identical.
            var (responseCode, data) = await _accountingContract.GetAccountByFullId(apiHeader, fullId);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.LOAD_ACCOUNT_BY_FULL_ID, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// The action is named GetDetailAccByDetId but calls the contract's GetDetailAccById, so a
        /// search for one name will not find the other. A missing detId binds as 0.
        /// </summary>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize]
        [Route("detailAcc/getById")]
        public async Task<IActionResult> GetDetailAccByDetId(int serviceCode = 4212, int detId = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // Whatever the contract returns for a zero or unknown id decides whether the client
            // gets 200 or 400.
            var (responseCode, data) = await _accountingContract.GetDetailAccById(apiHeader, detId);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.LOAD_DETAILACC_BY_DET_ID, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Fetches one cost center by numeric id with default serviceCode 4213; an absent ccId is
        /// passed as 0.
        /// </summary>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize]
        [Route("costCenter/getById")]
        public async Task<IActionResult> GetCostCenterByCCId(int serviceCode = 4213, int ccId = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // Errors are reported under LOAD_COST_CENTER_BY_CC_ID with the 4213 prefix.
            var (responseCode, data) = await _accountingContract.GetCostCenterByCCId(apiHeader, ccId);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.LOAD_COST_CENTER_BY_CC_ID, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// Fetches one project by numeric id with default serviceCode 4214, the last in the
        /// numbering sequence; an absent prjId is passed as 0.
        /// </summary>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize]
        [Route("project/getById")]
        public async Task<IActionResult> GetProjectByPrjId(int serviceCode = 4214, int prjId = 0)
        {
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // Follows the same 0-means-success rule as every other action, so a new contract
            // result code becomes a "4214-<code>" error string automatically.
            var (responseCode, data) = await _accountingContract.GetProjectByPrjId(apiHeader, prjId);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            string errorCode = $"{serviceCode}-{responseCode}";
            return BadRequest(new WrapperResponse<object>(ServiceCode.LOAD_PROJECT_BY_PRJ_ID, errorCode, apiHeader.IsPersian));
        }
    }
}
