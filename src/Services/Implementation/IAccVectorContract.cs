/*
 * Contract for reading account-vector parts: accounts, detail accounts, cost centers and projects.
 * Each can be looked up by id or full id, or listed a page at a time with an optional text filter
 * and sort. Every method is asynchronous and takes an APIHeader first. Both members of each
 * returned tuple are typed object, so callers cast the error code and the result themselves.
 */
using BaseServices.Models;
using System.Threading.Tasks;

namespace BaseServices.Services.Implementation
{
    public interface IAccVectorContract
    {
        /// <summary>
        /// Every filter, paging and sort parameter defaults to null or 0, so a caller may pass only
        /// the header; the interface leaves the meaning of 0 for page number, size or sort to
        /// implementations.
        /// </summary>
        Task<(object errorCode, object result)> GetAccountPagination(APIHeader header, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(object errorCode, object result)> GetAccountByFullId(APIHeader header, string fullId = null);
        Task<(object errorCode, object result)> GetAccountByDetId(APIHeader header, int detId = 0, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(object errorCode, object result)> GetAccountByCCId(APIHeader header, int ccId = 0, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(object errorCode, object result)> GetAccountByPrjId(APIHeader header, int ccId = 0, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(object errorCode, object result)> GetDetailAccById(APIHeader header, int detId = 0);
        Task<(object errorCode, object result)> GetDetailAccPagination(APIHeader header, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(object errorCode, object result)> GetDetailAccByFullId(APIHeader header, string fullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
        /// <summary>
        /// The only method here that takes a structured argument, an AccVectorInfo, rather than ids
        /// and paging values.
        /// </summary>
        Task<(object errorCode, object result)> GetDetailCode(APIHeader header,AccVectorInfo accVectorInfo = null);
        Task<(object errorCode, object result)> GetCostCenterByCCode(APIHeader header, int ccCode = 0);
        Task<(object errorCode, object result)> GetCostCenterPagination(APIHeader header, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(object errorCode, object result)> GetCostCenterByFullId(APIHeader header, string fullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(object errorCode, object result)> GetProjectByPCode(APIHeader header, int pCode = 0);
        Task<(object errorCode, object result)> GetProjectPagination(APIHeader header, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(object errorCode, object result)> GetProjectByFullId(APIHeader header, string fullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
    }
}
