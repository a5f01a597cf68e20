/*
 * Deletes a tour with its linked rows, switches a tour's active flag, and adds a customer to a
 * tour together with pending visits, all by SQL run through the shared query helpers. Each public
 * method resolves the workspace from the header, opens its own connection and transaction, and
 * commits only when every statement touched the expected row; otherwise it rolls back. All three
 * methods write to the instance fields _strQuery and _errIndex, so the last query text is what
 * gets published on an exception. The insert helper owns no connection or transaction and runs
 * inside whatever the caller passes in.
 */
using BaseServices.Models;
using BaseServices.Util;
using System.Data;
using MinoTo;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.Arm;
using Dapper;
using System.Data.SqlClient;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using Microsoft.CodeAnalysis;
using static Dapper.SqlMapper;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System.Security.Policy;
using System.Threading.Tasks;

namespace BaseServices.Services.Implementation
{
    public partial class TourRepository : SysDataAccessLayer, ITourContract
    {
        /// <summary>
        /// Returns (0, true) on success, (_errIndex, false) when any delete hits a different row
        /// than expected, (_errIndex, null) when the workspace is unknown, and (_errIndex, message)
        /// on an exception.
        /// </summary>
        public async Task<(int ErrorId, object Data)> DeleteTour(APIHeader header, int tourId = 0)
        {
            // Resets the error index so a failure reported by this call is not left over from an
            // earlier one.
            _errIndex = -1;

            var ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);
            if (ws is null) {
                return (_errIndex, null);
            } else {
                using SqlConnection connection = GetConnection(ws);
                SqlTransaction transaction = null;
                object param = null;
                try {
                    await connection.OpenAsync();
                    IDbConnection db = connection;
                    transaction = connection.BeginTransaction();
                    IDbTransaction dbTransaction = transaction;

                    // Reads the tour's two geolocation ids before anything is deleted, since the
                    // tour row holding them is removed last.
                    _strQuery = $"SELECT SGId, EGId FROM __Android__Tour__ WHERE Id = {tourId} AND FPId = {header.FPId}";
                    var results = ExecuteQueryFirstOrDefault(ref db, _strQuery, ref _errIndex, param, dbTransaction);
                    int SGId = results.SGId;
                    int EGId = results.EGId;

                    // Remove geolocation
                    _strQuery = $"DELETE __Android__Geolocation__ OUTPUT DELETED.Id FROM __Android__Geolocation__ WHERE Id = {SGId}";
                    // OUTPUT DELETED.Id hands back the removed row's id, so a match with SGId
                    // confirms that exactly this geolocation was deleted.
                    var _result = ExecuteQueryFirstOrDefault<int>(ref db, _strQuery, ref _errIndex, param, dbTransaction);
                    if (_result != SGId) {
                        transaction.Rollback();
                        return (_errIndex, false);
                    }

                    _strQuery = $"DELETE __Android__Geolocation__ OUTPUT DELETED.Id FROM __Android__Geolocation__ WHERE Id = {EGId}";
                    _result = ExecuteQueryFirstOrDefault<int>(ref db, _strQuery, ref _errIndex, param, dbTransaction);
                    if (_result != EGId) {
                        transaction.Rollback();
                        return (_errIndex, false);
                    }

                    // Remove tour customer
                    _strQuery = $"SELECT COUNT(*) FROM __Android__TourCustomer__ WHERE TourId = {tourId} AND FPId = {header.FPId}";
                    // The count guards the delete below: with no customers, that delete returns no
                    // id, the comparison with tourId would fail and the whole deletion would roll
                    // back.
                    int count = ExecuteQueryFirstOrDefault<int>(ref db, _strQuery, ref _errIndex, param, dbTransaction);
                    if (count > 0) {
                        _strQuery = $"DELETE __Android__TourCustomer__ OUTPUT DELETED.TourId FROM __Android__TourCustomer__ WHERE TourId = {tourId} AND FPId = {header.FPId}";
                        // Only the first returned TourId is compared; every deleted row carries
                        // the same TourId, so one match stands for all.
                        _result = ExecuteQueryFirstOrDefault<int>(ref db, _strQuery, ref _errIndex, param, dbTransaction);
                        if (_result != tourId) {
                            transaction.Rollback();
                            return (_errIndex, false);
                        }
                    }

                    // The tour row itself goes last, after its geolocations and customers, and
                    // only a returned Id equal to tourId commits the transaction.
                    _strQuery = $"DELETE __Android__Tour__ OUTPUT DELETED.Id FROM __Android__Tour__ WHERE Id = {tourId} AND FPId = {header.FPId}";
                    _result = ExecuteQueryFirstOrDefault<int>(ref db, _strQuery, ref _errIndex, param, dbTransaction);
                    if (_result == tourId) {
                        transaction.Commit();
                        return (0, true);
                    }
                    transaction.Rollback();
                    return (_errIndex, false);
                } catch (Exception e) {
                    // The transaction is null if the connection failed to open, so rollback is
                    // attempted only once it was begun.
                    if (transaction != null)
                        transaction.Rollback();
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        /// <summary>
        /// Sets Active to 1 when activation is true and to 0 otherwise, for the tour matching both
        /// tourId and the header's FPId.
        /// </summary>
        public async Task<(int ErrorId, object Data)> ActivationTour(APIHeader header, int tourId = 0, bool activation = false)
        {
            _errIndex = -1;

            var ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);
            if (ws is null) {
                return (_errIndex, null);
            } else {
                using SqlConnection connection = GetConnection(ws);
                SqlTransaction transaction = null;
                object param = null;
                try {
                    await connection.OpenAsync();
                    IDbConnection db = connection;
                    transaction = connection.BeginTransaction();
                    IDbTransaction dbTransaction = transaction;

                    _strQuery = $"UPDATE __Android__Tour__ SET [Active] = {(activation ? 1 : 0)} OUTPUT INSERTED.Id WHERE Id = {tourId} AND FPId = {header.FPId}";
                    // OUTPUT INSERTED.Id yields the updated row's id; a result of 0 is treated as
                    // no row having matched, and the transaction rolls back.
                    int result = ExecuteQueryFirstOrDefault<int>(ref db, _strQuery, ref _errIndex, param, transaction);
                    if (result == 0) {
                        transaction.Rollback();
                        return (_errIndex, false);
                    }

                    transaction.Commit();
                    return (0, true);
                } catch (Exception e) {
                    if (transaction != null)
                        transaction.Rollback();
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        /// <summary>
        /// Returns the customer with its new Id on success and null otherwise; it never commits or
        /// rolls back, leaving that to the caller's transaction.
        /// </summary>
        private TourCustomer InsertTourCustomerQuery(IDbConnection dbConnection, IDbTransaction dbTransaction, APIHeader header, TourCustomer tourCustomer, object param = null)
        {
            try {
                // COALESCE turns an empty table's NULL maximum into 0, so the first customer gets
                // Id 1; with a maximum of 41 the new Id is 42.
                _strQuery = "SELECT COALESCE((SELECT MAX(Id) FROM __Android__TourCustomer__), 0)";
                int Id = ExecuteQueryFirstOrDefault<int>(ref dbConnection, _strQuery, ref _errIndex, param, dbTransaction) + 1;
                // Setting the Id on the object lets the parameterized insert bind @Id from it and
                // passes the new Id back to the caller.
                tourCustomer.Id = Id;

                _strQuery = "INSERT INTO __Android__TourCustomer__ " +
                    " ( [Id], [TourId], [CustomerId], [AccId], [FAccId], [CCId], [PrjId], [CGId], [Active], [FPId]) " +
                    " VALUES (@Id, @TourId, @CustomerId, @AccId, @FAccId, @CCId, @PrjId, @CGId, @Active, @FPId) ";
                int _result = Execute(ref dbConnection, _strQuery, ref _errIndex, tourCustomer, dbTransaction);
                // A non-zero result means the customer row went in; only then are visits created
                // for it.
                if (_result != 0) {
                    // Get max from TourVisit.Id
                    _strQuery = "SELECT COALESCE((SELECT MAX(Id) FROM __Android__TourVisit__), 0)";
                    // With a highest visit Id of 10, Id becomes 11, and the insert below adds Id -
                    // 1 plus the row number, giving 11, 12 and so on.
                    Id = ExecuteQueryFirstOrDefault<int>(ref dbConnection, _strQuery, ref _errIndex, param, dbTransaction) + 1;

                    // Adds one pending visit (Status 0, empty description, no document) for each
                    // broker tour of this tour with Status 0 or 1. The inserted rows take
                    // consecutive Ids starting from the Id computed above.
                    _strQuery = "INSERT INTO [__Android__TourVisit__] ([Id], [BTId], [CustomerId], [Status], [StatusTime], [StatusDesc], " +
                        "[DocType], [DocId], [AppDocId], [FPId] ) " +
                        $" SELECT {Id - 1} + ROW_NUMBER() OVER (ORDER BY bt.Id), bt.Id, {tourCustomer.CustomerId}, 0, GETDATE(), '', bt.DocType, 0, 0, {tourCustomer.FPId} " +
                        $" FROM __Android__BrokerTour__ bt WHERE bt.TourId = {tourCustomer.TourId} AND " +
                        $" bt.FPId = {tourCustomer.FPId} AND bt.Status <= 1";
                    // The number of visits inserted is not used, so the customer is returned even
                    // when the tour has no qualifying broker tours.
                    Execute(ref dbConnection, _strQuery, ref _errIndex, null, dbTransaction);
                    return tourCustomer;
                }

                return null;
            } catch (Exception e) {
                // Exceptions are published with the failing query text and reported as null, the
                // same result as a failed insert.
                ExceptionHandlerService.PublishError(e, _strQuery);
                return null;
            }
        }
    }
}
