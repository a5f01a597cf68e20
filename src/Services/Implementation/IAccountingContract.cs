/*
 * Contract for accounting lookups: lists of accounts, detail accounts, cost centers and projects
 * filtered by an account full id or by component ids. It also covers component trees and loading a
 * full account vector. Results come back as an unnamed int and object pair.
 */
using BaseServices.Models;
using System;
using System.Data;
using System.Threading.Tasks;

namespace BaseServices.Services.Implementation
{
    public interface IAccountingContract
    {
        Task<(int ,object )> LookupAccounts(APIHeader header, int fAccId = 0, int costCenterId = 0 , int projectId = 0,
            string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(int, object)> LookupDetailAccounts(APIHeader header, string accountFullId = null, string inputFilter = null,
            int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(int, object)> LookupCostcenters(APIHeader header, string accountFullId = null, string inputFilter = null,
            int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(int, object)> LookupProjects(APIHeader header, string accountFullId = null, string inputFilter = null,
            int pageNumber = 0, int pageSize = 0, int sort = 0);
        /// <summary>
        /// The tree parameter defaults to 1, unlike the other numeric options here, which default
        /// to 0.
        /// </summary>
        Task<(int, object)> GetAccountComponents(APIHeader header, string fullId = null, int tree = 1, 
            int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(int, object)> GetDetailAccComponent(APIHeader header, string fullId = null, int tree = 1, 
            int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(int, object)> GetCostCenterComponent(APIHeader header, string fullId = null, int tree = 1, 
            int pageNumber = 0, int pageSize = 0, int sort = 0);
        Task<(int, object)> GetProjectComponent(APIHeader header, string fullId = null, int tree = 1, 
            int pageNumber = 0, int pageSize = 0, int sort = 0);
        /// <summary>
        /// LoadACC and LoadCustomerACC take the same account id and component ids as
        /// controlAccModes below.
        /// </summary>
        Task<(int, object)> LoadACC(APIHeader header, string AccId=null, int FAccId=0 , int CCId=0, int PrjId=0);
        /// <summary>
        /// The only synchronous member: it works on a connection the caller passes in and returns a
        /// Tuple of an int and an ACCVector rather than an untyped object.
        /// </summary>
        Tuple<int, ACCVector> controlAccModes(IDbConnection dbConnection, APIHeader header, string AccId=null, int FAccId=0, int CCId=0, int PrjId=0 );
        Task<(int, object)> LoadCustomerACC(APIHeader header, string AccId=null, int FAccId=0 , int CCId=0, int PrjId=0);
        Task<(int, object)> GetAccountByFullId(APIHeader header, string fullId = null);
        Task<(int, object)> GetDetailAccById(APIHeader header, int detId = 0);
        Task<(int, object)> GetCostCenterByCCId(APIHeader header, int ccId = 0);
        Task<(int, object)> GetProjectByPrjId(APIHeader header, int prjId = 0);
    }
}
