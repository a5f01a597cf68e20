/*
 * Contract for paged listings of accounts, detail accounts, cost centers, projects and the links
 * between accounts and those parts. Each listing is bounded by optional start and end date strings
 * and a page number, which default to null and 0. Each call returns an int error code with an
 * untyped result.
 */
using BaseServices.Models;
using System.Threading.Tasks;

namespace BaseServices.Services.Implementation
{
    public interface IAccountContract
    {
        Task<(int errorCode, object result)> GetAccountPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        Task<(int errorCode, object result)> GetDetailAccPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        Task<(int errorCode, object result)> GetCostCenterPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        Task<(int errorCode, object result)> GetProjectPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        Task<(int errorCode, object result)> GetAccVsDetailPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        Task<(int errorCode, object result)> GetAccVsCCPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        Task<(int errorCode, object result)> GetAccVsPrjPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        Task<(int errorCode, object result)> GetAccSpAccPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0);
        /// <summary>
        /// The only member with no date range or paging; it takes just the header.
        /// </summary>
        Task<(int errorCode, object result)> GetAvailableSpecialAccount(APIHeader header);
    }
}
