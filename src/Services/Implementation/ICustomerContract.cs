/*
 * Contract for customer data: paged customer and broker listings, customer creation, and the
 * posted-customer approval and sync cycle. It also covers credit, balance, bills and cheques, and
 * checks on accounts, groups and locations. Most methods return an int code with an untyped
 * result; the two Either-returning ones carry either an int or a typed value.
 */
using BaseServices.Enums;
using BaseServices.Models;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace BaseServices.Services.Implementation
{
    public interface ICustomerContract
    {
        /// <summary>
        /// Defaults to page 1 of 50 rows, while the date-range overload defaults its page number to
        /// 0. A call with only the header fits both overloads, so it must name more arguments.
        /// </summary>
        Task<(int errorCode, object result)> GetCustomerPagination(APIHeader header, int pageNumber = 1, int pageSize = 50, SelectCustomerFilter searchCustomerFilter = null);
        Task<(int ,object)> GetCustomerPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        Task<(int, object)> GetCustomerAndUserPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        Task<(int, object)> GetBrokerPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        Task<(int, object)> CreateCustomer(APIHeader header, Customer customer, int method = 0, int faccId = 0);
        Task<(int, object)> GetCountOfPostedCustomersInfo(APIHeader header);
        Task<Either<int, Pagination<PostedCustomerInfo>>> GetPostedCustomersInfo(APIHeader header, LoadCustomerFilter loadCustomerFilter);
        Task<(int, object)> SyncPostedCustomersInfo(APIHeader header);
        /// <summary>
        /// The default status is PostedCustomerStatus.ACTIVED cast to int, which is 1.
        /// </summary>
        Task<(int, object)> UpdateRowsThatNeedSync(APIHeader header, int status = (int)PostedCustomerStatus.ACTIVED);
        Task<Either<int, int>> AgainApproveRequest(APIHeader header, PostedCustomerInfo postedCustomerInfo = null);
        Task<(int, object)> DeletePostedCustomerInfo(APIHeader header, PostedCustomerInfo postedCustomerInfo = null);
        Task<(int, object)> CustomerCredit(APIHeader header, CustomerCredit customerCredit = null);
        Task<(int, object)> ACCVectorBalance(APIHeader header, CustomerCredit customerCredit = null);
        Task<(int, object)> CustomerBill(APIHeader header, CustomerBillParams customerBillParams = null);
        Task<(int, object)> CheckHasLocation(APIHeader header, int customerId = 0);
        Task<(int, object)> GetChequeStatus(APIHeader header, string sDate = null, string eDate = null,
            int IncludeTazmin = 0, string AccId = null, int FAccId = 0);
        Task<(int, object)> IsExistDependentAccount(APIHeader header);
        Task<(int, object)> CountOfCostFAccs(APIHeader header);

        Task<(int, object)> GetCostFAccList(APIHeader header);
        Task<(int, object)> IsExistCustomerGroup(APIHeader header);
        Task<(int, object)> GetCustomerGroupList(APIHeader header);

        /// <summary>
        /// Checks a list of customers in one call; the list defaults to null.
        /// </summary>
        Task<(int, object)> CheckACCVectorOfCustomers(APIHeader header, List<Customer> customerList = null);
    }
}
