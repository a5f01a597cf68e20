/*
 * Declares the report queries behind the report actions. Each takes the caller's APIHeader and the
 * request's parameter object, the listing reports also take pageNumber and pageSize, and each
 * returns a status code with an untyped detailInfo. MerchBal and MerchBalTotal share
 * MerchBalParams, the first paged and the second not. TagData and CalculateTagDataInventory share
 * TagDataParams, and the latter adds val, merchId and amountType. MerchBal, MerchBalTotal and
 * MerchBalRequiredItemsOpenCardex give their second parameter no default, so callers must pass it,
 * while the others default it to null.
 */
using System.Threading.Tasks;
using BaseServices.Models;

namespace BaseServices.Repository.Contract {
    public interface IReportRepository {
        Task<(int statusCode, object detailInfo)> MerchInventory(APIHeader header, MerchInventoryParams inputParams = null, int pageNumber = 0, int pageSize = 0);
        Task<(int statusCode, object detailInfo)> MerchStopTime(APIHeader header, MerchStopTimeParams inputParams = null, int pageNumber = 0, int pageSize = 0);
        Task<(int statusCode, object detailInfo)> TagStock(APIHeader header, TagStockParams inputParams = null, int pageNumber = 0, int pageSize = 0);
        Task<(int statusCode, object detailInfo)> NonFlowMerch(APIHeader header, NonFlowMerchParams inputParams = null, int pageNumber = 0, int pageSize = 0);
        Task<(int statusCode, object detailInfo)> Cardex(APIHeader header, CardexParams inputParams = null);
        Task<(int statusCode, object detailInfo)> MerchBal(APIHeader header, MerchBalParams inputParams, int pageNumber = 0, int pageSize = 0);
        Task<(int statusCode, object detailInfo)> MerchBalTotal(APIHeader header, MerchBalParams inputParams);
        Task<(int statusCode, object detailInfo)> MerchBalRequiredItemsOpenCardex(APIHeader header, string merchCode);
        Task<(int statusCode, object detailInfo)> TagData(APIHeader header, TagDataParams inputParams = null, int pageNumber = 0, int pageSize = 0);
        Task<(int statusCode, object detailInfo)> CalculateTagDataInventory(APIHeader header, TagDataParams inputParams = null, double val = 0,
            int merchId = 0, int amountType = 0);
		Task<(int statusCode, object detailInfo)> MerchInStock(APIHeader header, string merchCode = null);
    }
}
