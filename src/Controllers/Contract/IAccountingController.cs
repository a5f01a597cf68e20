/*
 * Declares fourteen asynchronous GET actions for an accounting controller, each returning an
 * IActionResult. Each takes a serviceCode whose default runs from 4201 to 4214 in declaration
 * order; the same numbers appear as defaults in IAccVectorController. The actions fall into four
 * groups: four component getters taking a fullId, a tree argument defaulting to 1, and paging
 * arguments; four lookups narrowed by ids or an accountFullId, plus an inputFilter and paging
 * arguments; LoadACC and LoadCustomerACC, which take the same AccId, FAccId, CCId and PrjId; and
 * four single-item getters that each take one key.
 */
#region Using

using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

#endregion

namespace BaseServices.Controllers.Contract
{
    /// <summary>
    /// Paging actions default pageNumber, pageSize and sort to 0, and what 0 means is left to the
    /// implementation; in the component getters, tree is the one argument that defaults to 1
    /// instead. Integer ids default to 0 and string keys to null, so a call that omits them still
    /// binds, and the implementation must decide how to handle those values. Like the other
    /// contracts, the interface is internal while its members are marked public.
    /// </summary>
    interface IAccountingController
    {
        #region API1 - GetAccountComponents

        // GET
        public Task<IActionResult> GetAccountComponents(int serviceCode = 4201, string fullId = null, int tree = 1, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API2 - LookupAccounts

        // GET
        public Task<IActionResult> LookupAccounts(int serviceCode = 4202, int fAccId = 0, int costCenterId = 0,
            int projectId = 0, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API3 - LookupDetailAccounts

        // GET
        public Task<IActionResult> LookupDetailAccounts(int serviceCode = 4203, string accountFullId = null,
            string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API4 - LookupCostcenters

        // GET
        public Task<IActionResult> LookupCostcenters(int serviceCode = 4204, string accountFullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API5 - LookupProjects

        // GET
        public Task<IActionResult> LookupProjects(int serviceCode = 4205, string accountFullId = null, string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API6 - GetDetailAccComponent

        // GET
        public Task<IActionResult> GetDetailAccComponent(int serviceCode = 4206, string fullId = null, int tree = 1, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API7 - GetCostCenterComponent

        // GET
        public Task<IActionResult> GetCostCenterComponent(int serviceCode = 4207, string fullId = null, int tree = 1, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API8 - GetProjectComponent

        // GET
        public Task<IActionResult> GetProjectComponent(int serviceCode = 4208, string fullId = null, int tree = 1, int pageNumber = 0, int pageSize = 0, int sort = 0);

        #endregion

        #region API9 - LoadACC

        // GET
        public Task<IActionResult> LoadACC(int serviceCode = 4209, string AccId = null, int FAccId = 0, int CCId = 0, int PrjId = 0);

        #endregion

        #region API10 - LoadCustomerACC

        // GET
        public Task<IActionResult> LoadCustomerACC(int serviceCode = 4210, string AccId = null, int FAccId = 0, int CCId = 0, int PrjId = 0);

        #endregion

        #region API11 - GetAccountByFullId

        // GET
        public Task<IActionResult> GetAccountByFullId(int serviceCode = 4211, string fullId = null);

        #endregion

        #region API12 - GetDetailAccByDetId

        // GET
        public Task<IActionResult> GetDetailAccByDetId(int serviceCode = 4212, int detId = 0);

        #endregion

        #region API13 - GetCostCenterByCCId

        // GET
        public Task<IActionResult> GetCostCenterByCCId(int serviceCode = 4213, int ccId = 0);

        #endregion

        #region API14 - GetProjectByPrjId

        // GET
        public Task<IActionResult> GetProjectByPrjId(int serviceCode = 4214, int prjId = 0);

        #endregion
    }
}
