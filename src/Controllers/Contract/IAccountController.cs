/*
 * Declares the asynchronous GET actions an account controller must expose, each returning an
 * IActionResult so the implementation picks the response. Every action takes a serviceCode whose
 * default runs from 4101 to 4109, one per action in declaration order. All but
 * GetAvailableSpecialAccount also take optional sDate and eDate strings, null by default, and a
 * pageNumber defaulting to 0, so a caller may omit any of them.
 */
#region Using

using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

#endregion

namespace BaseServices.Controllers.Contract
{
    /// <summary>
    /// Has no access modifier, so it is internal to its assembly; the public modifiers on its
    /// members are allowed from C# 8 onward. Default argument values are fixed at the call site and
    /// apply only when a call is made through this interface, so changing a default here changes
    /// what every such caller sends.
    /// </summary>
    interface IAccountController
    {
        #region API1 - GetAccountPagination

        // GET: Get Account
        public Task<IActionResult> GetAccountPagination(int serviceCode = 4101, string sDate = null, string eDate = null, int pageNumber = 0);

        #endregion

        #region API2 - GetDetailAccPagination

        // GET: Get DetailAccount
        public Task<IActionResult> GetDetailAccPagination(int serviceCode = 4102, string sDate = null, string eDate = null, int pageNumber = 0);

        #endregion

        #region API3 - GetCostCenterPagination

        // GET: Get CostCenter
        public Task<IActionResult> GetCostCenterPagination(int serviceCode = 4103, string sDate = null, string eDate = null, int pageNumber = 0);

        #endregion

        #region API4 - GetProjectPagination

        // GET: Get Project
        public Task<IActionResult> GetProjectPagination(int serviceCode = 4104, string sDate = null, string eDate = null, int pageNumber = 0);

        #endregion

        #region API5 - GetAccVsDetailPagination

        // GET: Get AccVsDetail
        public Task<IActionResult> GetAccVsDetailPagination(int serviceCode = 4105, string sDate = null, string eDate = null, int pageNumber = 0);

        #endregion

        #region API6 - GetAccVsCCPagination

        // GET: Get AccVsCC
        public Task<IActionResult> GetAccVsCCPagination(int serviceCode = 4106, string sDate = null, string eDate = null, int pageNumber = 0);

        #endregion

        #region API7 - GetAccVsPrjPagination

        // GET: Get AccVsPrj
        public Task<IActionResult> GetAccVsPrjPagination(int serviceCode = 4107, string sDate = null, string eDate = null, int pageNumber = 0);

        #endregion

        #region API8 - GetAccSpAccPagination

        // GET: Get AccSpAcc
        public Task<IActionResult> GetAccSpAccPagination(int serviceCode = 4108, string sDate = null, string eDate = null, int pageNumber = 0);

        #endregion

        #region API9 - GetAvailableSpecialAccount

        // GET: Get AvailableSpecialAccount
        public Task<IActionResult> GetAvailableSpecialAccount(int serviceCode = 4109);

        #endregion
    }
}
