/*
 * Declares the customer-group actions as one contract in which every member has a serviceCode
 * parameter whose default is that member's own code. The codes run from 1001 to 1023, and 1016 is
 * given to no member. Most other parameters are optional too, with null models and 0 ids as
 * defaults, and the two GetCustomerPagination members are told apart only by their parameter
 * lists.
 */
using Microsoft.AspNetCore.Mvc;
using BaseServices.Models;

namespace BaseServices.Controllers.Contract
{
    /// <summary>The actions of CustomerController (api/customerGroup), one per service code 1001-1023.</summary>
    interface ICustomerController
    {
        /// <summary>
        /// Defaults declared on an interface member apply only to calls made through the interface
        /// type. The routed action and FilterRefusal's serviceCode fallback read the controller
        /// method's own parameter defaults, so changing a code here does not change what a refused
        /// request reports.
        /// </summary>
        public Task<IActionResult> GetChequeStatus(int serviceCode = 1017, string? sDate = null, string? eDate = null, int IncludeTazmin = 0, string? AccId = null, int FAccId = 0);
        public Task<IActionResult> SyncPostedCustomersInfo(int serviceCode = 1008);
        public Task<IActionResult> GetPostedCustomersInfo(LoadCustomerFilter loadCustomerFilter, int serviceCode = 1007);
        public Task<IActionResult> GetCountOfPostedCustomersInfo(int serviceCode = 1006);
        public Task<IActionResult> AgainApproveRequest(int serviceCode = 1010, PostedCustomerInfo? postedCustomerInfo = null);
        public Task<IActionResult> DeletePostedCustomerInfo(int serviceCode = 1011, PostedCustomerInfo? postedCustomerInfo = null);
        public Task<IActionResult> CustomerCredit(int serviceCode = 1012, CustomerCredit? customerCredit = null);
        public Task<IActionResult> ACCVectorBalance(int serviceCode = 1013, CustomerCredit? customerCredit = null);
        public Task<IActionResult> CustomerBill(int serviceCode = 1014, CustomerBillParams? customerBillParams = null);
        /// <summary>
        /// The two overloads differ in their pageNumber default: 1 here, with 50 rows a page, and 0
        /// in the 1002 overload below, which takes no page size at all.
        /// </summary>
        public Task<IActionResult> GetCustomerPagination(int serviceCode = 1001, int pageNumber = 1, int pageSize = 50, SelectCustomerFilter? searchCustomerFilter = null);
        public Task<IActionResult> GetCustomerPagination(int serviceCode = 1002, string? sDate = null, string? eDate = null, int pageNumber = 0);
        public Task<IActionResult> GetCustomerAndUserPagination(int serviceCode = 1003, string? sDate = null, string? eDate = null, int pageNumber = 0);
        public Task<IActionResult> GetBrokerPagination(int serviceCode = 1004, string? sDate = null, string? eDate = null, int pageNumber = 0);
        public Task<IActionResult> CreateCustomer(int serviceCode = 1005, Customer? customer = null, int method = 0, int faccId = 0);
        public Task<IActionResult> updateRowsThatNeedSync(int serviceCode = 1009, int status = 1);
        public Task<IActionResult> CheckHasLocation(int serviceCode = 1015, int customerId = 0);
        public Task<IActionResult> IsExistDependentAccount(int serviceCode = 1018);
        public Task<IActionResult> CountOfCostFAccs(int serviceCode = 1019);
        public Task<IActionResult> GetCostFAccList(int serviceCode = 1020);
        public Task<IActionResult> IsExistCustomerGroup(int serviceCode = 1021);
        public Task<IActionResult> GetCustomerGroupList(int serviceCode = 1022);
        public Task<IActionResult> CheckACCVectorOfCustomers(int serviceCode = 1023, List<Customer>? customerList = null);
    }
}
