/*
 * Reads, saves and deletes output-production rows for a product info. Each row belongs to a BOM
 * material of the end product's production order at one station.
 * GetPOMProductInfoOutPutProductionAsync builds the list from that BOM and left-joins saved rows,
 * so a material with nothing saved appears with Id 0 and zero amounts. The caller edits a row and
 * passes it to NewOrUpdatePOMInfoOutPutProduction, which inserts when Id is 0 and updates
 * otherwise; DeletePOMOutPutProductInfoProduction removes a saved row by FPId and Id. Descriptions
 * are stored as toLanlafen produces them and read back through fromLanlafen, and every method
 * reports an exception as the result's message instead of throwing it.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using System.Data.SqlClient;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using System.Security.Authentication.ExtendedProtection;
using MinoTo;
using BaseServices.Repository.Contract;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// Returns one row for each BOM material and operation of the end product's production
        /// order at the given station, with any saved output amounts filled in. The pinfoid, fpid,
        /// stationid and endproductid arguments become the query's parameters, and workspaceId only
        /// picks the database.
        /// </summary>
        public async Task<LanlafenServiceResult<POMProductInfoOutPutProductionModel[]>> GetPOMProductInfoOutPutProductionAsync(int pinfoid, int fpid, int stationid, int endproductid, int workspaceId)
        {
            try
            {
                // The workspace decides which connection is opened. An unknown id stops here with
                // a fixed message and null data, before any connection is made.
                var workspace = await GetWorkspaceAsync(workspaceId);
                if (workspace == null)
                {
                    return new LanlafenServiceResult<POMProductInfoOutPutProductionModel[]>(null, "شرکت کاربر مشخص نیست.");
                }

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();

                    // The left join on operations gives one row per material and operation. A
                    // saved output row is matched when its OPId equals the operation's OPId, or 0
                    // for a material without an operation.
                    string query =
                       "SELECT M.Code AS [Code], " + Environment.NewLine +
                       "M.Name AS [Name], " + Environment.NewLine +
                       "M.Id AS [MerchId], " + Environment.NewLine +
                       "COALESCE( pp.Amount,0) AS [Amount], " + Environment.NewLine +
                       "COALESCE( pp.Amount1,0) AS [Amount1], " + Environment.NewLine +
                       "COALESCE( pp.Amount2,0) AS [Amount2], " + Environment.NewLine +
                       "COALESCE( pp.WasteAmount,0) AS [WasteAmount], " + Environment.NewLine +
                       "COALESCE(pp.SRMDesc,'') AS [SRMDesc], " + Environment.NewLine +
                       "OrderId AS [ProductOrderId], " + Environment.NewLine +
                       "COALESCE(BOMEndProductId,0) AS [EndProductBOMId], " + Environment.NewLine +

                       " COALESCE((SELECT  TOP 1 Id  FROM __POMBOM__ WHERE MerchId =B.MerchId AND Status  =1 AND Id >0 ),0) AS [BOMProductionId], " + Environment.NewLine +
                    " (SELECT TOP 1 Id FROM __POMProductionMethods__ WHERE  Id<>0 AND IsActive = 1 AND FPId=@pFPId  AND ProductionOrderId=E.OrderId ) AS [ProductionMethodId], " + Environment.NewLine +

                       " (SELECT TOP 1 Name FROM __Unit__ WHERE Id=  (SELECT UnitId FROM __Merchandise__ WHERE Id = M.Id AND FPId = @pFPId)) AS [UnitName], " + Environment.NewLine +
                       "(SELECT TOP 1 UnitId FROM __Merchandise__ WHERE Id = M.Id AND FPId = @pFPId) AS [UnitId], " + Environment.NewLine +
                       "COALESCE(pp.Id,0) AS [Id] " + Environment.NewLine +
        ",(SELECT TOP 1 ImageGuid FROM __BinAppendix__ WHERE SysId=4 And FormId=2 AND ObjectFPId=@pFPId AND ObjectId=M.Id ORDER BY Id ) AS[ImageGuid], " + Environment.NewLine +
         " (SELECT TOP 1 ImageId FROM __BinAppendix__ WHERE SysId=4 And FormId=2 AND ObjectFPId=@pFPId AND ObjectId=M.Id  ORDER BY Id) AS[ImageId], " +

           "COALESCE(DestProductInfoId,0) AS [DestProductInfoId], " + Environment.NewLine +
            "COALESCE(DestROId,0) AS [DestROId], " + Environment.NewLine +
            "COALESCE(DestStationId,0) AS [DestStationId], " + Environment.NewLine +
            "COALESCE(DestStockId,0) AS [DestStockId], " + Environment.NewLine +
                       "B.Id AS BOMId, " + Environment.NewLine +
                       " COALESCE((SELECT Name FROM __POMOperation__ WHERE Id = BOMOPC.OPId),'--')  AS OPName, " + Environment.NewLine +
                       "COALESCE(BOMOPC.OPId,0) AS OPId " + Environment.NewLine +

                       " FROM __POMProductInfoEndProduct__ E " + Environment.NewLine +
                       " INNER JOIN __POMProductionOrderBOM__ B  " + Environment.NewLine +
                       " ON B.ProductionOrderId = E.OrderId AND B.StationId = @pStationId  " + Environment.NewLine +
                       " INNER JOIN __Merchandise__ M  " + Environment.NewLine +
                       " ON M.Id = B.MerchId AND M.FPId = E.FPId " + Environment.NewLine +
                                   "LEFT JOIN __POMProductionOrderBOMOPC__  BOMOPC ON BOMOPC.BOMId = B.Id AND BOMOPC.FPId = B.FPId " + Environment.NewLine +
                                   "LEFT JOIN __POMProductInfoOutPutProduction__ PP ON PP.MerchId = B.MerchId " + Environment.NewLine +

                                   "AND PP.ProductInfoId = @pProductInfoId AND PP.FPId = @pFPId   AND PP.OPId= COALESCE(BOMOPC.OPId,0) " + Environment.NewLine +

                       "  WHERE E.Id = @pEndProductId AND E.FPId = @pFPId  " + Environment.NewLine +
                                   "  Order By M.Code";

                    // Dapper maps each column onto the model by its alias. BOMProductionId is the
                    // first BOM for the material with Status 1 and a positive Id, or 0 if there is
                    // none. ProductionMethodId has no COALESCE, so it is NULL when the order has
                    // no active method in this FPId. UnitId and UnitName come from the material's
                    // record in this FPId. ImageGuid and ImageId come from the matching appendix
                    // row with the lowest Id.
                    var result = await connection.QueryAsync<POMProductInfoOutPutProductionModel>(query, new
                    {
                        @pProductInfoId = pinfoid,
                        @pFPId = fpid,
                        @pStationId = stationid,
                        @pEndProductId = endproductid
                    });

                    // Name and SRMDesc are held in the converted codepage in the database, so each
                    // row is turned back here before the array is built and returned.
                    var rs = new List<POMProductInfoOutPutProductionModel>(result);
                    foreach (var rw in rs)
                    {
                        rw.Name = _codepageService.fromLanlafen(rw.Name);
                        rw.SRMDesc = _codepageService.fromLanlafen(rw.SRMDesc);
                    }

                    return new LanlafenServiceResult<POMProductInfoOutPutProductionModel[]>(rs.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                // Any failure, a SQL error included, comes back as a null array with the full
                // exception text instead of being thrown to the caller.
                return new LanlafenServiceResult<POMProductInfoOutPutProductionModel[]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Removes one saved output row that matches both FPId and Id. The result is true whenever
        /// the statement runs, whether or not a row matched, and false with the exception text if
        /// anything throws.
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> DeletePOMOutPutProductInfoProduction(int workspaceId, int FPId, int id)
        {
            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();

                    await connection.ExecuteAsync($"DELETE FROM __POMProductInfoOutPutProduction__ WHERE [FPId] = {FPId} AND Id = {id}");

                    return new LanlafenServiceResult<bool>(true, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }

        /// <summary>
        /// Saves one output row for productInfoId under fpId: an Id of 0 inserts a row with a newly
        /// computed Id, and any other Id updates that row. The model passed in is changed in place
        /// (SRMDesc rewritten, Id set) and returned as the result's value.
        /// </summary>
        public async Task<LanlafenServiceResult<POMProductInfoOutPutProductionModel>> NewOrUpdatePOMInfoOutPutProduction(int workspaceId, int fpId, int productInfoId, POMProductInfoOutPutProductionModel productInfoOutPutProductionModel)
        {
            // A null model is turned away with the message "Err" before the workspace is looked
            // up.
            if (productInfoOutPutProductionModel == null)
                return new LanlafenServiceResult<POMProductInfoOutPutProductionModel>(null, "Err");

            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();
                    int Id = productInfoOutPutProductionModel.Id;

                    string query;

                    // l1 is the description's length only when Name is empty; with a Name it stays
                    // 0. It is taken before any marker is stripped, so it counts a marker already
                    // present in the text.
                    var l1 = 0;
                    if (string.IsNullOrEmpty(productInfoOutPutProductionModel.Name))
                        l1 = productInfoOutPutProductionModel.SRMDesc.Length;
                    var addText = "(ایجاد شده توسط اپلیکیشن)";

                    // For a row that is already saved (Id above 0), a marker left by an earlier
                    // save is removed first, so saving again does not stack a second copy.
                    if ((Id > 0) && (productInfoOutPutProductionModel.SRMDesc.Contains(addText)))
                    {
                        productInfoOutPutProductionModel.SRMDesc = productInfoOutPutProductionModel.SRMDesc.Replace(addText, "");
                    }

                    // The marker is appended only while l1 plus the marker's length stays under
                    // 255. Example: with Name empty and a 250-character SRMDesc, the sum is at
                    // least 255, so nothing is added. With Name set, l1 is 0 and the marker is
                    // added.
                    if ((l1 + addText.Length < 255))
                    {
                        productInfoOutPutProductionModel.SRMDesc = productInfoOutPutProductionModel.SRMDesc + addText;
                    }

                    // Conversion runs after the marker step, so the marker is stored converted
                    // too. The returned model keeps this converted text, not the text the caller
                    // sent.
                    productInfoOutPutProductionModel.SRMDesc = _codepageService.toLanlafen(productInfoOutPutProductionModel.SRMDesc);

                    // rowId starts as the caller's Id and is replaced only on the insert path.
                    int rowId = Id;

                    // The update matches on Id alone and puts a space in front of the stored
                    // description through N' '. It leaves ProductInfoId, FPId, UnitId and
                    // ProductionMethodId as they are.
                    if (Id != 0)
                    {
                        query =
                       " Update __POMProductInfoOutPutProduction__ SET " + Environment.NewLine +
                       "   MerchId = @pMerchId, " + Environment.NewLine +
                       "   BOMProductionId = @pBOMProductionId, " + Environment.NewLine +
                       "   WasteAmount = @pWasteAmount, " + Environment.NewLine +
                       "   Amount = @pAmount, " + Environment.NewLine +
                       "   SRMDesc =N' ' + @pSRMDesc, " + Environment.NewLine +
                       "   ProductOrderId = @pProductOrderId, " + Environment.NewLine +
                       "   EndProductBOMId = @pEndProductBOMId, " + Environment.NewLine +
                       "   Amount1 = @pAmount1, " + Environment.NewLine +
                       "   Amount2 = @pAmount2, " + Environment.NewLine +
                       "   OPId = @pOPId " + Environment.NewLine +
                       "   WHERE Id =@pId " + Environment.NewLine;
                    }
                    else
                    {
                        // The new Id is one more than the largest Id in the whole table, or 1 when
                        // the table is empty. For example, a current maximum of 41 gives 42.
                        var l = await connection.QuerySingleAsync<int>("SELECT 1 + COALESCE((SELECT MAX([Id]) FROM __POMProductInfoOutPutProduction__ ), 0)");
                        rowId = l;


                        // The insert takes ProductInfoId and FPId from the method's arguments and
                        // every other value from the model, with PropertyId and IsBPFormula fixed
                        // at '0'. The description is stored without the leading space that the
                        // update adds.
                        query =
                        " INSERT INTO __POMProductInfoOutPutProduction__([Id] " +
                        " , [ProductInfoId]" +
                        ", [MerchId] " +
                        " , [BOMProductionId] " +
                        "  , [UnitId] " +
                      "  ,[Amount]" +
                     " ,[WasteAmount]" +
                      "  ,[SRMDesc]" +
                      " ,[ProductOrderId]" +
                      " ,[EndProductBOMId] " +
                      "   ,[FPId] " +
                      " ,[OPId]" +
                      " ,[PropertyId]" +
                      ",[ProductionMethodId] " +
                      "   ,[Amount1]" +
                      " ,[Amount2]" +
                      " ,[IsBPFormula]) VALUES (" + Environment.NewLine +
                       "@pId, --Id" + Environment.NewLine +
                       "@pProductInfoId, --ProductInfoId" + Environment.NewLine +
                         "@pMerchId, --MerchId" + Environment.NewLine +
                       "@pBOMProductionId,-- BOMProductionId" + Environment.NewLine +
                       "@pUnitId,-- UnitId" + Environment.NewLine +
                       "@pAmount,-- Amount" + Environment.NewLine +
                       "@pWasteAmount,-- WasteAmount" + Environment.NewLine +
                         "@pSRMDesc,-- SRMDesc" + Environment.NewLine +
                       "@pProductOrderId,-- ProductOrderId" + Environment.NewLine +
                       "@pEndProductBOMId,-- EndProductBOMId" + Environment.NewLine +
                       "@pFPId,-- FPId" + Environment.NewLine +
                       "@pOPId,-- OPId" + Environment.NewLine +
                       "'0',-- PropertyId" + Environment.NewLine +
                       "@pProductionMethodId,-- ProductionMethodId" + Environment.NewLine +
                       "@pAmount1,-- Amount1" + Environment.NewLine +
                       "@pAmount2,-- Amount2" + Environment.NewLine +
                       "'0'-- IsBPFormula" + Environment.NewLine +
                       " )";

                    }

                    // One parameter object serves both statements. Id comes from rowId,
                    // ProductInfoId and FPId come from the arguments, and every other value comes
                    // from the model.
                    await connection.ExecuteAsync(query, new
                    {
                        @pSRMDesc = productInfoOutPutProductionModel.SRMDesc,
                        @pId = rowId,
                        @pProductInfoId = productInfoId,
                        @pFPId = fpId,
                        @pMerchId = productInfoOutPutProductionModel.MerchId,
                        @pBOMProductionId = productInfoOutPutProductionModel.BOMProductionId,
                        @pUnitId = productInfoOutPutProductionModel.UnitId,
                        @pAmount = productInfoOutPutProductionModel.Amount,
                        @pWasteAmount = productInfoOutPutProductionModel.WasteAmount,
                        @pProductOrderId = productInfoOutPutProductionModel.ProductOrderId,
                        @pEndProductBOMId = productInfoOutPutProductionModel.EndProductBOMId,
                        @pOPId = productInfoOutPutProductionModel.OPId,
                        @pProductionMethodId = productInfoOutPutProductionModel.ProductionMethodId,
                        @pAmount1 = productInfoOutPutProductionModel.Amount1,
                        @pAmount2 = productInfoOutPutProductionModel.Amount2
                    });

                    // The caller learns the generated Id through the returned model. On update it
                    // is simply the Id that was passed in.
                    productInfoOutPutProductionModel.Id = rowId;
                    return new LanlafenServiceResult<POMProductInfoOutPutProductionModel>(productInfoOutPutProductionModel, "");
                }

            }
            catch (Exception ex)
            {
                // Errors after the null check return null data with the exception text.
                return new LanlafenServiceResult<POMProductInfoOutPutProductionModel>(null, ex.ToString());
            }
        }
    }
}
