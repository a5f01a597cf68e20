/*
 * Stores and reads customer addresses as geolocation rows plus link rows that tie a customer to a
 * geolocation and carry a Default flag. Each request resolves a workspace from the header, opens
 * its own connection and runs hand-built SQL, either through helpers inherited from
 * SysDataAccessLayer or through Dapper directly. Most write paths keep at most one default per
 * customer by clearing the customer's flags before setting one. Multi-table writes share one
 * transaction that is rolled back in the catch block on an exception. Text fields pass through
 * CodePageReflection toTadbir before writing and fromTadbir after reading. Public methods return
 * (code, payload): 0 with data when the steps complete, otherwise mostly _errIndex with null,
 * false or the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.AspNetCore.Identity.UI.Services;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using BaseServices.Util;
using Dapper;
using Microsoft.Extensions.Configuration;
using MinoTo;
using System.Data.Common;
using System.Threading.Tasks;
using System.Globalization;

namespace BaseServices.Services.Implementation;

/// <summary>
/// Every public method follows the same shape. It resets _errIndex, looks up the workspace by
/// header.WSId and opens a connection from it. It then runs its queries and, on an exception,
/// publishes the error with the SQL last stored in _strQuery. A null workspace skips all work and
/// ends at the final return with (-1, null).
/// </summary>
public class GeolocationRepository : SysDataAccessLayer, IGeolocationContract
{
    /// <summary>
    /// Passed by ref into the inherited helper calls and returned as the error code. It is instance
    /// state, so each public method resets it to -1 at entry, and a later call overwrites whatever
    /// an earlier one left.
    /// </summary>
    private int _errIndex;
    /// <summary>
    /// Holds the SQL of the step in progress so the catch blocks can hand it to
    /// ExceptionHandlerService.PublishError together with the exception.
    /// </summary>
    private string _strQuery;
    /// <summary>
    /// Forwards all four dependencies to the base data-access layer. The _codepageService used
    /// throughout is not declared here and comes from that base.
    /// </summary>
    public GeolocationRepository(IConfiguration configuration, ICodepageConvertor codepageConvertor, 
        IImgDataAccessLayer imgDataAccessLayer, IEmailSender emailSender ) : 
        base(configuration,codepageConvertor ,imgDataAccessLayer, emailSender)
    {
        _errIndex = -1;
        _strQuery = null;
    }
    
    /// <summary>
    /// Lists a customer's address links. One join query fetches the link rows; then, for each row,
    /// two more queries load the customer (restricted to header.FPId) and the geolocation. Both
    /// results pass through fromTadbir and are bundled with the link row into a
    /// CustomerGeolocationInfo. N link rows therefore cost 1 + 2N round trips, and no rows gives
    /// (0, empty list).
    /// </summary>
    public async Task<(int, object)> GetCustomerAddresses(APIHeader header, int customerId = 0)
    {
        _errIndex = -1;
        var ws = GetWorkspaceInfo(header.WSId ,out string exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                try
                {

                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    _strQuery = $"SELECT cg.Id AS Id, cg.CustomerId, cg.GeolocationId, UserId, [Default], Active, FPId FROM " +
                                $"__Android__CustomerGeolocation__ cg INNER JOIN __Android__Geolocation__ g ON cg.GeolocationId = g.Id " +
                                $"WHERE cg.CustomerId = {customerId} --AND FPId = {header.FPId}";
                    var res = ExecuteQuery<CustomerGeoLocation>(ref dbConn, _strQuery, ref _errIndex);
                    // Capacity matches the link count because the loop adds exactly one info
                    // object per row.
                    var listInfo = new List<CustomerGeolocationInfo>(res.Count);
                    for (int i = 0; i < res.Count; i++)
                    {
                        // Set to 2 before each row's lookups and handed by ref to them, so a
                        // failure inside the loop reports from that value unless a helper changes
                        // it.
                        _errIndex = 2;
                        _strQuery = $"SELECT * FROM __Customer__ WHERE Id = {res[i].CustomerId} AND FPId = {header.FPId}";
                        var customer_query = ExecuteQueryFirstOrDefault<Customer>(
                            ref dbConn, _strQuery, ref _errIndex);

                        Customer customer = CodePageReflection<Customer>.fromTadbir(_codepageService, customer_query);

                        _strQuery = $"SELECT * FROM __Android__Geolocation__ WHERE Id = {res[i].GeoLocationId}";
                        var geolocation_query = ExecuteQueryFirstOrDefault<GeoLocation>(
                            ref dbConn, _strQuery, ref _errIndex);
                        GeoLocation geoLocation = CodePageReflection<GeoLocation>.fromTadbir(_codepageService, geolocation_query);
                        listInfo.Add(
                            new CustomerGeolocationInfo()
                            {
                                CustomerGeoLocation = res[i],
                                Customer = customer,
                                GeoLocation = geoLocation
                            });
                    }

                    return (0, listInfo);
                }
                catch (Exception e)
                {
                    // Any partially built list is discarded; the caller gets the exception message
                    // as payload.
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }

    /// <summary>
    /// Inserts one geolocation row in a transaction and returns its new Id. The model is converted
    /// with toTadbir first, and then its Id is replaced by GetNextId, so an Id supplied by the
    /// caller is ignored. Dapper binds the @ parameters of the insert from the model's properties
    /// by name.
    /// </summary>
    public async Task<(int, object)> InsertGeolocation(APIHeader header, GeoLocation geoLocation)
    {
        _errIndex = -1;
        var ws = GetWorkspaceInfo(header.WSId ,out string exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                // Stays null until BeginTransaction succeeds, so the catch block only rolls back a
                // transaction that exists; a failure in OpenAsync skips the rollback.
                SqlTransaction transaction = null;
                object param = null;
                try
                {
                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    transaction = connection.BeginTransaction();

                    geoLocation = CodePageReflection<GeoLocation>.toTadbir(_codepageService, geoLocation);
                    // The Id lookup runs inside the open transaction, with param passed as null.
                    geoLocation.Id = GetNextId(ref dbConn, "__Android__Geolocation__", "Id", null, ref _errIndex, param, transaction);
                    _strQuery = "INSERT INTO __Android__Geolocation__ " +
                                " ( [Id], [Latitude], [Longitude], [Province], [City], [Address], [MunicipalityZone], [InTrafficZone], [InOddEvenZone], [AccurateAddress]) " +
                                " VALUES (@Id, @Latitude, @Longitude, @Province, @City, @Address, @MunicipalityZone, @InTrafficZone, @InOddEvenZone, @AccurateAddress) ";
                    var result = Execute(ref dbConn, _strQuery, ref _errIndex, geoLocation, transaction);
                    // A zero result from Execute counts as nothing inserted: the transaction is
                    // rolled back and the payload is null.
                    if (result == 0)
                    {
                        transaction.Rollback();
                        return (_errIndex, null);
                    }

                    transaction.Commit();
                    return (0, geoLocation.Id);
                }
                catch (Exception e)
                {
                    if (transaction != null) transaction.Rollback();
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }

    /// <summary>
    /// Adds a new geolocation and links it to the customer in one transaction, choosing the link's
    /// Default flag along the way. Both inserts commit together or not at all. On success it
    /// returns the caller's own info object with the new Ids and flag written back into it.
    /// </summary>
    public async Task<(int, object)> InsertCustomerGeolocation(APIHeader header, CustomerGeolocationInfo customerGeolocationInfo)
    {
        _errIndex = -1;
        var ws = GetWorkspaceInfo(header.WSId ,out string exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                SqlTransaction transaction = null;
                object param = null;
                try
                {
                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    transaction = connection.BeginTransaction();

                    var geolocation = CodePageReflection<GeoLocation>.toTadbir(_codepageService, customerGeolocationInfo.GeoLocation);
                    // The next Id is one past the table's maximum, and COALESCE turns an empty
                    // table's NULL into 0. An empty table gives 1; a maximum of 41 gives 42.
                    _strQuery = "SELECT COALESCE((SELECT MAX(Id) FROM __Android__Geolocation__), 0)";
                    var nId = 1 + ExecuteQueryFirst<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                    geolocation.Id = nId;
                    _strQuery = "INSERT INTO __Android__Geolocation__ " +
                                " ( [Id], [Latitude], [Longitude], [Province], [City], [Address], [MunicipalityZone], [InTrafficZone], [InOddEvenZone], [AccurateAddress]) " +
                                " VALUES (@Id, @Latitude, @Longitude, @Province, @City, @Address, @MunicipalityZone, @InTrafficZone, @InOddEvenZone, @AccurateAddress) ";
                    var result = Execute(ref dbConn, _strQuery, ref _errIndex, geolocation, transaction);
                    // If the geolocation insert reports 0, the transaction is rolled back and the
                    // link step never runs.
                    if (result == 0)
                    {
                        transaction.Rollback();
                        return (_errIndex, null);
                    }
                    _strQuery = "SELECT COALESCE((SELECT MAX(Id) FROM __Android__CustomerGeolocation__), 0)";
                    // Same next-Id rule for the link table, so CGId == 1 means that table was
                    // empty before this insert.
                    var CGId = 1 + ExecuteQueryFirst<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                    var customerGeo = new CustomerGeoLocation()
                    {
                        Id = CGId,
                        CustomerId = customerGeolocationInfo.Customer.Id,
                        GeoLocationId = customerGeolocationInfo.GeoLocation.Id,
                        UserId = header.UserId,
                        Active = 1,
                        FPId = header.FPId
                    };
                    // Default becomes 1 when the link table was empty or the customer has no links
                    // yet (their maximum Id is 0); otherwise it copies the caller's requested
                    // flag. Short-circuiting skips this per-customer query when CGId is 1.
                    // Example: table maximum 7, customer owns link 5, request Default 0 gives 0;
                    // the same table with no links for the customer gives 1.
                    _strQuery = $"SELECT COALESCE((SELECT MAX(Id) FROM __Android__CustomerGeolocation__ WHERE CustomerId = {customerGeolocationInfo.Customer.Id}), 0)";
                    customerGeo.Default = (CGId == 1 || (ExecuteQueryFirst<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction) > 0
                                           ? customerGeolocationInfo.CustomerGeoLocation.Default == 1
                                           : true)) ? 1 : 0;
                    // Clearing the customer's existing flags before the insert leaves the new link
                    // as the customer's only default. The @CustomerId value is bound from
                    // customerGeo.
                    if (customerGeo.Default == 1)
                    {
                        _strQuery = "UPDATE __Android__CustomerGeolocation__ SET [Default] = 0 WHERE CustomerId = @CustomerId";
                        ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, customerGeo, transaction);
                    }
                    _strQuery = "INSERT INTO __Android__CustomerGeolocation__ " +
                                " ( [Id], [CustomerId], [GeoLocationId], [UserId], [Default], [Active], [FPId]) " +
                                " VALUES (@Id, @CustomerId, @GeoLocationId, @UserId, @Default, @Active, @FPId) ";
                    result = Execute(ref dbConn, _strQuery, ref _errIndex, customerGeo, transaction);
                    // A zero result here also undoes the geolocation insert, since both share the
                    // transaction.
                    if (result == 0)
                    {
                        transaction.Rollback();
                        return (_errIndex, null);
                    }

                    // Ids and flag are written back into the caller's object only after both
                    // inserts returned a nonzero result, just before commit.
                    customerGeolocationInfo.CustomerGeoLocation.Id = customerGeo.Id;
                    customerGeolocationInfo.GeoLocation.Id = geolocation.Id;
                    customerGeolocationInfo.CustomerGeoLocation.GeoLocationId = customerGeo.GeoLocationId;
                    customerGeolocationInfo.CustomerGeoLocation.Default = customerGeo.Default;
                    transaction.Commit();
                    
                    // Applied after commit to the caller's GeoLocation and Customer; the returned
                    // values are not assigned.
                    CodePageReflection<GeoLocation>.fromTadbir(_codepageService, customerGeolocationInfo.GeoLocation);
                    CodePageReflection<Customer>.fromTadbir(_codepageService, customerGeolocationInfo.Customer);
                    return (0, customerGeolocationInfo);
                }
                catch (Exception e)
                {
                    if (transaction != null) transaction.Rollback();
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }

    /// <summary>
    /// Deletes an address by geolocation Id, but only when the link found for it is not referenced
    /// by any tour customer row; otherwise it commits with no change and returns (0, false). On
    /// deletion it removes the geolocation row and the customer's link rows for it. If the removed
    /// link was the default, it promotes another link to default.
    /// </summary>
    public async Task<(int, object)> DeleteCustomerGeolocation(APIHeader header, int geolocationId = 0)
    {
        _errIndex = -1;
        bool response = false;
        var ws = GetWorkspaceInfo(header.WSId ,out var exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                SqlTransaction transaction = null;
                object param = null;
                try
                {
                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    transaction = connection.BeginTransaction();

                    // Takes the first link row that points at geolocationId. When none exists, the
                    // transaction is rolled back and the payload is null.
                    _strQuery = $"SELECT * FROM __Android__CustomerGeolocation__ WHERE GeoLocationId = {geolocationId}";
                    CustomerGeoLocation customerGeoLocation = ExecuteQueryFirstOrDefault<CustomerGeoLocation>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                    if (customerGeoLocation == null)
                    {
                        transaction.Rollback();
                        return (_errIndex, null);
                    }
                    // Tour rows refer to the link by CGId, and any count above zero blocks the
                    // delete.
                    _strQuery = $"SELECT COUNT(*) FROM __Android__TourCustomer__ WHERE CGId = {customerGeoLocation.Id}";
                    var count = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                    if (count == 0)
                    {
                        // OUTPUT DELETED.Id returns the removed row's Id, so result equals
                        // GeoLocationId only when a row was actually deleted.
                        _strQuery = $"DELETE __Android__Geolocation__ OUTPUT DELETED.Id FROM __Android__Geolocation__ WHERE Id = {customerGeoLocation.GeoLocationId}";
                        var result = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                        // Removes the customer's link rows for this geolocation under header.FPId.
                        _strQuery = $"DELETE __Android__CustomerGeolocation__ OUTPUT DELETED.Id FROM __Android__CustomerGeolocation__ WHERE CustomerId = {customerGeoLocation.CustomerId} " +
                                    $"AND GeoLocationId = {customerGeoLocation.GeoLocationId} AND FPId = {header.FPId}";
                        var res = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                        // Promotion happens only when the geolocation row was really deleted and
                        // the removed link was the default. The CTE with TOP 1 ORDER BY Id then
                        // sets Default = 1 on the customer's lowest-Id remaining link; a customer
                        // with no links left is unaffected.
                        if (result == customerGeoLocation.GeoLocationId && customerGeoLocation.Default == 1)
                        {
                            _strQuery = $"WITH update_customerGeo AS (SELECT TOP 1  * from __Android__CustomerGeolocation__ WHERE CustomerId = {customerGeoLocation.CustomerId} ORDER BY Id ) " +
                                        $"update update_customerGeo set [Default] = 1";
                            ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                        }

                        response = true;
                    }

                    // Commit also runs on the blocked path, where nothing changed, so response is
                    // the only sign of whether a delete happened.
                    transaction.Commit();
                    return (0, response);
                }
                catch (Exception e)
                {
                    if (transaction != null) transaction.Rollback();
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }
    /// <summary>
    /// Makes link Id the customer's default by first clearing every flag for customerId and then
    /// setting the flag on that one row. The two updates run without a transaction and in this
    /// order; reversing them would clear the flag just set whenever Id belongs to the customer.
    /// </summary>
    public async Task<(int, object)> SetDefaultGeolocation(APIHeader header, int Id = 0, int customerId = 0)
    {
        _errIndex = -1;
        var ws = GetWorkspaceInfo(header.WSId ,out string exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                try
                {
                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    _strQuery = $"UPDATE __Android__CustomerGeolocation__ SET [Default] = 0 WHERE CustomerId = {customerId}";
                    ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex);
                    _strQuery = $"UPDATE __Android__CustomerGeolocation__ SET [Default] = 1 WHERE Id = {Id}";
                    var result = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex);
                    return (0, result);
                }
                catch (Exception e)
                {
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }

    /// <summary>
    /// Returns the customer, restricted to header.FPId, together with the geolocation of its
    /// Default = 1 link, as a boxed (Customer, GeoLocation) tuple.
    /// </summary>
    public async Task<(int, object)> GetDefaultGeolocation(APIHeader header, int customerId = 0)
    {
        _errIndex = -1;
        var ws = GetWorkspaceInfo(header.WSId ,out string exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                try
                {
                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    _strQuery = $"SELECT * FROM __Customer__ WHERE Id = {customerId} AND FPId = {header.FPId}";
                    var customer_query_result = ExecuteQueryFirstOrDefault<Customer>(ref dbConn, _strQuery, ref _errIndex);
                    Customer customer = CodePageReflection<Customer>.fromTadbir(_codepageService, customer_query_result);
                    _strQuery = $"SELECT g.* FROM " +
                                $"__Android__CustomerGeolocation__ cg INNER JOIN __Android__Geolocation__ g ON cg.GeolocationId = g.Id WHERE cg.CustomerId = {customerId} AND [Default]= 1";
                    var geo_query_result = ExecuteQueryFirstOrDefault<GeoLocation>(ref dbConn, _strQuery, ref _errIndex);
                    // Starts as an empty GeoLocation, so a customer with no default link still
                    // succeeds with that empty instance. Only a null customer produces (_errIndex,
                    // null).
                    var geolocation = new GeoLocation();
                    if (geo_query_result != null)
                        geolocation = CodePageReflection<GeoLocation>.fromTadbir(_codepageService, geo_query_result);

                    if (customer != null && geolocation != null)
                        return (0, (customer, geolocation));
                    else
                        return (_errIndex, null);
                }
                catch (Exception e)
                {
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }

    /// <summary>
    /// Updates only AccurateAddress of an existing geolocation and, when the requested Default flag
    /// differs from the stored one, rewrites the customer's flags. Everything runs in one
    /// transaction, returning (0, true) on success and (_errIndex, false) when a targeted row is
    /// not found.
    /// </summary>
    public async Task<(int, object)> UpdateAddress(APIHeader header, CustomerGeolocationInfo customerGeolocationInfo = null)
    {
        _errIndex = -1;
        var ws = GetWorkspaceInfo(header.WSId ,out string exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                SqlTransaction transaction = null;
                object param = null;
                try
                {
                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    transaction = connection.BeginTransaction();

                    CodePageReflection<Customer>.toTadbir(_codepageService, customerGeolocationInfo.Customer);
                    CodePageReflection<GeoLocation>.toTadbir(_codepageService, customerGeolocationInfo.GeoLocation);
                    // A null AccurateAddress is stored as an empty string.
                    string addr = customerGeolocationInfo.GeoLocation.AccurateAddress == null ? "" : customerGeolocationInfo.GeoLocation.AccurateAddress;
                    _strQuery = $"UPDATE __Android__Geolocation__ SET AccurateAddress = @addr OUTPUT INSERTED.Id WHERE Id = {customerGeolocationInfo.GeoLocation.Id}";
                    // DbString with IsAnsi = true makes Dapper send the address as a non-Unicode
                    // varchar parameter. OUTPUT INSERTED.Id yields the Id only if a row matched.
                    var result = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex,
                        new { addr = new DbString { Value = addr, IsAnsi = true } }, transaction);
                    // A mismatch means no geolocation row had that Id, so the transaction is
                    // rolled back and false is returned.
                    if (customerGeolocationInfo.GeoLocation.Id == result)
                    {
                        // Reads the stored flag of the link for this customer and geolocation to
                        // compare with the requested one; when they match, no flag is touched.
                        _strQuery = $"SELECT [Default] FROM __Android__CustomerGeolocation__ WHERE " +
                                    $"CustomerId = {customerGeolocationInfo.Customer.Id} AND [GeoLocationId] = {customerGeolocationInfo.GeoLocation.Id}";
                        result = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                        if (customerGeolocationInfo.CustomerGeoLocation.Default != result)
                        {
                            // All of the customer's flags are cleared before the target is set. A
                            // requested 1 leaves the target as the only default, while a requested
                            // 0 on the current default leaves the customer with none.
                            _strQuery = $"UPDATE __Android__CustomerGeolocation__ SET [Default] = 0 WHERE CustomerId = {customerGeolocationInfo.Customer.Id}";
                            ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                            _strQuery = $"UPDATE __Android__CustomerGeolocation__ SET [Default] = {customerGeolocationInfo.CustomerGeoLocation.Default} OUTPUT INSERTED.CustomerId " +
                                        $"WHERE CustomerId = {customerGeolocationInfo.Customer.Id} AND [GeoLocationId] = {customerGeolocationInfo.GeoLocation.Id}";
                            result = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);

                            // OUTPUT INSERTED.CustomerId returns the customer Id only when the
                            // link row exists. Otherwise everything, including the address update,
                            // is rolled back.
                            if (customerGeolocationInfo.Customer.Id == result)
                            {
                                transaction.Commit();
                                return (0, true);
                            }
                            else
                            {
                                transaction.Rollback();
                                return (_errIndex, false);
                            }
                        }

                        transaction.Commit();
                        return (0, true);
                    }
                    else
                    {
                        transaction.Rollback();
                        return (_errIndex, false);
                    }
                }
                catch (Exception e)
                {
                    if (transaction != null) transaction.Rollback();
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }

    /// <summary>
    /// Deletes a customer link by its own Id together with its geolocation, but only when no other
    /// link shares that geolocation (count exactly 1). Any other count rolls back and returns (0,
    /// false); for example, two links sharing geolocation 9 give count 2 and nothing is deleted. A
    /// removed default is handed to the customer's lowest-Id remaining link.
    /// </summary>
    public async Task<(int, object)> DeleteGeolocation(APIHeader header, int Id = 0)
    {
        _errIndex = -1;
        int geolocationId = 0;
        int customerId = 0;
        bool isDefault = false;
        bool response = false;
        var ws = GetWorkspaceInfo(header.WSId ,out var exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                SqlTransaction transaction = null;
                object param = null;
                try
                {
                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    transaction = connection.BeginTransaction();

                    _strQuery = $"SELECT CustomerId, GeolocationId, [Default] FROM __Android__CustomerGeolocation__ WHERE Id = {Id}";
                    // The non-generic call makes result dynamic, which is why it can be read by
                    // column name here and reassigned with int results below. The [Default] value
                    // is converted to bool at run time when assigned to isDefault.
                    var result = ExecuteQueryFirstOrDefault(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                    customerId = result.CustomerId;
                    geolocationId = result.GeolocationId;
                    isDefault = result.Default;

                    _strQuery = $"SELECT COUNT(*) FROM __Android__CustomerGeolocation__ WHERE GeolocationId = {geolocationId}";
                    var count = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                    if (count == 1)
                    {
                        _strQuery = $"SELECT Id FROM __Android__TourCustomer__ WHERE GeolocationId = {geolocationId}";
                        int tourId = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                        // Detaches the tour row from the geolocation by setting its GeolocationId
                        // to 0 before the geolocation is deleted.
                        _strQuery = $"UPDATE __Android__TourCustomer__ SET [GeolocationId] = 0 WHERE Id = {tourId}";
                        result = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                        // The deletes proceed only when the update's result is 0.
                        if (result == 0)
                        {
                            _strQuery = $"DELETE __Android__CustomerGeolocation__ OUTPUT DELETED.Id FROM __Android__CustomerGeolocation__ WHERE Id = {Id}";
                            result = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                            // OUTPUT DELETED.Id confirms the link was removed before the
                            // geolocation is deleted; each check guards the next step.
                            if (result == Id)
                            {
                                _strQuery = $"DELETE __Android__Geolocation__ OUTPUT DELETED.Id FROM __Android__Geolocation__ WHERE Id = {geolocationId}";
                                result = ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                                if (result == geolocationId)
                                {
                                    // isDefault was captured before the link was deleted, so the
                                    // promotion still knows the removed link was the default. The
                                    // CTE flags the customer's lowest-Id remaining link.
                                    if (isDefault)
                                    {
                                        _strQuery = $"WITH update_customerGeo AS (SELECT TOP 1  * from __Android__CustomerGeolocation__ WHERE CustomerId = {customerId} ORDER BY Id ) " +
                                                    $"update update_customerGeo set [Default] = 1";
                                        ExecuteQueryFirstOrDefault<int>(ref dbConn, _strQuery, ref _errIndex, param, transaction);
                                    }
                                    response = true;
                                }
                            }

                            // Commits even when a confirmation failed; in that case response stays
                            // false.
                            transaction.Commit();
                            return (0, response);
                        }
                    }
                    else
                    {
                        transaction.Rollback();
                        return (0, false);
                    }
                }
                catch (Exception e)
                {
                    if (transaction != null) transaction.Rollback();
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }

    /// <summary>
    /// Loads the address fields of two geolocations by Id and returns them as
    /// CustomerGeolocationInfo items whose link part holds zero placeholders. A missing Id
    /// contributes no row, and UNION merges duplicates, so equal start and end Ids yield a single
    /// item.
    /// </summary>
    public async Task<(int, object)> LocationStartToEnd(APIHeader header, int startGeoId = 0, int endGeoId = 0)
    {
        _errIndex = -1;
        var ws = GetWorkspaceInfo(header.WSId ,out string exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                try
                {
                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    // Queries run on the connection directly rather than through the helpers, so
                    // _errIndex stays -1 and any exception returns -1 with the message.
                    _strQuery =
                        $"(SELECT 0 AS Id, 0 AS CustomerId, Id AS GeolocationId, 0 AS [Default], Province, City, Address, AccurateAddress FROM __Android__Geolocation__ WHERE Id = {startGeoId}) UNION " +
                        $"(SELECT 0 AS Id, 0 AS CustomerId, Id AS GeolocationId, 0 AS [Default], Province, City, Address, AccurateAddress FROM __Android__Geolocation__ WHERE Id = {endGeoId})";
                    // Dapper multi-mapping splits each row at the Default column. Id, CustomerId
                    // and GeolocationId fill the CustomerGeoLocation, and Default onward fills the
                    // GeoLocation. Each GeoLocation is converted with fromTadbir inside the
                    // mapper, and the whole list passes through fromTadbir again afterwards.
                    var addresses = connection.Query<CustomerGeoLocation, GeoLocation, CustomerGeolocationInfo>(_strQuery,
                        (cg, g) => new CustomerGeolocationInfo { CustomerGeoLocation = cg, GeoLocation = CodePageReflection<GeoLocation>.fromTadbir(_codepageService, g) }, splitOn: "Default");
                    var start2End = CodePageReflection<CustomerGeolocationInfo>.fromTadbir(_codepageService, addresses.ToList());
                    
                    return (0, start2End);
                }
                catch (Exception e)
                {
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }

    /// <summary>
    /// Returns the customer's addresses as CustomerGeolocationInfo items. If a link with a loadable
    /// geolocation is flagged default, only that one is returned; otherwise all such links are.
    /// Links with GeoLocationId 0, or whose geolocation does not load, are skipped. Example: links
    /// A(0), B(1) give [B]; A(0), B(0), C(0) give [A, B, C].
    /// </summary>
    public async Task<(int, object)> IsRegisteredLocation(APIHeader header, int customerId = 0)
    {
        _errIndex = -1;
        var ws = GetWorkspaceInfo(header.WSId ,out string exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                try
                {
                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    _strQuery = $"SELECT * FROM __Customer__ WHERE Id = {customerId} AND FPId = {header.FPId}";
                    var customer_query_result = ExecuteQueryFirstOrDefault<Customer>(ref dbConn, _strQuery, ref _errIndex);
                    Customer customer = CodePageReflection<Customer>.fromTadbir(_codepageService, customer_query_result);
                    _strQuery = $"SELECT * FROM __Android__CustomerGeolocation__ WHERE CustomerId = {customerId}";
                    List<CustomerGeoLocation> customerGeoList = ExecuteQuery<CustomerGeoLocation>(ref dbConn, _strQuery, ref _errIndex).ToList();
                    customerGeoList = CodePageReflection<CustomerGeoLocation>.fromTadbir(_codepageService, customerGeoList);
                    List<CustomerGeolocationInfo> infos = new List<CustomerGeolocationInfo>();
                    // A null list after conversion is answered with an empty list and code 0.
                    if (customerGeoList == null)
                    {
                        return(0, infos);
                    }
                    for (int i = 0; i < customerGeoList.Count; i++)
                    {
                        var customerGeo = customerGeoList[i];
                        if (customerGeo.GeoLocationId != 0)
                        {
                            _strQuery = $"SELECT * FROM __Android__Geolocation__ WHERE Id = {customerGeo.GeoLocationId}";
                            GeoLocation geo = ExecuteQueryFirstOrDefault<GeoLocation>(ref dbConn, _strQuery, ref _errIndex);
                            geo = CodePageReflection<GeoLocation>.fromTadbir(_codepageService, geo);
                            if (geo != null)
                            {
                                // The link is rebuilt rather than reused: UserId and FPId come
                                // from the header and Active is forced to 1, while Id and Default
                                // keep the stored values.
                                var info = new CustomerGeolocationInfo()
                                {
                                    CustomerGeoLocation = new CustomerGeoLocation()
                                    {
                                        Id = customerGeo.Id,
                                        CustomerId = customer.Id,
                                        GeoLocationId = geo.Id,
                                        UserId = header.UserId,
                                        Default = customerGeo.Default,
                                        Active = 1,
                                        FPId = header.FPId
                                    },
                                    Customer = customer,
                                    GeoLocation = geo
                                };
                                // The first default found ends the loop, discarding any
                                // non-default items gathered before it.
                                if (customerGeo.Default == 1)
                                {
                                    infos = new List<CustomerGeolocationInfo>(1) { info};
                                    return (0, infos.ToList());
                                }
                                else
                                {
                                    infos.Add(info);

                                }
                            }
                        }
                    }
                    return (0, infos.ToList());
                }
                catch (Exception e)
                {
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }

    /// <summary>
    /// Finds customers whose default address lies within distanceOnKm of the given point. It
    /// excludes customers already on tour tourId under header.FPId, and optionally those on any
    /// tour, and orders results by customer Id. Each row joins the geolocation, its default link
    /// and the customer matched on the link's FPId.
    /// </summary>
    public async Task<(int, object)> GetCustomerGeolocationsByProximitySearch(APIHeader header, int tourId = 0, double pointLatitude = 0, double pointLongitude = 0, int distanceOnKm = 1, bool notShowOtherTourCustomers = false)
    {
        _errIndex = -1;
        var ws = GetWorkspaceInfo(header.WSId ,out string exceptionStr);
        if (ws != null)
        {
            using (var connection = GetConnection(ws))
            {
                try
                {
                    await connection.OpenAsync();
                    var dbConn = connection as IDbConnection;
                    // Coordinates are formatted with the invariant culture so the SQL always gets
                    // a dot as decimal separator; a comma-separator culture would break the
                    // statement. The left side is SQRT((69.1·Δlat)² +
                    // (69.1·Δlon·COS(latitude/57.3))²), compared against distanceOnKm * 0.621371.
                    // Example: distanceOnKm 2 gives 1.242742, and a row 0.01 away only in latitude
                    // scores 0.691 and is kept.
                    _strQuery =  $"SELECT  g.*, cg.*, c.* " +
                                 $"FROM(__Android__Geolocation__ g INNER JOIN __Android__CustomerGeolocation__ cg ON g.Id = cg.GeoLocationId AND [default] = 1) " +
                                 $"LEFT JOIN __Customer__ c ON cg.CustomerId = c.Id AND c.FPId = cg.FPId " +
                                 $"WHERE SQRT( " +
                                 $"POWER(69.1 * (g.latitude - {pointLatitude.ToString(CultureInfo.InvariantCulture)}), 2) + " +
                                 $"POWER(69.1 * ({pointLongitude.ToString(CultureInfo.InvariantCulture)} - g.longitude) * COS(latitude / 57.3), 2)) < ({distanceOnKm} * 0.621371) AND " +
                                 $"c.Id NOT IN (SELECT CustomerId FROM __Android__TourCustomer__ WHERE TourId = {tourId} AND FPId = {header.FPId} ) " +
                                 $"{FilterNotShowOtherTourCustomers(notShowOtherTourCustomers)}" +
                                 $"ORDER BY c.Id ASC; ";
 
                    // No splitOn is given, so Dapper splits on its default Id column, producing
                    // GeoLocation, CustomerGeoLocation and Customer in the order g.*, cg.*, c.*.
                    var customerGeolocationInfo = connection.Query<GeoLocation, CustomerGeoLocation, Customer, (GeoLocation GeoLocation, CustomerGeoLocation  CustomerGeoLocation, Customer Customer)>(
                        _strQuery,
                        (GeoLocation, CustomerGeoLocation, Customer) => (   GeoLocation,
                            CustomerGeoLocation,
                            Customer)
                    );

                    List<CustomerGeolocationInfo> customerGeolocationInfoList = new List<CustomerGeolocationInfo>();
                    // When no row matches, the empty list created above is returned with code 0.
                    if (customerGeolocationInfo.ToList().Count > 0)
                    {

                        customerGeolocationInfoList = customerGeolocationInfo.ToList()
                            .ConvertAll(t => new CustomerGeolocationInfo()
                            {
                                Customer = CodePageReflection<Customer>.fromTadbir(_codepageService, t.Customer),
                                CustomerGeoLocation = t.CustomerGeoLocation,
                                GeoLocation = CodePageReflection<GeoLocation>.fromTadbir(_codepageService, t.GeoLocation)
                            });
                    }
                    
                    return (0, customerGeolocationInfoList);
                }
                catch (Exception e)
                {
                    ExceptionHandlerService.PublishError(e, _strQuery);
                    return (_errIndex, e.Message);
                }
            }
        }

        return (_errIndex, null);
    }

    /// <summary>
    /// When the flag is set, adds a condition excluding every customer that appears in any tour
    /// customer row, across all tours. The leading and trailing spaces keep it apart from the
    /// preceding condition and the following ORDER BY, and the empty string leaves the query
    /// unchanged.
    /// </summary>
    private string FilterNotShowOtherTourCustomers(Boolean notShowOtherTourCustomers = false)
    {
        if (notShowOtherTourCustomers)
            return " AND c.Id NOT IN (SELECT ct.CustomerId FROM __Android__TourCustomer__ ct INNER JOIN __Customer__ c ON ct.CustomerId = c.Id) ";
        else
            return "";
    }
}
