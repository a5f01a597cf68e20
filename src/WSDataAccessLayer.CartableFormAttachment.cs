/*
 * Builds an unsaved workflow attachment of type Url that points at one business record. The caller
 * passes the system, form, fiscal-period id and the record's user-facing number. Nested switches
 * on sysId and then formId pick the table and run one or more Dapper queries on the given
 * connection to find the record's database Id and descriptive text. These fill Name, ADesc and a
 * single "Id" argument. Every lookup uses QueryFirstAsync, so a missing row raises an exception
 * instead of returning a partly filled attachment.
 */
using Dapper;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using MinoTo;
using BaseServices.Repository.Contract;

namespace BaseServices
{
  public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
  {
    /// <summary>
    /// Returns a new WFAttachment whose Id, ActivityId, ImageId, StoreId and SubFormId are zero;
    /// nothing is written to the database here. For most forms entityNo is a plain number. For
    /// system 4's receipt, stock in/out and pre-receipt forms it is three '$'-separated integers:
    /// number, type and stock room. The resolved database Id ends up as text in the result's single
    /// argument.
    /// </summary>
    private async Task<WFAttachment> _PrepareFormWFAttachmentRecord(
      SqlConnection connection,
      int userId,
      int sysId,
      int formId,
      int fpId,
      string entityNo)
    {
      // The connection is used through IDbConnection because Dapper's query methods are extension
      // methods on that interface. The same connection serves every query below, one after
      // another.
      IDbConnection db = (IDbConnection) connection;
      // Fields common to every case. The user's display name costs one async lookup before any
      // form-specific query runs. ADate keeps only the date part, while ATime keeps the full
      // timestamp. ADesc starts empty so cases that read no description (checks, pay/receive
      // forms, imprests) still carry a non-null value.
      WFAttachment attachment = new WFAttachment()
      {
        UserId = userId,
        UserName = (await this.GetUserOrGroupInfoAsync(userId)).Item1.Name,
        ObjFPId = fpId,
        SysId = sysId,
        FormId = formId,
        ActivityId = 0,
        ADate = DateTime.Now.Date,
        ATime = System.DateTime.Now,
        AttachmentType = WFAttachmentType.Url,
        Id = 0,
        ImageId = 0,
        StoreId = 0,
        SubFormId = 0,
        ADesc = ""
      };
      // Dispatch on system, then on form within it. An unmatched sysId or formId falls through
      // without error, and the attachment is returned with Name and Arguments never assigned by
      // this method.
      switch (sysId)
      {
        case 1:
          switch (formId)
          {
            case 6:
              // The transaction row is found by fiscal period and SanadNo. The next query then
              // reads its TDesc by the Id just found. If no row matches, QueryFirstAsync throws
              // and the method fails.
              int transactionId = await db.QueryFirstAsync<int>("SELECT Id FROM __Transaction__ WHERE FPId = @fpId AND SanadNo = @entityNo", new { fpId, entityNo });
              string transactionDesc = await db.QueryFirstAsync<string>(string.Format("SELECT TDesc FROM __Transaction__ WHERE Id = {0}", (object) transactionId));
              // Every description and customer name read in this method is passed through
              // fromLanlafen before use. Most titles pass the record number through
              // persianizeNumbers, but the system 4 titles insert parsed integers directly.
              attachment.ADesc = this._codepageService.fromLanlafen(transactionDesc);
              attachment.Name = "سند شماره " + this._codepageService.persianizeNumbers(entityNo);
              // The single argument named "Id" of type "int" carries the row's primary key as
              // text. Every case builds this same shape with Id 1 and zero ActivityId and
              // AttachmentId; only AValue differs.
              attachment.Arguments = new WFArgument[1]
              {
                new WFArgument()
                {
                    ActivityId=0,
                    AttachmentId=0,
                    Id=1,
                    AName="Id",
                    ADataType="int",
                    AValue=transactionId.ToString()
                }
              };
              break;
            default:
              break;
          }
          break;
        case 2:
          switch (formId)
          {
            case 0:
            case 1:
              // Here entityNo is matched against the check's Id column itself, so the same string
              // is reused unchanged as AValue below. checkInfo is dynamic, so CheckNo and CType
              // are resolved at run time from the row's column names.
              dynamic checkInfo = await db.QueryFirstAsync("SELECT CheckNo, CType FROM __Check__ WHERE FPId = @fpId AND Id = @entityNo", new { fpId, entityNo });
              // The sign of CType selects one of two titles: a negative value gives the first, and
              // zero or positive gives the second.
              if (checkInfo.CType < 0)
              {
                attachment.Name = string.Format("چک دریافتنی شماره {0}", (object) this._codepageService.persianizeNumbers(checkInfo.CheckNo));
              }
              else
              {
                attachment.Name = string.Format("چک پرداختنی شماره {0}", (object) this._codepageService.persianizeNumbers(checkInfo.CheckNo));
              }
              attachment.Arguments = new WFArgument[1]
              {
                new WFArgument()
                {
                  ActivityId = 0,
                  AttachmentId = 0,
                  Id = 1,
                  AName = "Id",
                  ADataType = "int",
                  AValue = entityNo
                }
              };
              break;
            default:
              break;
          }
          break;
        case 3:
          switch (formId)
          {
            case 0:
            case 1:
              // The form id fixes the PayRcv filter: form 0 looks for PayRcv -1 and form 1 for
              // PayRcv 1. Form 0 also gets the first of the two titles below.
              int payRcv = formId == 0 ? -1 : 1;
              int payRcvId = await db.QueryFirstAsync<int>("SELECT Id FROM __PayRcv__ WHERE FPId = @fpId AND PNo = @entityNo AND PayRcv = @payRcv", new { fpId, entityNo, payRcv });
              if (formId == 0)
                attachment.Name = "فرم دریافت شماره " + this._codepageService.persianizeNumbers(entityNo);
              else
                attachment.Name = "فرم پرداخت شماره " + this._codepageService.persianizeNumbers(entityNo);
              attachment.Arguments = new WFArgument[1]
              {
                new WFArgument()
                {
                    ActivityId=0,
                    AttachmentId=0,
                    Id=1,
                    AName="Id",
                    ADataType="int",
                    AValue=payRcvId.ToString()
                }
              };
              break;
            case 17:
            case 18:
              // Forms 17 and 18 share one lookup by ImprestNo and one title; the form id does not
              // change the query.
              int imprestId = await db.QueryFirstAsync<int>("SELECT Id FROM __PayImprest__ WHERE FPId = @fpId AND ImprestNo = @entityNo", new { fpId, entityNo });
              attachment.Name = "تنخواه شماره " + this._codepageService.persianizeNumbers(entityNo);
              attachment.Arguments = new WFArgument[1]
              {
                new WFArgument()
                {
                    ActivityId=0,
                    AttachmentId=0,
                    Id=1,
                    AName="Id",
                    ADataType="int",
                    AValue=imprestId.ToString()
                }
              };
              break;
            default:
              break;
          }
          break;
        case 5:
          switch (formId)
          {
            case 3:
            case 4:
            case 5:
            case 6:
            case 11:
              // Maps the form id to the stored FactorType: 3→0, 4→1, 5→2, 6→3, and 11, the only
              // remaining case, →4. For example, formId 5 fails the first two tests and passes the
              // third, giving 2. The title chosen a few lines below follows the same order.
              int factorType = formId != 3 ? (formId != 4 ? (formId != 5 ? (formId != 6 ? 4 : 3) : 2) : 1) : 0;
              // SELECT * returns the whole row as a dynamic object. CustomerId, SPDesc and Id are
              // then read from it by column name.
              dynamic spFactorInfo = await db.QueryFirstAsync("SELECT * FROM __SPFactor__ WHERE FPId = @fpId AND FactorNo = @entityNo AND FactorType = @factorType", new { fpId, entityNo, factorType });
              // The customer is looked up in the same fiscal period using the factor row's
              // CustomerId. A missing customer row makes QueryFirstAsync throw, while a null or
              // empty Name only drops the suffix added below.
              string customerName = await db.QueryFirstAsync<string>(string.Format("SELECT Name FROM __Customer__ WHERE FPId = {0} AND Id = {1}", (object) fpId, (object) spFactorInfo.CustomerId));
              string factorTitle = formId == 3 ? "فاکتور خرید" : (formId == 4 ? "فاکتور فروش" : (formId == 5 ? "فاکتور برگشت از خرید" : (formId == 6 ? "فاکتور برگشت از فروش" : "پیش فاکتور")));
              attachment.Name = factorTitle + " شماره " + this._codepageService.persianizeNumbers(entityNo);
              // The converted customer name is appended after " - " only when present. The title
              // is therefore either "title number" or "title number - customer".
              if (!string.IsNullOrEmpty(customerName))
                attachment.Name = attachment.Name + " - " + this._codepageService.fromLanlafen(customerName);
              attachment.ADesc = this._codepageService.fromLanlafen(spFactorInfo.SPDesc);
              attachment.Arguments = new WFArgument[1]
              {
                new WFArgument()
                {
                  ActivityId = 0,
                  AttachmentId = 0,
                  Id = 1,
                  AName = "Id",
                  ADataType = "int",
                  AValue = (spFactorInfo.Id.ToString())
                }
              };
              break;
            case 42:
              attachment.Name = "درخواست تحویل کالا به مشتری شماره " + this._codepageService.persianizeNumbers(entityNo);
              // The __Shipment__ row is looked up by ShipmentNo after Name is already set. A
              // failing lookup still throws, so no caller receives this half-filled attachment.
              dynamic shipmentInfo = await db.QueryFirstAsync("SELECT * FROM __Shipment__ WHERE FPId = @fpId AND ShipmentNo = @entityNo", new { fpId, entityNo });
              attachment.ADesc = this._codepageService.fromLanlafen(shipmentInfo.ShipmentDesc);
              attachment.Arguments = new WFArgument[1]
              {
                new WFArgument()
                {
                  ActivityId = 0,
                  AttachmentId = 0,
                  Id = 1,
                  AName = "Id",
                  ADataType = "int",
                  AValue = (shipmentInfo.Id.ToString())
                }
              };
              break;
            case 90:
              attachment.Name = "سفارش فروش شماره " + this._codepageService.persianizeNumbers(entityNo);
              // __SalesOrder__ rows are matched on SONo within the fiscal period. The dynamic
              // row's SODesc and Id supply the description and the argument value.
              dynamic salesOrderInfo = await db.QueryFirstAsync("SELECT * FROM __SalesOrder__ WHERE FPId = @fpId AND SONo = @entityNo", new { fpId, entityNo });
              attachment.ADesc = this._codepageService.fromLanlafen(salesOrderInfo.SODesc);
              attachment.Arguments = new WFArgument[1]
              {
                new WFArgument()
                {
                  ActivityId = 0,
                  AttachmentId = 0,
                  Id = 1,
                  AName = "Id",
                  ADataType = "int",
                  AValue = (salesOrderInfo.Id.ToString())
                }
              };
              break;
            default:
              break;
          }
          break;
        case 4:
          switch (formId)
          {
            case 3:
            case 4:
              // For forms 3 and 4, entityNo must be "number$type$stockroom", e.g. "12$2$4" gives
              // number 12, type 2, stock room 4. RemoveEmptyEntries drops empty parts, so "12$$4"
              // yields two parts and the third index throws IndexOutOfRangeException. A
              // non-numeric part makes int.Parse throw FormatException.
              string[] receiptKeys = entityNo.Split(new char[1] { '$' }, StringSplitOptions.RemoveEmptyEntries);
              int receiptNo = int.Parse(receiptKeys[0]);
              int receiptType = int.Parse(receiptKeys[1]);
              int receiptStockRoomId = int.Parse(receiptKeys[2]);
              // The type name is read from __StockIOType__ without a fiscal-period filter, while
              // the stock room name is read for this fiscal period. Both go into the title: form 3
              // uses the first format and form 4 the second.
              string receiptTypeName = await db.QueryFirstAsync<string>(string.Format("SELECT Name FROM __StockIOType__ WHERE Id = {0}", (object) receiptType));
              string receiptStockRoomName = await db.QueryFirstAsync<string>(string.Format("SELECT Name FROM __StockRoom__ WHERE Id = {0} AND FPId= {1}", (object) receiptStockRoomId, (object) fpId));
              attachment.Name = formId == 3 ? string.Format("رسید شماره {0} {1} به {2}", (object) receiptNo, (object) receiptTypeName, (object) receiptStockRoomName) : string.Format("حواله شماره {0} {1} از {2}", (object) receiptNo, (object) receiptTypeName, (object) receiptStockRoomName);
              // Description and Id come from two separate queries with the same four-column filter
              // on __StRcptOrder__; both must find a row or the call throws.
              string receiptDesc = await db.QueryFirstAsync<string>(string.Format("SELECT RODesc FROM __StRcptOrder__ WHERE RONo = {0} AND ROType = {1} AND StockRoomId = {2} AND FPId = {3} ", (object) receiptNo, (object) receiptType, (object) receiptStockRoomId, (object) fpId));
              attachment.ADesc = this._codepageService.fromLanlafen(receiptDesc);
              WFArgument receiptArgument = new WFArgument()
              {
                ActivityId = 0,
                AttachmentId = 0,
                Id = 1,
                AName = "Id",
                ADataType = "int"
              };
              // The argument is created first and AValue is filled only after this query. It
              // receives the Id of the first row matching number, type, stock room and fiscal
              // period.
              int receiptId = await db.QueryFirstAsync<int>(string.Format("SELECT Id FROM __StRcptOrder__ WHERE RONo = {0} AND ROType = {1} AND StockRoomId = {2} AND FPId = {3} ", (object) receiptNo, (object) receiptType, (object) receiptStockRoomId, (object) fpId));
              receiptArgument.AValue = receiptId.ToString();
              attachment.Arguments = new WFArgument[1] { receiptArgument };
              break;
            case 5:
            case 6:
              // Forms 5 and 6 use the same three-part key and parsing rules as forms 3 and 4, but
              // the rows come from __StockIO__, whose stock room column is named Stock. Form 5
              // uses the first title format and form 6 the second.
              string[] stockIOKeys = entityNo.Split(new char[1] { '$' }, StringSplitOptions.RemoveEmptyEntries);
              int stockIONo = int.Parse(stockIOKeys[0]);
              int stockIOType = int.Parse(stockIOKeys[1]);
              int stockIOStockRoomId = int.Parse(stockIOKeys[2]);
              string stockIOTypeName = await db.QueryFirstAsync<string>(string.Format("SELECT Name FROM __StockIOType__ WHERE Id = {0}", (object) stockIOType));
              string stockIOStockRoomName = await db.QueryFirstAsync<string>(string.Format("SELECT Name FROM __StockRoom__ WHERE Id = {0} AND FPId= {1}", (object) stockIOStockRoomId, (object) fpId));
              attachment.Name = formId == 5 ? string.Format("ورود شماره {0} {1} به {2}", (object) stockIONo, (object) stockIOTypeName, (object) stockIOStockRoomName) : string.Format("خروج شماره {0} {1} از {2}", (object) stockIONo, (object) stockIOTypeName, (object) stockIOStockRoomName);
              string stockIODesc = await db.QueryFirstAsync<string>(string.Format("SELECT STADesc FROM __StockIO__ WHERE STANo = {0} AND STAType = {1} AND Stock = {2} AND FPId = {3} ", (object) stockIONo, (object) stockIOType, (object) stockIOStockRoomId, (object) fpId));
              attachment.ADesc = this._codepageService.fromLanlafen(stockIODesc);
              WFArgument stockIOArgument = new WFArgument()
              {
                ActivityId = 0,
                AttachmentId = 0,
                Id = 1,
                AName = "Id",
                ADataType = "int"
              };
              int stockIOId = await db.QueryFirstAsync<int>(string.Format("SELECT Id FROM __StockIO__ WHERE STANo = {0} AND STAType = {1} AND Stock = {2} AND FPId = {3} ", (object) stockIONo, (object) stockIOType, (object) stockIOStockRoomId, (object) fpId));
              stockIOArgument.AValue = stockIOId.ToString();
              attachment.Arguments = new WFArgument[1] { stockIOArgument };
              break;
            case 25:
            case 26:
              // Forms 25 and 26 take a plain number, not a '$' key, and a non-numeric entityNo
              // throws FormatException. The form maps to MPType 1 for 25 and 101 for 26. For
              // example, entityNo "7" with form 26 looks for MPNo 7, MPType 101.
              int orderNo = int.Parse(entityNo);
              int orderType = formId == 25 ? 1 : 101;
              // The parsed integer is placed in the title as is, without persianizeNumbers.
              attachment.Name = formId == 25 ? string.Format("درخواست کالای شماره {0}", (object) orderNo) : string.Format("سفارش خرید شماره {0}", (object) orderNo);
              string orderDesc = await db.QueryFirstAsync<string>(string.Format("SELECT MPDesc FROM __MPOrder__ WHERE MPNo = {0} AND MPType = {1} AND FPId = {2} ", (object) orderNo, (object) orderType, (object) fpId));
              attachment.ADesc = this._codepageService.fromLanlafen(orderDesc);
              WFArgument orderArgument = new WFArgument()
              {
                ActivityId = 0,
                AttachmentId = 0,
                Id = 1,
                AName = "Id",
                ADataType = "int"
              };
              int orderId = await db.QueryFirstAsync<int>(string.Format("SELECT Id FROM __MPOrder__ WHERE MPNo = {0} AND MPType = {1} AND FPId = {2} ", (object) orderNo, (object) orderType, (object) fpId));
              orderArgument.AValue = orderId.ToString();
              attachment.Arguments = new WFArgument[1] { orderArgument };
              break;
            case 72:
            case 75:
              // Forms 72 and 75 reuse the three-part key and name lookups of forms 3 and 4, but
              // read the description and Id from __PreRO__. Form 72 takes the first title format
              // and 75 the second.
              string[] preReceiptKeys = entityNo.Split(new char[1] { '$' }, StringSplitOptions.RemoveEmptyEntries);
              int preReceiptNo = int.Parse(preReceiptKeys[0]);
              int preReceiptType = int.Parse(preReceiptKeys[1]);
              int preReceiptStockRoomId = int.Parse(preReceiptKeys[2]);
              string preReceiptTypeName = await db.QueryFirstAsync<string>(string.Format("SELECT Name FROM __StockIOType__ WHERE Id = {0}", (object) preReceiptType));
              string preReceiptStockRoomName = await db.QueryFirstAsync<string>(string.Format("SELECT Name FROM __StockRoom__ WHERE Id = {0} AND FPId= {1}", (object) preReceiptStockRoomId, (object) fpId));
              attachment.Name = formId == 72 ? string.Format("رسید موقت شماره {0} {1} به {2}", (object) preReceiptNo, (object) preReceiptTypeName, (object) preReceiptStockRoomName) : string.Format("حواله موقت شماره {0} {1} از {2}", (object) preReceiptNo, (object) preReceiptTypeName, (object) preReceiptStockRoomName);
              string preReceiptDesc = await db.QueryFirstAsync<string>(string.Format("SELECT RODesc FROM __PreRO__ WHERE RONo = {0} AND ROType = {1} AND StockRoomId = {2} AND FPId = {3} ", (object) preReceiptNo, (object) preReceiptType, (object) preReceiptStockRoomId, (object) fpId));
              attachment.ADesc = this._codepageService.fromLanlafen(preReceiptDesc);
              // The argument is built with separate assignments instead of an initializer. It ends
              // with the same field values as the other cases' arguments.
              WFArgument preReceiptArgument = new WFArgument();
              preReceiptArgument.ActivityId = 0;
              preReceiptArgument.AttachmentId = 0;
              preReceiptArgument.Id = 1;
              preReceiptArgument.AName = "Id";
              preReceiptArgument.ADataType = "int";
              int preReceiptId = await db.QueryFirstAsync<int>(string.Format("SELECT Id FROM __PreRO__ WHERE RONo = {0} AND ROType = {1} AND StockRoomId = {2} AND FPId = {3} ", (object) preReceiptNo, (object) preReceiptType, (object) preReceiptStockRoomId, (object) fpId));
              preReceiptArgument.AValue = preReceiptId.ToString();
              attachment.Arguments = new WFArgument[1] { preReceiptArgument };
              break;
            default:
              break;
          }
          break;
      }
      // Returned whether or not a case matched. A matched case has set Name and Arguments before
      // this point.
      return attachment;
    }
  }
}
