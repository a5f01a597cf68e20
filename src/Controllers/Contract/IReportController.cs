/*
 * Declares the report actions: merchandise inventory, stop time, tag stock, non-flow merchandise,
 * cardex, merchandise balance and tag data. Each takes a serviceCode with its own default, mostly
 * 7000 to 7010, and most take a parameter object marked [FromBody], so ASP.NET Core binds that
 * object from the request body while the remaining arguments bind from elsewhere. The listing
 * reports also take pageNumber and pageSize, both defaulting to 0, and the names match
 * IReportRepository.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using BaseServices.Models;

namespace BaseServices.Controllers.Contract {
    interface IReportController {
        Task<IActionResult> MerchInventory(int serviceCode = 7000, [FromBody] MerchInventoryParams inputParams = null,
            int pageNumber = 0, int pageSize = 0);

        Task<IActionResult> MerchStopTime(int serviceCode = 7001, [FromBody] MerchStopTimeParams inputParams = null,
            int pageNumber = 0, int pageSize = 0);

        Task<IActionResult> TagStock(int serviceCode = 7002, [FromBody] TagStockParams inputParams = null,
            int pageNumber = 0, int pageSize = 0);

        Task<IActionResult> NonFlowMerch(int serviceCode = 7003, [FromBody] NonFlowMerchParams inputParams = null,
            int pageNumber = 0, int pageSize = 0);

        /// <summary>
        /// Cardex takes no paging arguments, unlike the listing reports above.
        /// </summary>
        Task<IActionResult> Cardex(int serviceCode = 7005, [FromBody] CardexParams inputParams = null);
        Task<IActionResult> MerchBal(int serviceCode = 7006, [FromBody] MerchBalParams inputParams = null, int pageNumber = 0, int pageSize = 0);
        Task<IActionResult> MerchBalTotal(int serviceCode = 7007, [FromBody] MerchBalParams inputParams = null);
        Task<IActionResult> TagData(int serviceCode = 7008, [FromBody] TagDataParams inputParams = null, int pageNumber = 0, int pageSize = 0);
        Task<IActionResult> CalculateTagDataInventory(int serviceCode = 7009, [FromBody] TagDataParams inputParams = null, double val = 0,
            int merchId = 0, int amountType = 0);
		Task<IActionResult> MerchBalRequiredItemsOpenCardex(int serviceCode = 7010, string merchCode = null);
		/// <summary>
		/// Its serviceCode default is 8000, outside the 7000 range used by the other report
		/// actions.
		/// </summary>
		Task<IActionResult> MerchInStock(int serviceCode = 8000, string merchCode = null);
    }
}
