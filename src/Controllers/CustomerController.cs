/*
 * Exposes customer, broker, cheque, credit and account operations as endpoints under
 * api/customerGroup, each a thin pass-through to the injected contract. Every action extracts an
 * APIHeader from the request, forwards it with its own inputs to the matching contract method and
 * wraps the outcome in a WrapperResponse. Most contract calls return a (responseCode, data) pair
 * where zero means success; two return an Either whose left side holds the failure code. Failures
 * become 400 Bad Request with an error code built as serviceCode-responseCode. The contract
 * reference is the only shared state, so no call order between actions is required.
 */
using BaseServices.Controllers.Contract;
using BaseServices.Enums;
using BaseServices.Filters;
using BaseServices.Models;
using BaseServices.Services.Implementation;
using BaseServices.Services.Implementation.Utility;
using BaseServices.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace BaseServices.Controllers
{
    /// <summary>
    /// مشتری
    /// </summary>
    [Produces("application/json")]
    [Route("api/customerGroup")]
    [ApiController]
    [EnableCors("LanlafenCorsPolicy")]
    public class CustomerController : ControllerBase, ICustomerController
    {
        /// <summary>
        /// Set once by the constructor and read by every action; it is the controller's only state,
        /// so one instance holds no per-request data of its own.
        /// </summary>
        private readonly Services.Implementation.ICustomerContract _customerContract;

        /// <summary>
        /// CustomerController
        /// </summary>
        public CustomerController(Services.Implementation.ICustomerContract customerContract)
        {
            // The dependency injection container supplies the contract; it is stored as given and
            // first used when an action runs.
            _customerContract = customerContract;
        }

        /// <summary>
        /// فهرست وضعیت چک
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="sDate"></param>
        /// <param name="eDate"></param>
        /// <param name="IncludeTazmin"></param>
        /// <param name="AccId"></param>
        /// <param name="FAccId"></param>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/getChequeStatus")]
        public async Task<IActionResult> GetChequeStatus(int serviceCode = 1017, string? sDate = null, string? eDate = null, int IncludeTazmin = 0, string? AccId = null, int FAccId = 0)
        {
            // The class route and the action route combine, so this action answers GET
            // api/customerGroup/customer/getChequeStatus. The header, including the IsPersian flag
            // reused for the error response, comes from the current request rather than from the
            // action's parameters.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) = await _customerContract.GetChequeStatus(apiHeader, sDate, eDate, IncludeTazmin, AccId, FAccId);
            // Zero is the sole success code; any other value falls through to the error path, and
            // data is then not returned to the client.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // With the default prefix, a contract result of 3 becomes "1017-3". serviceCode is an
            // ordinary query-bound parameter, so a caller that sends it changes this prefix.
            string errorCode = serviceCode + "-" + responseCode;
            // The operation-specific ServiceCode constant travels with the composed errorCode, and
            // IsPersian is handed to the wrapper too.
            return BadRequest(new WrapperResponse<object>(ServiceCode.CHEQUE_STATUS, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// پاسخ به فراخوانی قبلا تائید شده
        /// </summary>
        /// <param name="serviceCode"></param>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/syncPostedCustomersInfo")]
        public async Task<IActionResult> SyncPostedCustomersInfo(int serviceCode = 1008)
        {
            // No input besides the header is sent; the contract works from request context alone.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) = await _customerContract.SyncPostedCustomersInfo(apiHeader);
            // Same zero-means-success rule as the cheque status action, with data passed unchanged
            // into the success wrapper.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1008, so a contract failure code of 5 is reported as "1008-5".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.SYNC_POSTED_CUSTOMER_INFO, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// فراخوانی اطلاعات قبلا ارسال شده به حسابداری
        /// </summary>
        /// <param name="loadCustomerFilter"></param>
        /// <param name="serviceCode"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/loadPostedCustomersInfo/pagination")]
        public async Task<IActionResult> GetPostedCustomersInfo(LoadCustomerFilter loadCustomerFilter, int serviceCode = 1007)
        {
            // loadCustomerFilter has no binding attribute, but as a complex type on an
            // ApiController it is read from the JSON body, while serviceCode stays on the query
            // string.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // The Either carries an int failure code on the left or a page of PostedCustomerInfo
            // on the right, instead of the (code, data) pair most actions use.
            Either<int, Pagination<PostedCustomerInfo>> either = await _customerContract.GetPostedCustomersInfo(apiHeader, loadCustomerFilter);
            // Match maps the left value to a 400 and the right value to a success wrapper; the
            // IActionResult cast on the left lambda gives both branches a common return type.
            // Failures here use WrapperErrorCode.InvalidRequest rather than an operation-specific
            // ServiceCode, so a left value of 2 is reported as "1007-2".
            return either.Match(
                left => (IActionResult)BadRequest(new WrapperResponse<object>(
                    WrapperErrorCode.InvalidRequest, serviceCode + "-" + left, apiHeader.IsPersian)),
                right => new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation,
                    right)));
        }

        /// <summary>
        /// تعداد درخواست‌ها بر حسب وضعیت
        /// </summary>
        /// <param name="serviceCode"></param>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/countOfPostedCustomersInfo")]
        public async Task<IActionResult> GetCountOfPostedCustomersInfo(int serviceCode = 1006)
        {
            // Only the header goes to the contract; whatever it returns as data is sent back as
            // is.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) = await _customerContract.GetCountOfPostedCustomersInfo(apiHeader);
            // Any non-zero code, including negative ones, is treated as failure.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1006; a failure code of 1 gives "1006-1".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.POSTED_CUSTOMER_INFO_COUNT, errorCode, apiHeader.IsPersian));
        }
        /// <summary>
        /// ارسال درخواست ثبت مجدد درخواست
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="postedCustomerInfo"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/againApproveRequest")]
        public async Task<IActionResult> AgainApproveRequest(int serviceCode = 1010, [FromBody] PostedCustomerInfo? postedCustomerInfo = null)
        {
            // postedCustomerInfo is bound from the body, defaults to null and is forwarded as is,
            // so the contract receives whatever the binder produced.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            // Either<int, int>: left is the failure code, right an integer result that the client
            // receives inside the success wrapper.
            Either<int, int> either = await _customerContract.AgainApproveRequest(apiHeader, postedCustomerInfo);
            // Same Match shape as GetPostedCustomersInfo with 1010 as default prefix; a left value
            // of 4 yields "1010-4" under InvalidRequest.
            return either.Match(
                left => (IActionResult)BadRequest(new WrapperResponse<object>(
                    WrapperErrorCode.InvalidRequest, serviceCode + "-" + left, apiHeader.IsPersian)),
                right => new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation,
                    right)));
        }

        /// <summary>
        /// حذف اطلاعات مشتری حذف نام در حسابداری
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="postedCustomerInfo"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/deletePostedCustomerInfo")]
        public async Task<IActionResult> DeletePostedCustomerInfo(int serviceCode = 1011,
            [FromBody] PostedCustomerInfo? postedCustomerInfo = null)
        {
            // Takes the same PostedCustomerInfo body model as AgainApproveRequest but routes it to
            // the delete operation, and uses the (code, data) pair instead of an Either.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.DeletePostedCustomerInfo(apiHeader, postedCustomerInfo);
            // Success returns the contract's data object unchanged.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1011, e.g. failure code 2 becomes "1011-2".
            string errorCode = serviceCode + "-" + responseCode;
            // The error is filed under DELETE_POSTED_CUSTOMER_INFO, and IsPersian is passed as the
            // last argument.
            return BadRequest(new WrapperResponse<object>(ServiceCode.DELETE_POSTED_CUSTOMER_INFO, errorCode,
                apiHeader.IsPersian));
        }

        /// <summary>
        /// اعتبار سنجی مشتری
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="customerCredit"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/credit")]
        public async Task<IActionResult> CustomerCredit(int serviceCode = 1012,
            [FromBody] CustomerCredit? customerCredit = null)
        {
            // CustomerCredit is read from the body; ACCVectorBalance below takes the same model
            // for a different contract call.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.CustomerCredit(apiHeader, customerCredit);
            // Zero means success; the data object is wrapped without change.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1012; failure code 7 is reported as "1012-7".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.CUSTOMER_CREDIT, errorCode,
                apiHeader.IsPersian));
        }

        /// <summary>
        /// بدهکار مشتری
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="customerCredit"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/ACCVectorBalance")]
        public async Task<IActionResult> ACCVectorBalance(int serviceCode = 1013, [FromBody] CustomerCredit? customerCredit = null)
        {
            // Reuses CustomerCredit as its input model, so one request shape serves both the
            // credit check and this balance query.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.ACCVectorBalance(apiHeader, customerCredit);
            // Any non-zero response code sends the request down the 400 path.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1013, e.g. "1013-1" for failure code 1.
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.ACC_VECTOR_BALANCE, errorCode,
                apiHeader.IsPersian));
        }


        /// <summary>
        /// گزارش فاکتورهای مشتری
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="customerBillParams"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/CustomerBill")]
        public async Task<IActionResult> CustomerBill(int serviceCode = 1014, [FromBody] CustomerBillParams? customerBillParams = null)
        {
            // CustomerBillParams comes from the body and defaults to null; it is forwarded without
            // inspection.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.CustomerBill(apiHeader, customerBillParams);
            // On zero the report data is returned inside the success wrapper.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1014; code 3 becomes "1014-3".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.CUSTOMER_BILL, errorCode,
                apiHeader.IsPersian));
        }

        /// <summary>
        /// فهرست مشتریان بر اساس فیلتر جستجو
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="pageNumber"></param>
        /// <param name="pageSize"></param>
        /// <param name="searchCustomerFilter"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/dist/pagination")]
        public async Task<IActionResult> GetCustomerPagination(int serviceCode = 1001, int pageNumber = 1, int pageSize = 50, SelectCustomerFilter? searchCustomerFilter = null)
        {
            // This overload is a POST: pageNumber and pageSize come from the query string with
            // defaults 1 and 50, while the complex SelectCustomerFilter is taken from the body. It
            // shares its C# name with the GET overload below but is reached by a different route
            // and verb.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) = await _customerContract.GetCustomerPagination(apiHeader, pageNumber, pageSize, searchCustomerFilter);
            // Unlike the GET pagination actions, success here returns data without a timestamp.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1001; failure code 2 gives "1001-2".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.CUSTOMER_FILTER_PAGINATION, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// GetCustomerPagination
        /// </summary>
        /// <param   name="sDate"></param>
        /// <param name="eDate"></param>
        /// <param name="pageNumber"></param>
        /// <param   name="serviceCode"></param>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/pagination")]
        public async Task<IActionResult> GetCustomerPagination(int serviceCode = 1002, string? sDate = null, string? eDate = null, int pageNumber = 0)
        {
            // GET variant: a date window given as raw strings and a page number defaulting to 0,
            // unlike the POST overload's 1; the strings are not parsed here, only passed on.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) = await _customerContract.GetCustomerPagination(apiHeader, sDate, eDate ,pageNumber);
            // Success data is wrapped in a Tuple whose first item is the server's local current
            // time formatted with DateUtil.DATE_TIME_FORMATING and whose second is the page. The
            // time is read after the contract call completes, so it marks when the response was
            // built.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, new Tuple<string, object?>( DateTime.Now.ToString(DateUtil.DATE_TIME_FORMATING) ,data)));
            // Default prefix 1002, so failure code 6 becomes "1002-6".
            string errorCode = serviceCode + "-" + responseCode;
            // Reported under CUSTOMER_PAGINATION; the timestamp tuple is only added on success.
            return BadRequest(new WrapperResponse<object>(ServiceCode.CUSTOMER_PAGINATION, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// GetCustomerAndUserPagination
        /// </summary>
        /// <param   name="sDate"></param>
        /// <param name="eDate"></param>
        /// <param name="pageNumber"></param>
        /// <param   name="serviceCode"></param>
        [HttpGet]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customerAndUser/pagination")]
        public async Task<IActionResult> GetCustomerAndUserPagination(int serviceCode = 1003, string? sDate = null, string? eDate = null, int pageNumber = 0)
        {
            // Declared without UserServiceControlFilter, so only VersionControlFilter and
            // authorization run before it; the broker action below has the same reduced set.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) = await _customerContract.GetCustomerAndUserPagination(apiHeader, sDate, eDate ,pageNumber);
            // Same timestamped Tuple as the customer pagination GET, with the server's local time
            // as the first item.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, new Tuple<string, object?>( DateTime.Now.ToString(DateUtil.DATE_TIME_FORMATING) ,data)));
            // Default prefix 1003; failure code 1 gives "1003-1".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.CUSTOMER_AND_USER_PAGINATION, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// GetBrokerPagination
        /// </summary>
        /// <param   name="sDate"></param>
        /// <param name="eDate"></param>
        /// <param name="pageNumber"></param>
        /// <param   name="serviceCode"></param>
        [HttpGet]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("broker/pagination")]
        public async Task<IActionResult> GetBrokerPagination(int serviceCode = 1004, string? sDate = null, string? eDate = null, int pageNumber = 0)
        {
            // Dates and page number pass through unchanged, with pageNumber 0 when the query omits
            // it.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) = await _customerContract.GetBrokerPagination(apiHeader, sDate, eDate ,pageNumber);
            // Success is wrapped in the same time-and-data Tuple as the other GET pagination
            // actions.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, new Tuple<string, object?>( DateTime.Now.ToString(DateUtil.DATE_TIME_FORMATING) ,data)));
            // Default prefix 1004, e.g. "1004-5" for failure code 5.
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.BROKER_PAGINATION, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// ثبت ‌درخواست
        /// </summary>
        /// <param   name="customer"></param>
        /// <param   name="method"></param>
        /// <param name="faccId"></param>
        /// <param name="serviceCode"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/create")]
        public async Task<IActionResult> CreateCustomer(int serviceCode = 1005, [FromBody] Customer? customer = null, int method = 0, int faccId = 0)
        {
            // The customer comes from the body, while method and faccId come from the query
            // string; when omitted, both reach the contract as 0.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) = await _customerContract.CreateCustomer(apiHeader, customer, method, faccId);
            // On success the contract's data is returned unchanged.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1005; failure code 9 gives "1005-9".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.CREATE_CUSTOMER, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// بروزرسانی ردیف‌های نیازمند همگام‌سازی
        /// </summary>
        /// <param name="status"></param>
        /// <param name="serviceCode"></param>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/updateRowsThatNeedSync")]
        public async Task<IActionResult> updateRowsThatNeedSync(int serviceCode = 1009, int status = 1)
        {
            // status defaults to 1 when absent and is passed straight to UpdateRowsThatNeedSync;
            // the lowercase action name is only the C# name, as the route sets the URL.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) = await _customerContract.UpdateRowsThatNeedSync(apiHeader, status);
            // Zero is success; everything else is a 400.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1009, e.g. "1009-2".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.UPDATE_ROWS_NEED_SYNC, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// بررسی داشتن موقعیت مکانی مشتری
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="serviceCode"></param>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/hasLocation")]
        public async Task<IActionResult> CheckHasLocation(int serviceCode = 1015, int customerId = 0)
        {
            // customerId defaults to 0 when the query omits it, and that 0 reaches the contract
            // unchanged.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.CheckHasLocation(apiHeader, customerId);
            // The contract's answer is returned as data on a zero code.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1015; failure code 1 becomes "1015-1".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.CHECK_GEOLOCATION, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// بررسی وجود حساب وابسته به مشتریان و تامین‌کنندگان
        /// </summary>
        /// <param name="serviceCode"></param>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/isExistDependentAccount")]
        public async Task<IActionResult> IsExistDependentAccount(int serviceCode = 1018)
        {
            // Header-only call, like the three account and group queries that follow.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.IsExistDependentAccount(apiHeader);
            // Zero means success; the data is returned unwrapped from the tuple.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1018; failure code 4 gives "1018-4".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.IS_EXIST_DEPENDENT_ACCOUNT, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// دریافت تعداد حساب‌های وابسته به مشتریان و تامین‌کنندگان
        /// </summary>
        /// <param name="serviceCode"></param>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/countOfCostFAccs")]
        public async Task<IActionResult> CountOfCostFAccs(int serviceCode = 1019)
        {
            // Uses the same (code, data) convention as the other header-only queries; the result
            // reaches the client as data.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.CountOfCostFAccs(apiHeader);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1019, e.g. "1019-3".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.COUNT_OF_COST_FACC, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// فهرست حساب‌های وابسته به مشتریان و تامین‌کنندگان
        /// </summary>
        /// <param name="serviceCode"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/getCostFAccList")]
        public async Task<IActionResult> GetCostFAccList(int serviceCode = 1020)
        {
            // Registered as POST yet takes no body or filter; every input comes from the header.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.GetCostFAccList(apiHeader);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1020; failure code 2 gives "1020-2".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.GET_COST_FACC_LIST, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// بررسی وجود گروه مشتری/تامین
        /// </summary>
        /// <param name="serviceCode"></param>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/isExistCustomerGroup")]
        public async Task<IActionResult> IsExistCustomerGroup(int serviceCode = 1021)
        {
            // Header-only GET; the contract's result is returned as data.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.IsExistCustomerGroup(apiHeader);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1021, e.g. "1021-1".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.IS_EXIST_CUSTOMER_GROUP, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// فهرست گروه مشتری/تامین
        /// </summary>
        /// <param name="serviceCode"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/getCustomerGroupList")]
        public async Task<IActionResult> GetCustomerGroupList(int serviceCode = 1022)
        {
            // POST with no body, like GetCostFAccList; the header is the sole input.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.GetCustomerGroupList(apiHeader);
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1022; failure code 6 becomes "1022-6".
            string errorCode = serviceCode + "-" + responseCode;
            return BadRequest(new WrapperResponse<object>(ServiceCode.GET_CUSTOMER_GROUP_LIST, errorCode, apiHeader.IsPersian));
        }

        /// <summary>
        /// بررسی تراز تجمعی تفصیلی مشتری
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="customerList"></param>
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Authorize()]
        [Route("customer/checkACCVectorOfCustomers")]
        public async Task<IActionResult> CheckACCVectorOfCustomers(int serviceCode = 1023, [FromBody] List<Customer>? customerList = null)
        {
            // The customer list is read from the JSON body and sent to the contract in one call; a
            // null list is passed through as is.
            APIHeader apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object? data) =
                await _customerContract.CheckACCVectorOfCustomers(apiHeader,customerList);
            // Success returns the contract's data for the whole list at once.
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data));
            // Default prefix 1023; failure code 2 gives "1023-2".
            string errorCode = serviceCode + "-" + responseCode;
            // Reported under CHECK_ACCVECTOR_OF_CUSTOMERS with the header's IsPersian flag, as in
            // every other non-Either action.
            return BadRequest(new WrapperResponse<object>(ServiceCode.CHECK_ACCVECTOR_OF_CUSTOMERS, errorCode, apiHeader.IsPersian));
        }
    }
}
