/*
 * Updates a tour customer's CGId and Active flag inside one SQL transaction. When the incoming
 * Active differs from the stored one, it first walks every broker tour of the same tour whose
 * status is ASSIGNED or IN_PROCESS. For each such tour it resolves the broker's app user and
 * collects that user's FCM tokens. On activation it inserts a TourVisit row and pushes an
 * ADD_OR_ACTIVATE_TOUR_CUSTOMER message carrying the full customer data; otherwise it deletes the
 * customer's visits and pushes an INACTIVATE_TOUR_CUSTOMER message. The final UPDATE decides
 * commit or rollback, and the shared _strQuery and _errIndex fields give the error handler and the
 * returned tuple their values.
 */
using BaseServices.Models;
using BaseServices.Models.Firebase;
using BaseServices.Services;
using BaseServices.Util;
using Dapper;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Data;
using MinoTo;
using BaseServices.Enums;

namespace BaseServices.Services.Implementation;

public partial class TourRepository : SysDataAccessLayer, ITourContract
{
    /// <summary>
    /// Returns (0, updated Id) after a commit; every other path returns (_errIndex, 0), so callers
    /// read a zero first item as success.
    /// </summary>
    public async Task<(int, object)> UpdateTourCustomer(APIHeader header, TourCustomer tourCustomer)
    {
        // Reset before each call so a value left by an earlier call is not returned; when the
        // workspace lookup fails, no helper touches it and the result is (-1, 0).
        _errIndex = -1;
        MinoTo.WorkSpace ws = GetWorkspaceInfo(header.WSId, out string exceptionStr);
        if (ws != null)
        {
            // The using block disposes the connection on every exit, including the early returns
            // inside the try.
            using (SqlConnection connection = GetConnection(ws))
            {
                // Stays null for the queries whose values are written straight into the SQL text;
                // only the account lookup binds a real parameter.
                object param = null;
                try
                {
                    await connection.OpenAsync();
                    IDbConnection conn = connection;
                    // sTransaction and transaction are the same object under two types. Every
                    // statement below passes one of them, because a SqlCommand on a connection
                    // with an open local transaction must be enlisted in it.
                    SqlTransaction sTransaction = connection.BeginTransaction();
                    IDbTransaction transaction = sTransaction;

                    // Reads the stored flag for this row within the FPId; when no row matches,
                    // FirstOrDefault yields 0.
                    _strQuery = $"SELECT Active FROM __Android__TourCustomer__ WHERE Id = {tourCustomer.Id} AND FPId = {header.FPId}";
                    int active = ExecuteQueryFirstOrDefault<int>(ref conn, _strQuery, ref _errIndex, param, transaction);

                    // Visit rows and push messages change only on a real flip of Active; if the
                    // stored and incoming values are equal, control skips straight to the UPDATE,
                    // which still writes CGId.
                    if (active != tourCustomer.Active)
                    {
                        // Only broker tours that are ASSIGNED or IN_PROCESS in this FPId take
                        // part; an empty result skips the loop.
                        _strQuery = $"SELECT * FROM __Android__BrokerTour__ WHERE TourId = {tourCustomer.TourId} AND \n" +
                            $"Status IN({(int)BrokerTourStatus.ASSIGNED},{(int)BrokerTourStatus.IN_PROCESS}) AND FPId = {header.FPId}";

                        var brokerTourList = ExecuteQuery<BrokerTour>(ref conn, _strQuery, ref _errIndex, param, sTransaction);
                        if (brokerTourList.Count > 0)
                        {
                            // The list grows across loop passes and the checks below read only its
                            // count, while each message takes its tokens from a fresh
                            // GetListOfFCMToken(userId) call.
                            List<string> registrationIds = new List<string>();
                            for (int index = 0; index < brokerTourList.Count; index++)
                            {
                                // Finds the app user whose RoleId is this broker's Id with the
                                // BROKER role in the workspace; the __sys__.. prefix reads that
                                // table from another database on the same server. With no match,
                                // userId is 0.
                                _strQuery = $"SELECT a.UserId FROM __sys__..__AndroidUser__ a INNER JOIN  __Broker__  b  ON a.RoleId = b.Id  \n" +
                                        $"AND a.WSId = {header.WSId} AND [Role] = {(int)RoleType.BROKER} AND b.Id = {brokerTourList[index].BrokerId} AND b.FPId= {header.FPId}";
                                int userId = ExecuteQueryFirstOrDefault<int>(ref conn, _strQuery, ref _errIndex, param, transaction);

                                registrationIds.AddRange(GetListOfFCMToken(userId));

                                // The Active value adds or revives a visit; any other value goes
                                // to the delete branch.
                                if (tourCustomer.Active == (int)ActiveType.Active)
                                {
                                    // The new visit Id is the current maximum plus one, and
                                    // COALESCE makes it 1 on an empty table; for example, a
                                    // maximum of 41 gives tvId 42.
                                    _strQuery = "SELECT COALESCE((SELECT MAX(Id) FROM __Android__TourVisit__), 0)";
                                    int tvId = (int)ExecuteQueryFirst<int>(ref conn, _strQuery, ref _errIndex, transaction: transaction) + 1;

                                    // One INSERT ... SELECT writes the row for the current broker
                                    // tour with tvId. It runs once per loop pass.
                                    _strQuery = "INSERT INTO [__Android__TourVisit__]  ( [Id], [BTId], [CustomerId], [Status], [StatusTime], [StatusDesc], [DocType], [DocId], [AppDocId], [FPId] ) " +
                                                $"SELECT {tvId}, bt.Id, {tourCustomer.CustomerId}, 0, GETDATE(), '', bt.DocType, 0, 0, {tourCustomer.FPId} " +
                                                $"FROM __Android__BrokerTour__ bt WHERE bt.Id = {brokerTourList[index].Id} AND bt.TourId = {tourCustomer.TourId} AND " +
                                                $"bt.FPId = {tourCustomer.FPId} AND bt.Status <= {(int)BrokerTourStatus.IN_PROCESS}";
                                    // If the broker tour's status no longer passes the filter, the
                                    // SELECT yields no row and nothing is inserted for this pass.
                                    Execute(ref conn, _strQuery, ref _errIndex, param, transaction);

                                    // Message building runs only once at least one token has been
                                    // collected.
                                    if (registrationIds.Count > 0)
                                    {
                                        // Any failure while building or pushing the message is
                                        // published and swallowed here, so the loop goes on and
                                        // the final UPDATE can still commit.
                                        try
                                        {
                                            _strQuery = $"SELECT * FROM __Android__TourVisit__ WHERE Id = {tvId} AND FPId = {header.FPId}";
                                            // Reads back the row just inserted; it is visible
                                            // because the read runs in the same transaction.
                                            var tourVisit = ExecuteQueryFirst<TourVisit>(ref conn, _strQuery, ref _errIndex, param, transaction);

                                            _strQuery = $"SELECT * FROM __Customer__ WHERE Id = {tourCustomer.CustomerId} AND FPId = {header.FPId}";
                                            var customer = ExecuteQueryFirst<Customer>(ref conn, _strQuery, ref _errIndex, param, transaction);

                                            customer = Util.CodePageReflection<Customer>.fromTadbir(_codepageService, customer);
                                            // The account fields from the request overwrite the
                                            // stored customer's, so the message carries the ids
                                            // given for this tour customer.
                                            customer.AccId = tourCustomer.AccId;
                                            customer.FAccId = tourCustomer.FAccId;
                                            customer.CCId = tourCustomer.CCId;
                                            customer.PrjId = tourCustomer.PrjId;

                                            ACCVector accVector = new ACCVector();
                                            // AccId is bound as the Dapper parameter @AccId to
                                            // match FullId, unlike the other ids, which are
                                            // written inline.
                                            _strQuery = $"SELECT * FROM __Account__ WHERE FullId = @AccId AND FPId = {header.FPId}";
                                            var account_query = ExecuteQueryFirstOrDefault<Account>(ref conn, _strQuery, ref _errIndex, new { AccId = tourCustomer.AccId }, transaction);
                                            accVector.Account = Util.CodePageReflection<Account>.fromTadbir(_codepageService, account_query);

                                            _strQuery = $"SELECT * FROM __DetailAcc__ WHERE Id = {tourCustomer.FAccId} AND FPId = {header.FPId}";
                                            var detail_acc_query = ExecuteQueryFirstOrDefault<DetailAcc>(ref conn, _strQuery, ref _errIndex, param, transaction);
                                            accVector.DetailAcc = Util.CodePageReflection<DetailAcc>.fromTadbir(_codepageService, detail_acc_query);

                                            _strQuery = $"SELECT * FROM __CostCenter__ WHERE Id = {tourCustomer.CCId} AND FPId = {header.FPId}";
                                            var cc_query = ExecuteQueryFirstOrDefault<CostCenter>(ref conn, _strQuery, ref _errIndex, param, transaction);
                                            accVector.CostCenter = Util.CodePageReflection<CostCenter>.fromTadbir(_codepageService, cc_query);

                                            _strQuery = $"SELECT * FROM __Project__ WHERE Id = {tourCustomer.PrjId} AND FPId = {header.FPId}";
                                            var prj_query = ExecuteQueryFirstOrDefault<Project>(ref conn, _strQuery, ref _errIndex, param, transaction);
                                            accVector.Project = Util.CodePageReflection<Project>.fromTadbir(_codepageService, prj_query);

                                            _strQuery = $"SELECT dbo.GetFAccCode({tourCustomer.FAccId}, {header.FPId})";
                                            // The account code comes from the database function
                                            // dbo.GetFAccCode, evaluated for this FAccId and FPId.
                                            accVector.ACCCode = ExecuteQueryFirstOrDefault<string>(ref conn, _strQuery, ref _errIndex, param, transaction);

                                            // The geolocation is reached in two steps, CGId to a
                                            // customer geolocation and then its GeoLocationId to a
                                            // GeoLocation; neither query filters by FPId.
                                            _strQuery = $"SELECT * FROM __Android__CustomerGeolocation__ WHERE Id = {tourCustomer.CGId}";
                                            var customerGeoLocation = ExecuteQueryFirst<CustomerGeoLocation>(ref conn, _strQuery, ref _errIndex, param, transaction);

                                            _strQuery = $"SELECT * FROM __Android__Geolocation__ WHERE Id = {customerGeoLocation.GeoLocationId}";
                                            var geoLocation = ExecuteQueryFirst<GeoLocation>(ref conn, _strQuery, ref _errIndex, param, transaction);
                                            geoLocation = Util.CodePageReflection<GeoLocation>.fromTadbir(_codepageService, geoLocation);

                                            _strQuery = $"SELECT Name FROM __Android__Tour__ WHERE Id = {tourCustomer.TourId} AND FPId = {header.FPId}";
                                            var tourName = ExecuteQueryFirst<string>(ref conn, _strQuery, ref _errIndex, param, transaction);
                                            tourName = _codepageService.fromTadbir(tourName);

                                            // The JSON nests twice: FcmData is serialised into
                                            // payload.Data, then the whole payload is serialised
                                            // under the "fcmPayload" key, so the receiver must
                                            // parse two levels.
                                            var FcmData = new AddTourCustomerFcmModel()
                                            {
                                                brokerTourId = brokerTourList[index].Id,
                                                brokerTourStatus = brokerTourList[index].Status,
                                                tourName = tourName,
                                                customerInfo = new CustomerInfo()
                                                {
                                                    TourCustomer = tourCustomer,
                                                    TourVisit = tourVisit,
                                                    Customer = customer,
                                                    ACCVector = accVector,
                                                    GeoLocation = geoLocation
                                                }
                                            };

                                            var payload = new FcmPayload()
                                            {
                                                ApplicationId = (int)AppId.APP_BROKER,
                                                Type = (int)NotificationMessageType.ADD_OR_ACTIVATE_TOUR_CUSTOMER,
                                                Data = JsonConvert.SerializeObject(FcmData)
                                            };

                                            var message = new Message()
                                            {
                                                RegistrationIds = GetListOfFCMToken(userId).ToArray(),
                                                Data = new Dictionary<string, string>() { { "fcmPayload", JsonConvert.SerializeObject(payload) } },
                                            };

                                            // PushNotification gives a success flag and the tokens
                                            // it could not deliver to; only after a successful
                                            // send are those tokens passed to
                                            // DeleteNotRegisteredFcmToken.
                                            var (success, failedRegistrationList) = await Firebase.PushNotification(message);

                                            if (success && failedRegistrationList.Count > 0)
                                                DeleteNotRegisteredFcmToken(failedRegistrationList);
                                        }
                                        catch (Exception FireBaseEx)
                                        {
                                            // _strQuery holds the last statement built, giving the
                                            // published error its context.
                                            ExceptionHandlerService.PublishError(FireBaseEx, _strQuery);
                                        }          
                                    }
                                }
                                else
                                {
                                    // Deletes the customer's visits on the current broker tour when
                                    // it is Assigned or Seen. OUTPUT returns every deleted Id,
                                    // and only the first is read.
                                    _strQuery = $"DELETE __Android__TourVisit__ OUTPUT DELETED.Id" +
                                        $" FROM __Android__TourVisit__ WHERE BTId = {brokerTourList[index].Id} AND CustomerId IN " +
                                        $" (SELECT tc.CustomerId FROM __Android__BrokerTour__ bt INNER JOIN __Android__TourCustomer__ tc ON " +
                                        $" bt.TourId = tc.TourId AND bt.Status <= {(int)BrokerTourStatus.IN_PROCESS} " +
                                        $" AND tc.TourId = {tourCustomer.TourId} AND tc.CustomerId = {tourCustomer.CustomerId}) AND FPId = {header.FPId}";
                                    // The delete runs once per broker tour and removes only that
                                    // tour's visits; when none is found the result is 0 and no
                                    // message is sent for that broker.
                                    int tourVisitId = ExecuteQueryFirstOrDefault<int>(ref conn, _strQuery, ref _errIndex, param, transaction);

                                    // Unlike the add branch, this also needs a deleted visit; a
                                    // result of 0 means nothing was removed for this broker tour.
                                    if (registrationIds.Count > 0 && tourVisitId != 0)
                                    {
                                        try
                                        {
                                            _strQuery = $"SELECT Name FROM __Android__Tour__ WHERE Id = {tourCustomer.TourId} AND FPId = {header.FPId}";
                                            // FirstOrDefault here means a missing tour gives null,
                                            // which is then handed to fromTadbir as is.
                                            var tourName = ExecuteQueryFirstOrDefault<string>(ref conn, _strQuery, ref _errIndex, param, transaction);
                                            tourName = _codepageService.fromTadbir(tourName);

                                            _strQuery = $"SELECT Name FROM __Customer__ WHERE Id = {tourCustomer.CustomerId} AND FPId = {header.FPId}";
                                            var customerName = ExecuteQueryFirstOrDefault<string>(ref conn, _strQuery, ref _errIndex, param, transaction);
                                            customerName = _codepageService.fromTadbir(customerName);

                                            // This message carries only names and ids, including
                                            // the deleted visit's Id, not the full customer record
                                            // the add message sends.
                                            var FcmData = new InactiveTourCustomerFcmModel()
                                            {
                                                brokerTourId = brokerTourList[index].Id,
                                                brokerTourStatus = brokerTourList[index].Status,
                                                customerName = customerName,
                                                tourName = tourName,
                                                tourId = tourCustomer.TourId,
                                                customerId = tourCustomer.CustomerId,
                                                tourVisitId = tourVisitId
                                            };

                                            var payload = new FcmPayload()
                                            {
                                                ApplicationId = (int)AppId.APP_BROKER,
                                                Type = (int)NotificationMessageType.INACTIVATE_TOUR_CUSTOMER,
                                                Data = JsonConvert.SerializeObject(FcmData)
                                            };

                                            var message = new Message()
                                            {
                                                RegistrationIds = GetListOfFCMToken(userId).ToArray(),
                                                Data = new Dictionary<string, string>() { { "fcmPayload", JsonConvert.SerializeObject(payload) } },
                                            };

                                            var (success, failedRegistrationList) = await Firebase.PushNotification(message);

                                            // Same token cleanup as the add branch: failed tokens
                                            // are removed only when the send as a whole succeeded.
                                            if (success && failedRegistrationList.Count > 0)
                                                DeleteNotRegisteredFcmToken(failedRegistrationList);
                                        }
                                        catch (Exception FireBaseEx)
                                        {
                                            ExceptionHandlerService.PublishError(FireBaseEx, _strQuery);
                                        }          
                                    }
                                }
                            }
                        }
                    }

                    // Runs whether or not Active changed, so CGId is always written; OUTPUT
                    // INSERTED.Id returns the updated row's Id. This WHERE has no FPId term,
                    // unlike the first SELECT.
                    _strQuery = $"UPDATE __Android__TourCustomer__ SET CGId = {tourCustomer.CGId}, Active = {tourCustomer.Active} " +
                        $"OUTPUT INSERTED.Id WHERE Id = {tourCustomer.Id}";
                    int Id = ExecuteQueryFirstOrDefault<int>(ref conn, _strQuery, ref _errIndex, param, transaction);

                    // A matching Id proves the row was updated; if no row matched, the result is 0
                    // and the rollback undoes this call's visit inserts and deletes. Push messages
                    // already sent stay sent.
                    if (Id == tourCustomer.Id)
                    {
                        transaction.Commit();
                        return (0, Id);
                    }
                    else
                    {
                        transaction.Rollback();
                        // _errIndex here is whatever the last helper call left in it, which may
                        // not be -1.
                        return (_errIndex, 0);
                    }
                }
                catch (Exception ex)
                {
                    // SQL or other failures outside the inner catches land here. There is no
                    // explicit rollback; disposing the connection at the end of the using block
                    // ends the pending transaction without a commit.
                    ExceptionHandlerService.PublishError(ex, _strQuery);
                    return (_errIndex, 0);
                }
            }
        }
        // Reached only when GetWorkspaceInfo returned null, so _errIndex is still -1.
        return (_errIndex, 0);
    }     
}
