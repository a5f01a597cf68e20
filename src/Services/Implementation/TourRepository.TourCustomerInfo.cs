/*
 * Builds the customer list for one tour in a workspace by joining each tour customer row with its
 * customer, its accounting rows and its geolocation. The workspace lookup gates everything. Once a
 * connection is open, every query runs on one transaction, so any stale tour customer rows deleted
 * while loading are kept only if the whole pass commits. The result is an Either: the list on
 * success, or an integer code otherwise. That code is the current _errIndex after a caught
 * exception, or 7 when no workspace is found. The shared fields _strQuery and _errIndex carry the
 * last query text and the error code into the catch block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using BaseServices.Models;
using BaseServices.Util;

namespace BaseServices.Services.Implementation
{
    public partial class TourRepository : SysDataAccessLayer, ITourContract
    {
        /// <summary>
        /// When tourId is omitted it is 0. On success the right side holds the list, which is null
        /// when no tour customer rows match the tour and header.FPId.
        /// </summary>
        public async Task<Either<int, List<CustomerInfo>>> LoadTourCustomerInfoList(APIHeader header, int tourId = default(int))
        {
            string exceptionStr;
            // A null workspace skips all database work and falls through to the final return of
            // code 7.
            var ws = GetWorkspaceInfo(header.WSId, out exceptionStr);
            if (ws != null)
            {
                using (SqlConnection connection = GetConnection(ws))
                {
                    SqlTransaction transaction = null;
                    object param = null;

                    try
                    {
                        await connection.OpenAsync();
                        IDbConnection dbConnection = connection;
                        // Every query below passes this transaction, so the reads and deletes form
                        // one unit of work that is committed or rolled back together.
                        transaction = connection.BeginTransaction();

                        _strQuery = $"SELECT Role FROM [__Sys__].[dbo].[__AndroidUser__] WHERE RoleId = {header.RoleId} AND WSId = {header.WSId} AND UserId = {header.UserId}";
                        dynamic role_type = ExecuteQueryFirstOrDefault<int>(ref dbConnection, _strQuery, ref _errIndex, param, transaction);

                        _strQuery = $"SELECT * FROM __Android__TourCustomer__ WHERE TourId = {tourId} AND FPId = {header.FPId}";
                        List<TourCustomer> tour_customers_query = ExecuteQuery<TourCustomer>(ref dbConnection, _strQuery, ref _errIndex, param, transaction);
                        List<TourCustomer> tourCustomers = tour_customers_query.ToList();

                        List<CustomerInfo> customerInfoList = null;
                        // The list is only allocated when rows exist, so an empty tour gives a
                        // null list in the success result rather than an empty one.
                        if (tourCustomers.Count > 0)
                            customerInfoList = new List<CustomerInfo>(tourCustomers.Count);

                        for (int i = 0; i < tourCustomers.Count; i++)
                        {
                            // A row with CGId 0 has no link to follow. It is deleted, and when
                            // OUTPUT DELETED.Id echoes the same Id back, the loop skips the row
                            // without adding it to the result.
                            if (tourCustomers[i].CGId == 0)
                            {
                                // _errIndex is passed by ref to the query helpers. Whatever value
                                // it holds when an exception is caught becomes the returned code,
                                // so it is 1 here on the deletion path and 2 for linked rows.
                                _errIndex = 1;
                                _strQuery = $"DELETE __Android__TourCustomer__ OUTPUT DELETED.Id FROM __Android__TourCustomer__ WHERE Id = {tourCustomers[i].Id} AND FPId = {header.FPId}";
                                dynamic deletedId = ExecuteQueryFirstOrDefault<int>(ref dbConnection, _strQuery, ref _errIndex, param, transaction);

                                if (deletedId == tourCustomers[i].Id)
                                    continue;
                            }
                            else
                            {
                                _errIndex = 2;
                            }
                            // Resolves the link row into the customer id and geolocation id that
                            // drive the lookups below.
                            _strQuery = $"SELECT CustomerId, GeolocationId FROM __Android__CustomerGeolocation__ WHERE Id = {tourCustomers[i].CGId}";
                            dynamic result = ExecuteQueryFirstOrDefault(ref dbConnection, _strQuery, ref _errIndex, param, transaction);

                            // A CGId with no matching row means the tour customer points at
                            // nothing, so the row is removed in the same way as a CGId-0 row.
                            if (result == null)
                            {
                                _strQuery = $"DELETE __Android__TourCustomer__ OUTPUT DELETED.Id FROM __Android__TourCustomer__ WHERE Id = {tourCustomers[i].Id} AND FPId = {header.FPId}";
                                dynamic deletedId = ExecuteQueryFirstOrDefault<int>(ref dbConnection, _strQuery, ref _errIndex, param, transaction);

                                if (deletedId == tourCustomers[i].Id)
                                    continue;
                            }

                            int customerId = result.CustomerId;
                            int geolocationId = result.GeolocationId;

                            _strQuery = $"SELECT * FROM __Customer__ WHERE Id = {customerId} AND FPId = {header.FPId}";
                            dynamic customer_query = ExecuteQueryFirstOrDefault<Customer>(ref dbConnection, _strQuery, ref _errIndex, param, transaction);
                            // Rows are passed through fromLanlafen with _codepageService before
                            // use; the account, detail account, cost center, project and
                            // geolocation rows are handled the same way.
                            Customer customer = CodePageReflection<Customer>.fromLanlafen(_codepageService, customer_query);
                            // The account, detail account, cost center and project ids from the
                            // tour row replace the customer's own, so the returned customer
                            // reflects this tour's assignment.
                            customer.AccId = tourCustomers[i].AccId;
                            customer.FAccId = tourCustomers[i].FAccId;
                            customer.CCId = tourCustomers[i].CCId;
                            customer.PrjId = tourCustomers[i].PrjId;

                            ACCVector accVector = new ACCVector();
                            // AccId goes in a parameter object and is matched against FullId,
                            // while the other ids in these queries are inlined into the text.
                            _strQuery = $"SELECT * FROM __Account__ WHERE FullId = @AccId AND FPId = {header.FPId}";
                            dynamic account_query = ExecuteQueryFirstOrDefault<Account>(ref dbConnection, _strQuery, ref _errIndex, new { tourCustomers[i].AccId }, transaction);
                            accVector.Account = CodePageReflection<Account>.fromLanlafen(_codepageService, account_query);

                            _strQuery = $"SELECT * FROM __DetailAcc__ WHERE Id = {tourCustomers[i].FAccId} AND FPId = {header.FPId}";
                            dynamic detail_acc_query = ExecuteQueryFirstOrDefault<DetailAcc>(ref dbConnection, _strQuery, ref _errIndex, param, transaction);
                            accVector.DetailAcc = CodePageReflection<DetailAcc>.fromLanlafen(_codepageService, detail_acc_query);

                            _strQuery = $"SELECT * FROM __CostCenter__ WHERE Id = {tourCustomers[i].CCId} AND FPId = {header.FPId}";
                            dynamic cc_query = ExecuteQueryFirstOrDefault<CostCenter>(ref dbConnection, _strQuery, ref _errIndex, param, transaction);
                            accVector.CostCenter = CodePageReflection<CostCenter>.fromLanlafen(_codepageService, cc_query);

                            _strQuery = $"SELECT * FROM __Project__ WHERE Id = {tourCustomers[i].PrjId} AND FPId = {header.FPId}";
                            dynamic prj_query = ExecuteQueryFirstOrDefault<Project>(ref dbConnection, _strQuery, ref _errIndex, param, transaction);
                            accVector.Project = CodePageReflection<Project>.fromLanlafen(_codepageService, prj_query);

                            // The code string comes from the database function GetFAccCode,
                            // evaluated for this FAccId and FPId.
                            _strQuery = $"SELECT dbo.GetFAccCode({tourCustomers[i].FAccId}, {header.FPId})";
                            accVector.ACCCode = ExecuteQueryFirstOrDefault<string>(ref dbConnection, _strQuery, ref _errIndex, param, transaction);

                            GeoLocation geoLocation = new GeoLocation();
                            // If the geolocation id is 0 or no row is found, the
                            // default-constructed GeoLocation is kept instead of null.
                            if (geolocationId != 0)
                            {
                                _strQuery = $"SELECT * FROM __Android__Geolocation__ WHERE Id = {geolocationId}";
                                dynamic geolocation_query = ExecuteQueryFirstOrDefault<GeoLocation>(ref dbConnection, _strQuery, ref _errIndex, param, transaction);
                                if (geolocation_query != null)
                                    geoLocation = CodePageReflection<GeoLocation>.fromLanlafen(_codepageService, geolocation_query);
                            }

                            customerInfoList.Add(new CustomerInfo(tourCustomers[i], customer, accVector, geoLocation, null));
                        }
                        // Commit happens only after every row is processed, and only then do the
                        // deletions above become permanent.
                        transaction.Commit();
                        return new Either<int, List<CustomerInfo>>(customerInfoList);
                    }
                    catch (Exception e)
                    {
                        // transaction is still null if opening the connection threw, so a rollback
                        // is attempted only once a transaction exists.
                        if (transaction != null)
                            transaction.Rollback();
                        // _strQuery still holds the last query attempted, and it is published
                        // together with the exception.
                        ExceptionHandlerService.PublishError(e, _strQuery);
                        return new Either<int, List<CustomerInfo>>(_errIndex);
                    }
                }
            }
            // Reached only when the workspace lookup returned null.
            return new Either<int, List<CustomerInfo>>(7);
        }
    }
}
