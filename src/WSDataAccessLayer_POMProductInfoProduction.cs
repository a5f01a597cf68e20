/*
 * Lists, saves and deletes production rows for a product info, one for each BOM material and
 * operation of the end product's production order at a station. GetPOMProductInfoProductionAsync
 * joins the order's BOM with any saved rows, so an unsaved material appears with Id 0 and zero
 * amounts. NewOrUpdatePOMProductInfoProduction inserts such a row or updates a saved one, and
 * DeletePOMProductInfoProduction removes one by FPId and Id. Descriptions go through toLanlafen
 * before they are stored and through fromLanlafen after they are read. Each method resolves the
 * workspace, opens its own connection and returns any exception's text in the result instead of
 * throwing it.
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
        /// Builds the production grid for one end product at one station. Saved amounts are filled
        /// in, and materials with no saved row get zeros, an empty description and Id 0.
        /// </summary>
        public async Task<LanlafenServiceResult<POMProductInfoProductionModel[]>> GetPOMProductInfoProductionAsync(int pinfoid, int fpid, int stationid, int endproductid, int workspaceId)
        {
            try
            {
                // The workspace chooses the connection. An unknown id returns a fixed message with
                // null data before any database work.
                var workspace = await GetWorkspaceAsync(workspaceId);
                if (workspace == null)
                {
                    return new LanlafenServiceResult<POMProductInfoProductionModel[]>(null, "شرکت کاربر مشخص نیست.");
                }

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();

                    // Because the production row is matched on OPId through the left join on
                    // operations, a material with several operations yields one row per operation.
                    // A material with no operation row gets OPName "--" and matches a saved row
                    // with OPId 0.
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
        " (SELECT TOP 1 ImageId FROM __BinAppendix__ WHERE SysId=4 And FormId=2 AND ObjectFPId=@pFPId AND ObjectId=M.Id  ORDER BY Id) AS[ImageId], " + Environment.NewLine +
"B.Id AS BOMId ," + Environment.NewLine +
" COALESCE((SELECT Name FROM __POMOperation__ WHERE Id = BOMOPC.OPId),'--')  AS OPName, "+ Environment.NewLine+
      "COALESCE(PP.OPId,BOMOPC.OPId,0) AS OPId " + Environment.NewLine +
      " FROM __POMProductInfoEndProduct__ E " + Environment.NewLine +
      " INNER JOIN __POMProductionOrderBOM__ B  " + Environment.NewLine +
      " ON B.ProductionOrderId = E.OrderId AND B.StationId = @pStationId  " + Environment.NewLine +
      " INNER JOIN __Merchandise__ M  " + Environment.NewLine +
      " ON M.Id = B.MerchId AND M.FPId = E.FPId " + Environment.NewLine +
                    "LEFT JOIN __POMProductionOrderBOMOPC__  BOMOPC ON BOMOPC.BOMId = B.Id AND BOMOPC.FPId = B.FPId " + Environment.NewLine +
                    "LEFT JOIN __POMProductInfoProduction__ PP ON PP.MerchId = B.MerchId " + Environment.NewLine +
                    "AND PP.ProductInfoId = @pProductInfoId AND PP.FPId = @pFPId  AND PP.OPId= COALESCE(BOMOPC.OPId,0) " + Environment.NewLine +
      " WHERE E.Id = @pEndProductId AND E.FPId = @pFPId  " + Environment.NewLine +
                    " Order By M.Code";

                    // Columns map onto the model by alias. BOMProductionId falls back to 0 and
                    // ProductionMethodId to NULL when no match exists. OPId takes the saved row's
                    // OPId first, then the operation's, then 0. Because the join requires PP.OPId
                    // to equal COALESCE(BOMOPC.OPId,0), both give the same value whenever a saved
                    // row matched.
                    var result = await connection.QueryAsync<POMProductInfoProductionModel>(query, new
                    {
                        @pProductInfoId = pinfoid,
                        @pFPId = fpid,
                        @pStationId = stationid,
                        @pEndProductId = endproductid
                    });

                    // Name and SRMDesc come out of the database in the converted codepage and are
                    // turned back row by row before the array is returned.
                    var rs = new List<POMProductInfoProductionModel>(result);
                    foreach (var rw in rs)
                    {
                        rw.Name = _codepageService.fromLanlafen(rw.Name);
                        rw.SRMDesc = _codepageService.fromLanlafen(rw.SRMDesc);
                    }

                    return new LanlafenServiceResult<POMProductInfoProductionModel[]>(rs.ToArray(), "");
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the read returns a null array with the exception text.
                return new LanlafenServiceResult<POMProductInfoProductionModel[]>(null, ex.ToString());
            }
        }

        /// <summary>
        /// An Id of 0 inserts a new row for productInfoId under fpId, and any other Id updates that
        /// row. The same model object is changed and returned, carrying the converted SRMDesc and
        /// the final Id.
        /// </summary>
        public async Task<LanlafenServiceResult<POMProductInfoProductionModel>> NewOrUpdatePOMProductInfoProduction(int workspaceId, int fpId, int productInfoId, POMProductInfoProductionModel productInfoProductionModel)
        {
            // A null model returns "Err" at once, with no database access.
            if (productInfoProductionModel == null)
                return new LanlafenServiceResult<POMProductInfoProductionModel>(null, "Err");

            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();
                    int Id = productInfoProductionModel.Id;

                    string query;

                    // With Name empty, l1 is the current description length, measured before any
                    // old marker is removed. With a Name, l1 stays 0.
                    var l1 = 0;
                    if (string.IsNullOrEmpty(productInfoProductionModel.Name))
                        l1 = productInfoProductionModel.SRMDesc.Length;
                    var addText = "(ایجاد شده توسط اپلیکیشن)";

                    // Only rows already saved with a positive Id have an earlier marker removed,
                    // so the text does not gain a second copy when saved again.
                    if ((Id > 0) && (productInfoProductionModel.SRMDesc.Contains(addText)))
                    {
                        productInfoProductionModel.SRMDesc = productInfoProductionModel.SRMDesc.Replace(addText, "");
                    }

                    // The marker is added while l1 plus its length is below 255. A Name-less row
                    // whose description is 250 characters long gets no marker; any row with a Name
                    // gets one.
                    if ((l1 + addText.Length < 255))
                    {
                        productInfoProductionModel.SRMDesc = productInfoProductionModel.SRMDesc + addText;
                    }

                    // The marker is appended before conversion, so it is stored in the same
                    // codepage as the rest of the description.
                    productInfoProductionModel.SRMDesc = _codepageService.toLanlafen(productInfoProductionModel.SRMDesc);

                    // rowId keeps the caller's Id unless the insert path assigns a new one.
                    int rowId = Id;

                    // The update matches on Id alone, puts a space in front of the stored
                    // description and leaves ProductInfoId, FPId, UnitId and ProductionMethodId
                    // unchanged.
                    if (Id != 0)
                    {
                        query =
                       " Update __POMProductInfoProduction__ SET " + Environment.NewLine +
                       "   MerchId = @pMerchId, " + Environment.NewLine +
                       "   BOMProductionId = @pBOMProductionId, " + Environment.NewLine +
                       "   WasteAmount = @pWasteAmount, " + Environment.NewLine +
                       "   Amount = @pAmount, " + Environment.NewLine +
                       "   SRMDesc =N' ' + @pSRMDesc, " + Environment.NewLine +
                       "   ProductOrderId = @pProductOrderId, " + Environment.NewLine +
                       "   EndProductBOMId = @pEndProductBOMId, " + Environment.NewLine +
                       "   Amount1 = @pAmount1, " + Environment.NewLine +
                       "   Amount2 = @pAmount2, " + Environment.NewLine +
                       "   OpId = @pOPId " + Environment.NewLine +
                       "   WHERE Id =@pId " + Environment.NewLine;
                    }
                    else
                    {
                        // The next Id is the table-wide maximum plus one, or 1 on an empty table.
                        // For example, a maximum of 7 gives 8.
                        var l = await connection.QuerySingleAsync<int>("SELECT 1 + COALESCE((SELECT MAX([Id]) FROM __POMProductInfoProduction__ ), 0)");
                        rowId = l;


                        // The insert takes ProductInfoId and FPId from the arguments and the rest
                        // from the model, with PropertyId and IsBPFormula written as '0'.
                        query =
                        " INSERT INTO __POMProductInfoProduction__([Id] " +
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



                    // A single parameter object feeds whichever statement was chosen above. Id is
                    // rowId, and ProductInfoId and FPId are the method's arguments.
                    await connection.ExecuteAsync(query, new
                    {
                        @pSRMDesc = productInfoProductionModel.SRMDesc,
                        @pId = rowId,
                        @pProductInfoId = productInfoId,
                        @pFPId = fpId,
                        @pMerchId = productInfoProductionModel.MerchId,
                        @pBOMProductionId = productInfoProductionModel.BOMProductionId,
                        @pUnitId = productInfoProductionModel.UnitId,
                        @pAmount = productInfoProductionModel.Amount,
                        @pWasteAmount = productInfoProductionModel.WasteAmount,
                        @pProductOrderId = productInfoProductionModel.ProductOrderId,
                        @pEndProductBOMId = productInfoProductionModel.EndProductBOMId,
                        @pOPId = productInfoProductionModel.OPId,
                        @pProductionMethodId = productInfoProductionModel.ProductionMethodId,
                        @pAmount1 = productInfoProductionModel.Amount1,
                        @pAmount2 = productInfoProductionModel.Amount2
                    });

                    // Writing rowId back lets the caller see the Id assigned on insert.
                    productInfoProductionModel.Id = rowId;
                    return new LanlafenServiceResult<POMProductInfoProductionModel>(productInfoProductionModel, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<POMProductInfoProductionModel>(null, ex.ToString());
            }
        }

        /// <summary>
        /// Deletes the saved production row that matches FPId and Id. It reports true whenever the
        /// statement runs, even if no row matched.
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> DeletePOMProductInfoProduction(int workspaceId, int FPId, int id)
        {
            try
            {
                var workspace = await GetWorkspaceAsync(workspaceId);

                using (var connection = GetConnection(workspace))
                {
                    await connection.OpenAsync();

                    await connection.ExecuteAsync($"DELETE FROM __POMProductInfoProduction__ WHERE [FPId] = {FPId} AND Id = {id}");

                    return new LanlafenServiceResult<bool>(true, "");
                }
            }
            catch (Exception ex)
            {
                // Any exception gives false with its full text.
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }
    }
}
