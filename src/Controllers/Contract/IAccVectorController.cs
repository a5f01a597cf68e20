#region Using

using System.Threading.Tasks;
using BaseServices.Models;
using Microsoft.AspNetCore.Mvc;

#endregion

namespace BaseServices.Controllers.Contract
{
    /// <summary>
    /// Each endpoint has a default serviceCode in the 4200–4214 range. The codes rise by one per
    /// API, so a new endpoint should take the next free code.
    /// </summary>
    interface IAccVectorController
    {
        #region API1 - GetAccountPagination

        // GET: Account By filter and Pagination
        public Task<IActionResult> GetAccountPagination(int serviceCode = 4200, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API2 - GetAccountByFullId

        // GET: Get Account By FullId
        public Task<IActionResult> GetAccountByFullId(int serviceCode = 4201, string fullId = null);

        #endregion

        #region API3 - GetAccountByDetId

        // GET: Get Account By detId by filter and Pagination
        public Task<IActionResult> GetAccountByDetId(int serviceCode = 4202, int detId = 0, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API4 - GetAccountByCCId

        // GET: Get Account By ccId by filter and Pagination
        public Task<IActionResult> GetAccountByCCId(int serviceCode = 4203, int ccId = 0, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API5 - GetAccountByPrjId

        // GET: Get Account By prjId by filter and Pagination
        public Task<IActionResult> GetAccountByPrjId(int serviceCode = 4204, int ccId = 0, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API6 - GetDetailAccById

        // GET: Get DetailAccount By DetId
        public Task<IActionResult> GetDetailAccById(int serviceCode = 4205, int detId = 0);

        #endregion

        #region API7 - GetDetailAccPagination

        // GET: Get DetailAccount By filter and Pagination
        public Task<IActionResult> GetDetailAccPagination(int serviceCode = 4206, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API8 - GetDetailAccByFullId

        // GET: Get DetailAccount By FullId
        public Task<IActionResult> GetDetailAccByFullId(int serviceCode = 4207, string fullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API9 - GetDetailCode

        // GET: Get Detailcode
        public Task<IActionResult> GetDetailCode(int serviceCode = 4208, AccVectorInfo accVectorInfo = null);

        #endregion

        #region API10 - GetCostCenterByCCode

        // GET: Get CostCenter By CCode
        public Task<IActionResult> GetCostCenterByCCode(int serviceCode = 4209, int ccCode = 0);

        #endregion

        #region API11 - GetCostCenterPagination

        // GET: Get CostCenter By filter and Pagination
        public Task<IActionResult> GetCostCenterPagination(int serviceCode = 4210, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API12 - GetCostCenterByFullId

        // GET: Get CostCenter By FullId
        public Task<IActionResult> GetCostCenterByFullId(int serviceCode = 4211, string fullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API13 - GetProjectByPCode

        // GET: Get Project By PCode
        public Task<IActionResult> GetProjectByPCode(int serviceCode = 4212, int pCode = 0);

        #endregion

        #region API14 - GetProjectPagination

        // GET: Get Project By filter and Pagination
        public Task<IActionResult> GetProjectPagination(int serviceCode = 4213, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API15 - GetProjectByFullId

        // GET: Get Project By FullId
        public Task<IActionResult> GetProjectByFullId(int serviceCode = 4214, string fullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion
    }
}
