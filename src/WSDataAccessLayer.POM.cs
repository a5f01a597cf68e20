/*
 * Reads and writes production-floor records (shifts, stations, production orders, operation
 * sequences and product-info entries) in a workspace-specific SQL Server database through Dapper.
 * Each method looks up the workspace by id, opens a new connection for it with GetConnection, runs
 * its SQL, and lets the using block close the connection. Results come back wrapped in
 * LanlafenServiceResult: on success the data comes with an empty message, and on failure a null or
 * false value comes with a text message. Exceptions thrown inside each try block are caught and
 * returned as the exception text, so they do not reach callers. Text columns pass through
 * _codepageService: fromLanlafen when read and toLanlafen before being written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BaseServices.LanlafenImport;
using BaseServices.LanlafenImport.Models;
using Dapper;
using MinoTo;
using BaseServices.Enums;
using BaseServices.Repository.Contract;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// Builds the ordered list of operations that make up one end product at one station, with
        /// each operation listed once. The list is staged in the shared scratch table
        /// __TmpOperationsOrder__ and then read back. Every staged row carries the caller's userid,
        /// so one user's delete, dedupe and read only touch that user's rows.
        /// </summary>
        public async Task<LanlafenServiceResult<POMOperationOrderModel[]>> GetPOMOperationOrdersAsync(int stationid, int endproductid, int workspaceId, int userid)
        {
            try
            {
                // A missing workspace returns a null list with a message instead of throwing.
                var workspace = await GetWorkspaceAsync(workspaceId);
                if (workspace == null)
                {
                    return new LanlafenServiceResult<POMOperationOrderModel[]>(null, "شرکت کاربر مشخص نیست.");
                }

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();
                    var dapper = (IDbConnection)connection;

                    // This batch runs in three stages. First it clears this user's old rows. Next
                    // it inserts one row per BOM operation, reached through the end product's
                    // order, the BOM rows at the requested station, and only active production
                    // methods. Last, a cursor removes repeated operations. The INSERT has no
                    // column list, so the six selected values must match the scratch table's
                    // column order. Each Id is the ROW_NUMBER over BOMId, OrdinalNo and Id, plus
                    // the table's current MAX(Id) (or 0 when the table is empty), so new ids come
                    // after every existing row.
                    var sql = $"DELETE FROM __TmpOperationsOrder__ WHERE UserId={userid}{Environment.NewLine} " +
                              $" INSERT INTO __TmpOperationsOrder__ SELECT " + Environment.NewLine +
                        "   ROW_NUMBER() OVER(ORDER BY OPC.BOMId, OPC.OrdinalNo, OPC.Id) + coalesce((SELECT MAX(Id) FROM __TmpOperationsOrder__),0), " + Environment.NewLine +
                       "   OP.Id  ,  " + Environment.NewLine +
                       "    OP.Name,    " + Environment.NewLine +
                       "   OPC.BOMId,  " + Environment.NewLine +
                       "   OPC.OrdinalNo,  " + Environment.NewLine +
                   " " +
                    $"  {userid} {Environment.NewLine} " +
                   " FROM __POMProductInfoEndProduct__ E " + Environment.NewLine +
                   "  INNER JOIN __POMProductionOrderBOM__ B" + Environment.NewLine +
                   " " +
                    $" ON E.OrderId = B.ProductionOrderId AND B.StationId = {stationid}{Environment.NewLine} " +
                   " INNER JOIN __POMProductionOrderBOMOPC__ OPC" + Environment.NewLine +
                    "  ON OPC.BOMId = B.Id" + Environment.NewLine +
                    "  INNER JOIN __POMOperation__ OP" + Environment.NewLine +
                    "  ON OP.Id = OPC.OPId" + Environment.NewLine +
                    "  INNER JOIN __POMProductionMethods__ PPM" + Environment.NewLine +
                    "  ON PPM.Id = B.ProductionMethodId AND PPM.IsActive = 1" + Environment.NewLine +
                   " " +
                    $" WHERE E.Id = {endproductid}  {Environment.NewLine}" +

                    " ORDER BY OPC.BOMId,OPC.OrdinalNo" + Environment.NewLine +

                    "  declare @pId INT" + Environment.NewLine +
                    "  declare Value_Cursor1 cursor for" + Environment.NewLine +
                   " " +
                                        $" SELECT Id from __TmpOperationsOrder__ WHERE UserId = {userid}   {Environment.NewLine}" +
                     " ORDER By Id   " + Environment.NewLine +

                    " open Value_Cursor1   " + Environment.NewLine +
                    "  fetch next from Value_Cursor1   " + Environment.NewLine +
                    "  into @pId   " + Environment.NewLine +
                    "  while @@FETCH_STATUS = 0   " + Environment.NewLine +
                    "  begin   " + Environment.NewLine +
                    "  delete from __TmpOperationsOrder__   " + Environment.NewLine +
                   " " +
                    $" where Id = @pId AND UserId = {userid}{Environment.NewLine}" +
                    $" AND OPId IN(SELECT OPId FROM __TmpOperationsOrder__ WHERE Id < @pId AND UserId = {userid}   {Environment.NewLine} ) " +
                    "  fetch next from Value_Cursor1   " + Environment.NewLine +
                    "     into @pId   " + Environment.NewLine +
                    "     end   " + Environment.NewLine +
                    "    close Value_Cursor1   " + Environment.NewLine +
                    "     deallocate Value_Cursor1    "
                    ;

                    // The whole multi-statement batch runs in one call and must finish before the
                    // read below, which expects deduplicated rows.
                    await dapper.ExecuteAsync(sql);

                    // Reads back only the surviving rows for this user, ordered by BOMId and then
                    // OrdinalNo, which gives the production sequence.
                    sql = "SELECT OPName AS [OPName], " + Environment.NewLine +
                              "OPId AS OPId " + Environment.NewLine +
                              " FROM __TmpOperationsOrder__  " + Environment.NewLine +
                                 $"  WHERE  UserId = {userid}  {Environment.NewLine}" +
                               "  Order By BOMId,OrdinalNO";


                    var result = new List<POMOperationOrderModel>(await dapper.QueryAsync<POMOperationOrderModel>(sql));

                    // Operation names are stored in the Lanlafen codepage and are converted here
                    // before they are returned.
                    foreach (var item in result)
                        item.OPName = _codepageService.fromLanlafen(item.OPName);

                    return new LanlafenServiceResult<POMOperationOrderModel[]>(result.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                // Any database or conversion error becomes a null list, with the full exception
                // text as the message.
                return new LanlafenServiceResult<POMOperationOrderModel[]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Checks whether an operation belongs to a BOM. The answer is true when at least one
        /// __POMProductionOrderBOMOPC__ row pairs the given bomid with the given opid.
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> IsValidOperationOrderAsync(int bomid, int opid, int workspaceId)
        {
            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);
                if (workspace == null)
                {
                    return new LanlafenServiceResult<bool>(false, "شرکت کاربر مشخص نیست.");
                }

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();
                    var dapper = (IDbConnection)connection;


                    // QueryFirstOrDefaultAsync gives null for a reference type when no row
                    // matches. That null result is the "not related" case handled below.
                    var result = await dapper.QueryFirstOrDefaultAsync<POMOperationOrderModel>("SELECT OPId AS [OPId] " + Environment.NewLine +
                                                                       "FROM __POMProductionOrderBOMOPC__  " + Environment.NewLine +
                                                                       $"WHERE BOMId= {bomid}  AND OPId={opid}  {Environment.NewLine}");
                    if (result == null)
                        return new LanlafenServiceResult<bool>(false, "عملیات انتخاب شده مربوط به این محصول نیست.");

                    return new LanlafenServiceResult<bool>(true, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }

        /// <summary>
        /// Checks that a requested amount does not exceed the amount on the production order. Two
        /// workspace options decide whether the check runs and which table holds the order amount.
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> IsValidOrderAmountAsync(int orderid, int fpid, double amount, int workspaceId)
        {
            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);
                if (workspace == null)
                {
                    return new LanlafenServiceResult<bool>(false, "شرکت کاربر مشخص نیست.");
                }

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();
                    var dapper = (IDbConnection)connection;

                    // Option 1 is read with a default of "0". Values below 1 skip the check and
                    // return true. A value that is not numeric makes int.Parse throw, which ends
                    // in the catch and returns false with the exception text.
                    var isEnableCheckAmount = int.Parse(await GetOptionAsync(connection, 1, LanlafenOption.IsEnableCheckAmountOfInfosAgainstOrdersAmount, "0"));
                    if (isEnableCheckAmount < 1)
                        return new LanlafenServiceResult<bool>(true, "");

                    // When this option equals 1, amounts come from the BOM-level table. Any other
                    // value uses the production order table.
                    var usePOMProductionOrderBOM = int.Parse(await GetOptionAsync(connection, 1, LanlafenOption.UsePOMProductionOrderBOMLevelInPOMPWeek, "0"));

                    var srcTable = "__POMProductionOrder__";
                    if (usePOMProductionOrderBOM == 1)
                        srcTable = "__POMProductionOrderBOM__";


                    // Only the table name is chosen from the two fixed names above; the ids are
                    // inlined as numbers. For a double, QueryFirstOrDefaultAsync returns 0 when no
                    // row matches, so an unknown order or fpid fails any positive request.
                    var result = await dapper.QueryFirstOrDefaultAsync<double>("SELECT Amount AS [Amount] " + Environment.NewLine +
                                                                              "FROM " + srcTable + "  " + Environment.NewLine +
                                                                              $"WHERE Id= {orderid}  AND FPId={fpid}  {Environment.NewLine}");


                    // The check only fails when the stored amount is strictly less than the
                    // request. Example: stored 100 with a request of 100 passes, but a request of
                    // 100.5 fails.
                    if (result < amount)
                        return new LanlafenServiceResult<bool>(false, "مقدار مورد درخواست از مقدار دستور تولید مورد نظر بیشتر است.");

                    return new LanlafenServiceResult<bool>(true, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }

        /// <summary>
        /// Lists the shifts that are enabled and have a positive Id, ordered by Code, with their
        /// names converted from the Lanlafen codepage.
        /// </summary>
        public async Task<LanlafenServiceResult<POMShiftModel[]>> GetPOMShiftAsync(int workspaceId)
        {
            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);
                if (workspace == null)
                {
                    return new LanlafenServiceResult<POMShiftModel[]>(null, "شرکت کاربر مشخص نیست.");
                }

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();
                    var dapper = (IDbConnection)connection;

                    var sql = "SELECT Name AS [ShiftName], " + Environment.NewLine +
                              "Id AS Id " + Environment.NewLine +
                              "FROM __POMShift__  " + Environment.NewLine +

                              "WHERE   Id>0 AND Enable=1   " + Environment.NewLine +
                              "ORDER BY Code";

                    // No parameters are passed because the query has no placeholders.
                    var result = new List<POMShiftModel>(await dapper.QueryAsync<POMShiftModel>(sql,null));

                    foreach (var item in result)
                        item.ShiftName = _codepageService.fromLanlafen(item.ShiftName);

                    return new LanlafenServiceResult<POMShiftModel[]>(result.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<POMShiftModel[]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Lists the stations with a positive Id, ordered by Code. Unlike the shift query, this one
        /// has no Enable filter.
        /// </summary>
        public async Task<LanlafenServiceResult<POMStation[]>> GetPOMStationAsync(int workspaceId)
        {
            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);
                if (workspace == null)
                {
                    return new LanlafenServiceResult<POMStation[]>(null, "شرکت کاربر مشخص نیست.");
                }

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();
                    var dapper = (IDbConnection)connection;

                    var sql = "SELECT Name AS [StationName], " + Environment.NewLine +
                              "Id AS Id " + Environment.NewLine +

                              "FROM __POMStation__  " + Environment.NewLine +

                              "WHERE   Id>0   " + Environment.NewLine +
                              "ORDER BY Code";

                    var result = new List<POMStation>(await dapper.QueryAsync<POMStation>(sql,null));

                    foreach (var item in result)
                        item.StationName = _codepageService.fromLanlafen(item.StationName);

                    return new LanlafenServiceResult<POMStation[]>(result.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<POMStation[]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Lists production orders for one fpid whose Status is 0 or 1 and that have an active
        /// production method. The order must also have a BOM row at the given station for that same
        /// method. Operation rows only need to exist for the order to appear.
        /// </summary>
        public async Task<LanlafenServiceResult<POMOrderModel[]>> GetPOMOrdersAsync(int workspaceId, int fpid, int stationid)
        {
            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);
                if (workspace == null)
                {
                    return new LanlafenServiceResult<POMOrderModel[]>(null, "شرکت کاربر مشخص نیست.");
                }

                using (var connection = GetConnection(workspace))
                {

                    await connection.OpenAsync();
                    var dapper = (IDbConnection)connection;

                    // Joining __POMProductionOrderOp__ returns one row per operation of an order.
                    // DISTINCT collapses these back to one row per order and method. The fpid and
                    // station id are sent as the Dapper parameters @pFPId and @pStationId.
                    var sql =
                              "SELECT DISTINCT O.POrderNo AS[POrderNo],O.POName AS[POName], M.Code AS[MerchCode],M.Name AS[Name],     O.LineId AS[LineId],      O.BOMId AS[BOMId],      O.Id AS[Id],    PM.Id AS[MethodId]   FROM __POMProductionOrder__ O     INNER JOIN __POMBOM__ PB   ON O.BOMId = PB.Id    INNER JOIN __Merchandise__ M    ON M.Id = PB.MerchId    AND M.FPId = @pFPId    INNER JOIN __POMProductionMethods__ PM    ON PM.ProductionOrderId = O.Id AND PM.IsActive = 1   AND PM.FPId = @pFPId    INNER JOIN __POMProductionOrderOp__ OP    ON OP.ProductionOrderId = O.Id     WHERE O.Id > 0 AND O.FPId = @pFPId AND(O.Status = 0 OR O.Status = 1)     AND O.Id IN(SELECT ProductionOrderId FROM __POMProductionOrderBOM__ B     WHERE B.FPId= @pFPId AND B.StationId= @pStationId  AND B.ProductionMethodId= PM.Id)     AND O.FPId = @pFPId     ORDER BY O.POrderNo";

                    var result = new List<POMOrderModel>(await dapper.QueryAsync<POMOrderModel>(sql,
                        new
                        {
                            pStationId = stationid,
                            pFPId = fpid
                        }
                    ));

                    // Both the merchandise name and the order name are stored in the Lanlafen
                    // codepage and are converted for each row.
                    foreach (var item in result)
                    {
                        item.Name = _codepageService.fromLanlafen(item.Name);
                        item.POName = _codepageService.fromLanlafen(item.POName);
                    }

                    return new LanlafenServiceResult<POMOrderModel[]>(result.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<POMOrderModel[]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Inserts one new product-info header and, for each selected order, one end-product row
        /// that points back to that header through nNextId. Despite the name, the shown code only
        /// inserts and never updates. On success it returns the same model instance it was given.
        /// </summary>
        public async Task<LanlafenServiceResult<POMProductInfoModel>> NewOrUpdatePOMProductInfo(int workspaceId, POMProductInfoModel productInfoModel, int nLanlafenUserId)
        {
            // A null model returns "Err" before any workspace lookup or connection is made.
            if (productInfoModel == null)
            {
                return new LanlafenServiceResult<POMProductInfoModel>(null, "Err");
            }

            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);
                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();

                    var dapper = (IDbConnection)connection;

                    var sql = "";
                    // SRDesc is converted in place, so the model returned on success carries the
                    // converted text instead of the caller's original text.
                    productInfoModel.SRDesc = _codepageService.toLanlafen(productInfoModel.SRDesc);

                    var FPId = productInfoModel.FPId;

                    // Uses the first enabled layout with a positive Id. QuerySingleAsync throws
                    // when no such layout exists, and that exception becomes the error result.
                    var LayoutId = await dapper.QuerySingleAsync<int>(string.Format("SELECT TOP 1 Id FROM __POMLayout__ WHERE Id>0 AND Enable=1")); ;
                    // The new Id and PInfoNo are each one more than the current maximum, or 1 when
                    // __POMProductInfo__ is empty. Example: a largest Id of 41 gives 42.
                    var nNextId = await dapper.QuerySingleAsync<int>("SELECT 1 + COALESCE((SELECT MAX([Id]) FROM __POMProductInfo__ ), 0)");

                    var nPInfoNo = await dapper.QuerySingleAsync<int>("SELECT 1 + COALESCE((SELECT MAX([PInfoNo]) FROM __POMProductInfo__ ), 0)");


                    // Numeric fields are written directly into the SQL text. DDate, SRDesc and
                    // UserName are sent as parameters, and null strings are replaced with empty
                    // strings.
                    sql = " INSERT INTO [__POMProductInfo__]([Id],[PInfoNo]  ,[ShiftId],[StationId]   ,[LayoutId] ,[DDate] ,[SRDesc] ,[UserId]  ,[UserName] ,[Status] ,[FPId]) VALUES (" + Environment.NewLine +
                    $"{nNextId}, --Id{Environment.NewLine}" +
                    $"{nPInfoNo}, --PInfoNo{Environment.NewLine}" +
                    $"{productInfoModel.ShiftId}, --ShiftId{Environment.NewLine}" +
                    $"{productInfoModel.StationId}, --StationId{Environment.NewLine}" +
                    $"{LayoutId}, --LayoutId{Environment.NewLine}" +
                    $" @pDDate, --DDate{Environment.NewLine}" +
                    $"@pSRDesc, --SRDesc{Environment.NewLine}" +
                    $"{nLanlafenUserId}, --UserId{Environment.NewLine}" +
                    $"@pUserName, --UserName{Environment.NewLine}" +
                    $"{productInfoModel.Status}, --Status{Environment.NewLine}" +
                    $"{productInfoModel.FPId} --FPId{Environment.NewLine}" +
                    $" )";
                    await dapper.ExecuteAsync(sql, new
                    {
                        pDDate = productInfoModel.DDate,
                        pSRDesc = productInfoModel.SRDesc ?? "",
                        pUserName = productInfoModel.UserName ?? ""
                    });

                    var EndNextId=0;
                    // Each end-product Id is recomputed from MAX(Id) after the previous insert, so
                    // the rows for one call get consecutive ids. Example: ids 8, 9 and 10 for
                    // three orders when the current maximum is 7.
                    foreach (var order in productInfoModel.OrderIdSelected)
                    {
                        EndNextId = await dapper.QuerySingleAsync<int>("SELECT 1 + COALESCE((SELECT MAX([Id]) FROM __POMProductInfoEndProduct__ ), 0)");
                        
                        // The merchandise Id is found by code within the same FPId.
                        // QuerySingleAsync throws when zero or more than one row matches, and that
                        // exception becomes the error result.
                        var nEPId = await dapper.QuerySingleAsync<int>($"SELECT Id FROM __Merchandise__ WHERE Code=@pCode AND FPId={FPId} ",
                            new { pCode = order.MerchCode ?? "" });

                       // The order's BOMId is stored as BOMEndProductId. Both that value and FPId
                       // are written as quoted literals, while the other values are written as
                       // bare numbers.
                       sql = " INSERT INTO [__POMProductInfoEndProduct__] ( Id, " + Environment.NewLine +
                                 "ProductInfoId, " + Environment.NewLine +
                                 "EndProductId , " + Environment.NewLine +
                                 "OrderId," + Environment.NewLine +
                                 "LineId, " + Environment.NewLine +
                                 "BOMEndProductId, " + Environment.NewLine +
                                 "FPId ) VALUES (" + Environment.NewLine +
                                 $"{EndNextId}, --Id{Environment.NewLine}" +
                                 $"{nNextId}, --ProductInfoId{Environment.NewLine}" +
                                 $"{nEPId}, --EndProductId{Environment.NewLine}" +
                                 $"{order.Id}, --OrderId{Environment.NewLine}" +
                                 $"{order.LineId}, --LineId{Environment.NewLine}" +
                                 $" '{order.BOMId}', --BOMEndProductId{Environment.NewLine}" +
                                 $"'{FPId}' --FPId{Environment.NewLine}" +
                                 $" )";
                        await dapper.ExecuteAsync(sql);

                       
                    }

                    // The returned model is the input instance. Its SRDesc has already been
                    // converted, and the new ids are not copied back into it.
                    return new LanlafenServiceResult<POMProductInfoModel>(productInfoModel, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<POMProductInfoModel>(null, ex.ToString());
            }
        }
    }
}
