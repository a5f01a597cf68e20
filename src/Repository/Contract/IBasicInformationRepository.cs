/*
 * Declares the data work behind the basic information actions. Each method takes the caller's
 * APIHeader and the action's own arguments, then returns a tuple of an int status code and a
 * detailInfo object whose shape varies by method and is typed only as object.
 * LoadMerchandiseByStockId carries the same filter and paging arguments as the controller, all
 * defaulting to empty or 0. ReadOptionsValue takes a list of Options, so several options are read
 * in one call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BaseServices.Models;

namespace BaseServices.Repository.Contract {
    public interface IBasicInformationRepository {
        Task<(int statusCode, object detailInfo)> GetAllAccessibleStock(APIHeader header);
        Task<(int statusCode, object detailInfo)> GetAllAccessibleCabinet(APIHeader header, int stockId);
        Task<(int statusCode, object detailInfo)> GetReportColumnInfo(APIHeader header, int reportId);
        Task<(int statusCode, object detailInfo)> GetMerchInventoryFilterInfo(APIHeader header, int reportId);
        Task<(int statusCode, object detailInfo)> GetMerchStopTimeFilterInfo(APIHeader header, int reportId);
        Task<(int statusCode, object detailInfo)> ReadOptionValue(APIHeader header, int optionId, bool isAdmin);
        Task<(int statusCode, object detailInfo)> LoadMerchandiseByStockId(APIHeader header, int stockId, string filterValue = "",
            int filterIndex = 0, int pageNumber = 0, int pageSize = 0);
        Task<(int statusCode, object detailInfo)> LoadMerchandiseByMerchCode(APIHeader header, string merchCode = null);
        Task<(int statusCode, object detailInfo)> ReadOptionsValue(APIHeader header, List<Options> options);
        Task<(int statusCode, object detailInfo)> GetSerial12Names(APIHeader header, int stockId = 0, int cabinetId = 0, string date = null);
    }
}
