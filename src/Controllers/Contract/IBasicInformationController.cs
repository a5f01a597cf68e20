/*
 * Declares the controller actions that serve lookup data: accessible stocks and cabinets, report
 * column and filter metadata, option values, merchandise lookups and serial names. Each action
 * takes a serviceCode with its own default plus ids, filters or paging, and returns an
 * IActionResult asynchronously. The names and arguments match IBasicInformationRepository, whose
 * methods take the same values behind an APIHeader.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using BaseServices.Models;

namespace BaseServices.Controllers.Contract {
    interface IBasicInformationController {
        Task<IActionResult> GetAllAccessibleStock(int serviceCode = 8000);
        /// <summary>
        /// stockId defaults to -1 here, while the other stock-scoped actions default it to 0.
        /// </summary>
        Task<IActionResult> GetAllAccessibleCabinet(int serviceCode = 8001, int stockId = -1);
        Task<IActionResult> GetReportColumnInfo(int serviceCode = 8001, int reportId = 0);
        Task<IActionResult> GetMerchInventoryFilterInfo(int serviceCode = 8002, int reportId = 0);
        Task<IActionResult> GetMerchStopTimeFilterInfo(int serviceCode = 8003, int reportId = 0);
        Task<IActionResult> ReadOptionValue(int serviceCode = 8005, int optionId = 0, bool isAdmin = true);
        Task<IActionResult> LoadMerchandiseByStockId(int serviceCode = 8005, int stockId = 0, string filterValue = "",
            int filterIndex = 0, int pageNumber = 0, int pageSize = 0);
        Task<IActionResult> ReadOptionsValue(int serviceCode = 8006, List<Options> optionsList = null);
        Task<IActionResult> GetSerial12Names(int serviceCode = 8007, int stockId = 0, int cabinetId = 0, string date = null);
		Task<IActionResult> LoadMerchandiseByMerchCode(int serviceCode = 8008, string merchCode = null);
    }
}
