/*
 * Reads and writes sales orders in a per-workspace SQL Server database, covering both the app-side
 * tables (prefixed __Android__) and the main sales-order tables. Each public method resolves the
 * workspace from header.WSId, opens a connection, builds SQL text and runs it through inherited
 * query helpers, returning a status code with a result; errIndex starts as the internal-error code
 * and is what a failure path returns. InsertSalesOrder validates each posted document with
 * database functions, then in one transaction per document writes the app order, a copy in the
 * main tables, a link row, brokers, articles and tour-visit data. The private Insert helpers
 * choose new Ids as MAX+1 inside that same transaction. The shared _strQuery field holds the
 * latest SQL text so every catch block can publish it with the exception.
 */
using System.Data;
using System.Data.SqlClient;
using BaseServices.Models;
using BaseServices.Services.Contract;
using BaseServices.Util;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Identity.UI.Services;
using MinoTo;
using System.Net.Http.Headers;
using Dapper;

namespace BaseServices.Services.Implementation
{
    /// <summary>
    /// Relies on inherited members (GetWorkspaceInfo, GetConnection, ExecuteQuery,
    /// ExecuteQueryFirst, ExecuteQueryFirstOrDefault, Execute, ExceptionHandlerService,
    /// _codepageService) and implements ISalesOrderContract; every public method here takes the
    /// caller's workspace, fiscal-period and user ids from the APIHeader.
    /// </summary>
    public class SalesOrderRepository : SysDataAccessLayer, ISalesOrderContract
    {
        /// <summary>
        /// Reassigned before every query by every method, including the private Insert helpers, so
        /// the text a catch block publishes is whichever query was assigned last, which is normally
        /// the one that failed.
        /// </summary>
        private string _strQuery;
        /// <summary>
        /// Used on the insert path to convert outgoing text (customer name, order and article
        /// fields) with toTadbir; the read paths convert through _codepageService instead.
        /// </summary>
        private ICodepageConvertor _codepage;

        /// <summary>
        /// Only SendFormToCartable uses this layer, to create a workflow activity.
        /// </summary>
        protected readonly IWSDataAccessLayer _wSDataAccessLayer;
        
        /// <summary>
        /// Four dependencies go to the base class; the codepage converter is also kept locally and
        /// the workspace data layer is stored only here.
        /// </summary>
        public SalesOrderRepository(IConfiguration configuration, ICodepageConvertor codepageConvertor, 
                            IImgDataAccessLayer imgDataAccessLayer, IEmailSender emailSender, IWSDataAccessLayer wSDataAccessLayer)
                            : base(configuration, codepageConvertor, imgDataAccessLayer, emailSender)
        {
            _codepage = codepageConvertor;
            _wSDataAccessLayer = wSDataAccessLayer;
        }

        /// <summary>
        /// Pages the current user's app orders for the header's FPId, optionally filtered by
        /// customer ids and an EDate range, and returns the page number, total page count and the
        /// rows as PostedDocInfo. Returns (0, result) on success, (errIndex, null) when the
        /// workspace is missing or any step throws.
        /// </summary>
        public async Task<(int, PostedDoc<List<PostedDocInfo>>)> GetPostedSalesOrderPagination(APIHeader header, PostedFilter postedFilter)
        {
            int errIndex = (int)EventLogErrors.InternalError;
            // A null list is replaced by an empty one so the Count checks and string.Join below
            // work; an empty list adds no customer condition at all.
            if(postedFilter.CustomerIdList == null)
                postedFilter.CustomerIdList = new List<int>();
            // The ids are joined into a comma list, e.g. [3, 7, 12] becomes "3,7,12", which is
            // placed inside the IN (...) clause of both queries.
            string condition = string.Join(",", postedFilter.CustomerIdList);
            string exceptionStr;
            WorkSpace wkSpace = GetWorkspaceInfo(header.WSId, out exceptionStr);
            if (wkSpace == null)
                return (errIndex, null);
            using (var connection = GetConnection(wkSpace))
            {
                try
                {
                    await connection.OpenAsync();
                    var dbConnection = connection as IDbConnection;

                    // Both dates are sent as string parameters; when a date is null its parameter
                    // is still sent, but the clause that would use it is left out of the SQL.
                    var dateParams = new { SDate = $"{postedFilter.SDate}", EDate = $"{postedFilter.EDate}" };

                    // Page count is the ceiling of rows over PageSize: 25 rows with PageSize 10
                    // gives 25 % 10 = 5, so 25 / 10 + 1 = 3 pages, while 20 rows gives exactly 2.
                    // The start bound is truncated to midnight and the end bound is the midnight
                    // after EDate, so rows stamped at any time on the end day are included.
                    _strQuery = $"SELECT COALESCE((SELECT CASE COUNT(*) % {postedFilter.PageSize} WHEN 0 THEN COUNT(*) / {postedFilter.PageSize} "
                            + $"ELSE COUNT(*) / {postedFilter.PageSize} +1 END FROM __Android__SalesOrder__ "
                            + $"WHERE FPId = {header.FPId} AND UserId = {header.UserId} "
                            + ((postedFilter.CustomerIdList.Count != 0) ? " AND CustomerId IN (" + condition + ")" : "")
                            + (((postedFilter.SDate is not null) && (postedFilter.EDate is not null)) ? 
                                " AND EDate >= (SELECT DATEADD(dd, DATEDIFF(dd, 0, @SDate), 0)) "
                            + "AND EDate < (SELECT DATEADD(day, 1,(select DATEADD(dd, DATEDIFF(dd, 0, @EDate), 0))))" : "")
                            + (((postedFilter.SDate is not null) && (postedFilter.EDate is null)) ? " AND EDate >= (SELECT DATEADD(dd, DATEDIFF(dd, 0, @SDate), 0))" : "")
                            + (((postedFilter.SDate is null) && (postedFilter.EDate is not null)) ? 
                                " AND EDate < (SELECT DATEADD(day, 1,(select DATEADD(dd, DATEDIFF(dd, 0, @EDate), 0))))" : "")
                            + "), 0) AS [total_page]";

                    // The same parameter object serves the count query and the page query, so both
                    // see identical date bounds.
                    int total_page = ExecuteQueryFirstOrDefault<int>(ref dbConnection, _strQuery, ref errIndex, dateParams);

                    // The WHERE clause repeats the count query so the page rows and total_page
                    // agree. Sort selects the column: 0 or above 5 is SONo, 1 SOReference, 2
                    // CustomerName, 3 CustomerId, 4 and 5 both EDate. OFFSET skips (PageNumber -
                    // 1) * PageSize rows, e.g. page 3 with size 10 skips 20 and returns the next
                    // 10.
                    _strQuery = $"SELECT Id, SONo  AS DocNo, SOReference AS DocRefNo, CustomerId, CustomerName, EDate "
                            + $"FROM __Android__SalesOrder__ WHERE FPId = {header.FPId} AND UserId = {header.UserId} "
                            + ((postedFilter.CustomerIdList.Count != 0) ? " AND CustomerId IN (" + condition + ")" : "")
                            + (((postedFilter.SDate is not null) && (postedFilter.EDate is not null)) ? 
                                " AND EDate >= (SELECT DATEADD(dd, DATEDIFF(dd, 0, @SDate), 0)) "
                            + "AND EDate < (SELECT DATEADD(day, 1,(select DATEADD(dd, DATEDIFF(dd, 0, @EDate), 0))))" : "")
                            + (((postedFilter.SDate is not null) && (postedFilter.EDate is null)) ? " AND EDate >= (SELECT DATEADD(dd, DATEDIFF(dd, 0, @SDate), 0))" : "")
                            + (((postedFilter.SDate is null) && (postedFilter.EDate is not null)) ? 
                                " AND EDate < (SELECT DATEADD(day, 1,(select DATEADD(dd, DATEDIFF(dd, 0, @EDate), 0))))" : "")
                            + "ORDER BY "
                            + ((postedFilter.Sort == 0 || postedFilter.Sort > 5) ? "SONo" : "")
                            + ((postedFilter.Sort == 1)? "SOReference" : "")
                            + ((postedFilter.Sort == 2)? "CustomerName" : "")
                            + ((postedFilter.Sort == 3)? "CustomerId" : "")
                            + ((postedFilter.Sort == 4 || postedFilter.Sort == 5)? "EDate" : "")
                            + ((postedFilter.IsAsc)? " ASC" : " DESC")
                            + $" OFFSET ({postedFilter.PageNumber} - 1) * {postedFilter.PageSize} ROWS FETCH NEXT {postedFilter.PageSize} ROWS ONLY";

                    List<PostedDocInfo> postedSO = ExecuteQuery<PostedDocInfo>(ref dbConnection, _strQuery, ref errIndex, dateParams);
                                        
                    // PageNumber is echoed back as given, alongside the computed total_page.
                    PostedDoc<List<PostedDocInfo>> posted = 
                            new PostedDoc<List<PostedDocInfo>>(postedFilter.PageNumber, total_page, postedSO.ToList());

                    return (0, posted);
                }
                catch (Exception e)
                {
                    // The exception is published together with the last SQL text before the
                    // internal error code is returned.
                    ExceptionHandlerService.PublishError(e, _strQuery);

                    return (errIndex, null);
                }
            }
        }

        /// <summary>
        /// Loads one app order for the header's user with its info row, its articles and its first
        /// broker row, and returns them together as a PostSODoc with a null TourVisit. On failure
        /// the second item is the exception text rather than null.
        /// </summary>
        public async Task<(int, object)> GetSalesOrderById(APIHeader header, int salesOrderId = 0)
        {
            int errIndex = (int)EventLogErrors.InternalError;
            string exceptionStr;
            WorkSpace wkSpace = GetWorkspaceInfo(header.WSId, out exceptionStr);
            if (wkSpace == null)
                return (errIndex, null);
            using (var connection = GetConnection(wkSpace))
            {
                try
                {
                    await connection.OpenAsync();
                    var dbConnection = connection as IDbConnection;

                    List<SalesOrder> salesOrder = new List<SalesOrder>();
                    List<SOArticle> soArticles = new List<SOArticle>();

                    // Restricting by UserId means another user's order id matches no row; the [0]
                    // index on an empty list then throws and the catch returns errIndex with the
                    // exception text.
                    _strQuery = $"SELECT * FROM __Android__SalesOrder__ WHERE Id = {salesOrderId} AND FPId = {header.FPId} AND UserId = {header.UserId} ";
                    salesOrder = ExecuteQuery<SalesOrder>(ref dbConnection, _strQuery, ref errIndex);
                    var objSalesOrder = salesOrder.ToList()[0];
                    
                    // Info, articles and brokers are keyed only by SOId and FPId; the user check
                    // above is what ties them to the caller.
                    _strQuery = $"SELECT * FROM __Android__SalesOrderInfo__ WHERE SOId = {salesOrderId} AND FPId = {header.FPId}";
                    var salesOrderInfo = ExecuteQuery<SalesOrderInfo>(ref dbConnection, _strQuery, ref errIndex);
                    SalesOrderInfo objSalesOrderInfo;
                    // When no info row exists a default is built so the caller always receives
                    // one: Approved is 1, the approval start comes from the order's ETime, and the
                    // approval end and post time both come from its EDate.
                    if(salesOrderInfo.ToList().Count > 0)
                        objSalesOrderInfo = salesOrderInfo.ToList()[0];
                    else
                    {
                        objSalesOrderInfo = new SalesOrderInfo();
                        objSalesOrderInfo.SOId = objSalesOrder.Id;
                        objSalesOrderInfo.FPId = objSalesOrder.FPId;
                        objSalesOrderInfo.Approved = 1;
                        objSalesOrderInfo.ApproveStartTime = objSalesOrder.ETime;
                        objSalesOrderInfo.ApproveEndTime = objSalesOrder.EDate;
                        objSalesOrderInfo.PostTime = objSalesOrder.EDate;
                    }

                    _strQuery = $"SELECT * FROM __Android__SOArticle__ WHERE SOId = {salesOrderId} AND FPId = {header.FPId}";
                    soArticles = ExecuteQuery<SOArticle>(ref dbConnection, _strQuery, ref errIndex);

                    var listSOArticle = soArticles.ToList();

                    _strQuery = $"SELECT * FROM __Android__SalesOrderOtherBrokers__ WHERE SOId = {salesOrderId} AND FPId = {header.FPId} ";
                    List<SalesOrderOtherBrokers> salesOrderOtherBrokers = ExecuteQuery<SalesOrderOtherBrokers>(ref dbConnection, _strQuery, ref errIndex);
                    // Only the first broker row is returned; with none the slot is null.
                    var objSalesOrderOtherBrokers = (salesOrderOtherBrokers.ToList().Count > 0) ? salesOrderOtherBrokers.ToList()[0] : null;

                    // No tour-visit data is read here, so this slot is always null in the
                    // response.
                    TourVisit objTourVisit = null;
                    
                    if(salesOrder !=null && soArticles != null)
                    {
                        PostSODoc<SalesOrder, SalesOrderInfo, SOArticle, SalesOrderOtherBrokers, TourVisit> postSODoc =
                        new PostSODoc<SalesOrder, SalesOrderInfo, SOArticle, SalesOrderOtherBrokers, TourVisit>(objSalesOrder, objSalesOrderInfo, listSOArticle, objSalesOrderOtherBrokers, objTourVisit);
                        
                        
                        PostSODoc<SalesOrder, SalesOrderInfo, SOArticle, SalesOrderOtherBrokers, TourVisit> postSODocResult = 
                            new PostSODoc<SalesOrder, SalesOrderInfo, SOArticle, SalesOrderOtherBrokers, TourVisit> (
                            CodePageReflection<SalesOrder>.fromTadbir(_codepageService, objSalesOrder),
                            objSalesOrderInfo,
                            CodePageReflection<SOArticle>.fromTadbir(_codepageService, listSOArticle),
                            objSalesOrderOtherBrokers, objTourVisit
                            );

                        return(0, postSODoc);
                    }
                    else 
                    {
                        return (errIndex, null);
                    }
               }
                catch (Exception e)
                {
                    ExceptionHandlerService.PublishError(e, _strQuery);

                    // The error branch returns the exception text as the object instead of null.
                    return (errIndex, e.ToString());
                }
            }
        }


        
        /// <summary>
        /// Loads a main-table order (not the app copy) for the given userId argument rather than
        /// header.UserId, plus its articles and first broker row; for app-originated orders the
        /// info row is read from the app tables. Result shape and error handling match
        /// GetSalesOrderById.
        /// </summary>
        public async Task<(int, object)> GetSalesOrderFromSPBook(APIHeader header, int salesOrderId, bool isAppSO, int userId)
        {
            int errIndex = (int)EventLogErrors.InternalError;
            string exceptionStr;
            WorkSpace wkSpace = GetWorkspaceInfo(header.WSId, out exceptionStr);
            if (wkSpace == null)
                return (errIndex, null);
            using (var connection = GetConnection(wkSpace))
            {
                try
                {
                    await connection.OpenAsync();
                    var dbConnection = connection as IDbConnection;

                    List<SalesOrder> salesOrder = new List<SalesOrder>();
                    SalesOrderInfo objSalesOrderInfo = null;
                    List<SOArticle> soArticles = new List<SOArticle>();

                    // Filtering uses the userId parameter, so a caller can read another user's
                    // main order by passing that user's id.
                    _strQuery = $"SELECT * FROM __SalesOrder__ WHERE Id = {salesOrderId} AND FPId = {header.FPId} AND UserId = {userId} ";
                    
                    salesOrder = ExecuteQuery<SalesOrder>(ref dbConnection, _strQuery, ref errIndex);
                    // An id with no matching row makes this index throw, so the catch returns
                    // errIndex with the exception text.
                    var objSalesOrder = salesOrder.ToList()[0];

                    // An app-originated order keeps the Android SONo in its SOReference, which
                    // InsertSalesOrder sets. That is the key used here to find the Android info
                    // row for the same user and FPId.
                    if(isAppSO)
                    {
                        // The inner SELECT matches the app order whose SONo equals this order's
                        // SOReference for the order's own UserId, giving the app order Id used as
                        // SOId.
                        _strQuery = $"SELECT * FROM __Android__SalesOrderInfo__ WHERE \n" +
                            $"SOId = (SELECT Id FROM __Android__SalesOrder__ WHERE SONo = {objSalesOrder.SOReference} AND FPId = {header.FPId} AND UserId = {objSalesOrder.UserId}) AND FPId = {header.FPId}";

                        var salesOrderInfo = ExecuteQuery<SalesOrderInfo>(ref dbConnection, _strQuery, ref errIndex);
                        
                        if(salesOrderInfo.ToList().Count > 0)
                            objSalesOrderInfo = salesOrderInfo.ToList()[0];
                    }

                    // Reached when isAppSO is false or the app info row was not found; the
                    // defaults are the same ones GetSalesOrderById builds.
                    if(objSalesOrderInfo == null)
                        objSalesOrderInfo = new SalesOrderInfo()
                        {
                            SOId = objSalesOrder.Id,
                            FPId = objSalesOrder.FPId,
                            Approved = 1,
                            ApproveStartTime = objSalesOrder.ETime,
                            ApproveEndTime = objSalesOrder.EDate,
                            PostTime = objSalesOrder.EDate
                        };

                    // Articles and brokers come from the main tables, keyed by the main order id
                    // passed in.
                    _strQuery = $"SELECT * FROM __SOArticle__ WHERE SOId = {salesOrderId} AND FPId = {header.FPId}";
                    soArticles = ExecuteQuery<SOArticle>(ref dbConnection, _strQuery, ref errIndex);

                    var listSOArticle = soArticles.ToList();

                    _strQuery = $"SELECT * FROM __SalesOrderOtherBrokers__ WHERE SOId = {salesOrderId} AND FPId = {header.FPId} ";

                    List<SalesOrderOtherBrokers> salesOrderOtherBrokers = ExecuteQuery<SalesOrderOtherBrokers>(ref dbConnection, _strQuery, ref errIndex);
                    // Only the first broker row is used, or null when there is none.
                    var objSalesOrderOtherBrokers = (salesOrderOtherBrokers.ToList().Count > 0) ? salesOrderOtherBrokers.ToList()[0] : null;

                    // This method never loads tour-visit data, so the slot stays null.
                    TourVisit objTourVisit = null;
                    
                    if(salesOrder !=null && soArticles != null)
                    {
                        PostSODoc<SalesOrder, SalesOrderInfo, SOArticle, SalesOrderOtherBrokers, TourVisit> postSODoc =
                        new PostSODoc<SalesOrder, SalesOrderInfo, SOArticle, SalesOrderOtherBrokers, TourVisit>(objSalesOrder, objSalesOrderInfo, listSOArticle, objSalesOrderOtherBrokers, objTourVisit);
                        
                        
                        PostSODoc<SalesOrder, SalesOrderInfo, SOArticle, SalesOrderOtherBrokers, TourVisit> postSODocResult = 
                            new PostSODoc<SalesOrder, SalesOrderInfo, SOArticle, SalesOrderOtherBrokers, TourVisit> (
                            CodePageReflection<SalesOrder>.fromTadbir(_codepageService, objSalesOrder),
                            objSalesOrderInfo,
                            CodePageReflection<SOArticle>.fromTadbir(_codepageService, listSOArticle),
                            objSalesOrderOtherBrokers, objTourVisit
                            );

                        return (0, postSODoc);
                    }
                    else
                    {
                        return (errIndex, null);
                    }
               }                
                catch (Exception e)
                {
                    ExceptionHandlerService.PublishError(e, _strQuery);

                    return (errIndex, e.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the SOReference of the user's newest app order (highest Id) for the header's
        /// FPId, or 0 when the user has none. Because InsertDBAndroidSalesOrder stores the client's
        /// SONo in SOReference, this is the last number the client itself sent: rows Id 5 with
        /// SOReference 41 and Id 6 with SOReference 42 give 42.
        /// </summary>
        public async Task<(int, object)> GetLastSONo(APIHeader header)
        {
            int errIndex = (int)EventLogErrors.InternalError;
            string exceptionStr;
            WorkSpace wkSpace = GetWorkspaceInfo(header.WSId, out exceptionStr);
            if (wkSpace == null)
                return (errIndex, null);
            using (var connection = GetConnection(wkSpace))
            {
                try
                {
                    await connection.OpenAsync();
                    var dbConnection = connection as IDbConnection;

                    _strQuery = $"SELECT COALESCE((SELECT TOP 1 SOReference FROM __Android__SalesOrder__ WHERE  " 
                                + $"UserId = {header.UserId} AND FPId = {header.FPId} ORDER BY Id DESC), 0) AS SOReference";
                    // COALESCE always yields exactly one row, so the first-row helper has a value
                    // to return even for a user with no orders.
                    int lastSONo = ExecuteQueryFirst<int>(ref dbConnection, _strQuery, ref errIndex);

                    return (0, lastSONo);
                }
                catch (Exception e)
                {
                    ExceptionHandlerService.PublishError(e, _strQuery);

                    return (errIndex, e.ToString());
                }
            }

        }

        /// <summary>
        /// Posts a batch of app documents. Each one is validated, and only if its status is still
        /// OK is it written: app order and info, main order, link row, brokers, articles,
        /// tour-visit update and location, then an event-log entry. Returns (0, list of
        /// per-document responses in input order) unless something throws, in which case only
        /// errIndex and the exception text come back.
        /// </summary>
        public async Task<(int, object)> InsertSalesOrder(APIHeader header, List<PostSODoc<SalesOrder, SalesOrderInfo, SOArticle, SalesOrderOtherBrokers, TourVisit>> listSalesOrderDoc = null)
        {
            int errIndex = (int)EventLogErrors.InternalError;
            string exceptionStr;
            WorkSpace wkSpace = GetWorkspaceInfo(header.WSId, out exceptionStr);
            if(wkSpace == null)
                return (errIndex, null);
            using (var connection = GetConnection(wkSpace))
            {
                // Declared outside the try so the catch can roll back the transaction of the
                // document that was being processed when the exception occurred.
                SqlTransaction transaction = null;
                try
                {
                    await connection.OpenAsync();
                    var dbConnection = connection as IDbConnection;

                    List<PostSPDocResponse<ValidationSalesOrderResponse, ValidationSOArticleResponse>> lstPostSPDocResponses = 
                        new List<PostSPDocResponse<ValidationSalesOrderResponse, ValidationSOArticleResponse>>();

                    // A null listSalesOrderDoc (the default) makes the Count read throw a
                    // NullReferenceException, which the catch turns into errIndex.
                    int DocNo = 0;

                    // Every document gets its own transaction, committed at the end of its
                    // iteration, so documents earlier in the batch stay committed if a later one
                    // throws.
                    while(DocNo < listSalesOrderDoc.Count)
                    {
                        transaction = connection.BeginTransaction();
                        var dbTransaction = transaction as IDbTransaction;

                        // Status starts as OK; SPDOC_ERR marks a header problem, SPADOC_ERR an
                        // article problem, and DOC_ERR both.
                        PostSPDocResponse<ValidationSalesOrderResponse, ValidationSOArticleResponse> postSPDocResponse 
                                                                            = new PostSPDocResponse<ValidationSalesOrderResponse, ValidationSOArticleResponse>("OK");
                        AndroidSalesOrderRelatedSalesOrder androidSORelatedSO = null;

                        SalesOrder salesOrder = listSalesOrderDoc[DocNo].SODoc;                        
                        SalesOrderInfo salesOrderInfo = listSalesOrderDoc[DocNo].SOIDoc;

                        // CustomerId 0 together with a non-null name is treated as a one-off
                        // customer, so the validation's CustomerNotFound flag is cleared for it
                        // below.
                        bool isOtherCustomer = false;
                        string customerName = _codepage.toTadbir(salesOrder.CustomerName);
                        if(salesOrder.CustomerId == 0 && salesOrder.CustomerName != null)
                            isOtherCustomer = true;

                        // The validation function receives the order Id, CustomerId, GroupId and
                        // FPId inline, and the converted customer name and ReqDate as parameters;
                        // it returns a row of flags such as CustomerNotFound, ReqDateOutofFP and
                        // UserInaccessible.
                        _strQuery = "SELECT * FROM [dbo].[__Android__ValidationSalesOrder] ( "
                                + $"{salesOrder.Id}, {salesOrder.CustomerId}, @CustomerName, @ReqDate, {header.GroupId}, {header.FPId} ) ";
                        postSPDocResponse.SPDocValidation = ExecuteQueryFirst<ValidationSalesOrderResponse>(ref dbConnection, _strQuery, ref errIndex,
                            new { CustomerName = $"{customerName}", ReqDate = $"{salesOrder.ReqDate}" }, transaction: dbTransaction);

                        if (isOtherCustomer) {
                            postSPDocResponse.SPDocValidation.CustomerNotFound = 0;
                        }

                        // Any flag above zero marks the header as failed; the articles are still
                        // validated so every problem is reported.
                        if (postSPDocResponse.SPDocValidation.CustomerNotFound > 0 ||
                            postSPDocResponse.SPDocValidation.ReqDateOutofFP > 0 ||
                            postSPDocResponse.SPDocValidation.UserInaccessible > 0)
                        {
                            postSPDocResponse.status = "SPDOC_ERR";
                        }

                        // Entries are added in the same order as SOADoc, so index ArticleDocNo
                        // addresses the same article here and in the insert loop further down.
                        postSPDocResponse.SPADocValidation = new List<ValidationSOArticleResponse>();

                        for (int ArticleDocNo = 0; ArticleDocNo < listSalesOrderDoc[DocNo].SOADoc.Count; ArticleDocNo++)
                        {
                            _strQuery = "SELECT * FROM [dbo].[__Android__ValidationSOArticle] ("
                            + $" {listSalesOrderDoc[DocNo].SOADoc[ArticleDocNo].Id}, {salesOrder.Id}, {listSalesOrderDoc[DocNo].SOADoc[ArticleDocNo].MerchandiseId}, "
                            + $"{listSalesOrderDoc[DocNo].SOADoc[ArticleDocNo].UnitId}, {header.FPId} ) ";

                            postSPDocResponse.SPADocValidation.Add(
                                ExecuteQueryFirst<ValidationSOArticleResponse>(ref dbConnection, _strQuery, ref errIndex, transaction: dbTransaction)
                            );

                            // A failing article moves OK to SPADOC_ERR and any other status to
                            // DOC_ERR. So a failed header plus a failed article gives DOC_ERR, and
                            // a second failing article also gives DOC_ERR even when the header
                            // passed.
                            if (postSPDocResponse.SPADocValidation[ArticleDocNo].MerchandiseNotFound > 0 ||
                                postSPDocResponse.SPADocValidation[ArticleDocNo].UnitNotFound > 0)
                            {
                                if (postSPDocResponse.status.Equals("OK"))
                                    postSPDocResponse.status = "SPADOC_ERR";
                                else
                                    postSPDocResponse.status = "DOC_ERR";
                            }
                        }

                        // Documents that fail validation write nothing; their still-empty
                        // transaction is committed below and their response carries the flags.
                        if (postSPDocResponse.status.Equals("OK"))
                        {
                            // The converted order is passed on; InsertDBAndroidSalesOrder then
                            // changes this object in place, giving it the new app Id, moving the
                            // client's SONo into SOReference and assigning a new app SONo.
                            salesOrder = CodePageReflection<SalesOrder>.toTadbir(_codepage, salesOrder);
                            Tuple<int, int> insertedAndroidSalesOrderData = InsertDBAndroidSalesOrder(dbConnection, dbTransaction,header, salesOrder, salesOrderInfo, ref errIndex);

                            // Item1 is the new app order Id, or 0 when the app order insert
                            // affected no rows.
                            if(insertedAndroidSalesOrderData.Item1 == 0)
                            {
                                postSPDocResponse.status = "SPDOC_ERR";
                                postSPDocResponse.SPDocValidation.InsertServerError = 1;
                            }

                            else
                            {
                                // The main order's SOReference becomes the new app SONo (Item2);
                                // GetSalesOrderFromSPBook relies on this to find the app info row
                                // from a main order.
                                salesOrder.SOReference = insertedAndroidSalesOrderData.Item2;
                                
                                // The same object is reused, so InsertDBSalesOrder overwrites its
                                // Id and SONo with main-table values.
                                Tuple<int, int> insertedSalesOrderData = InsertDBSalesOrder(dbConnection, dbTransaction, header, salesOrder, ref errIndex);

                                if(insertedSalesOrderData.Item1 == 0)
                                {
                                    postSPDocResponse.status = "SPDOC_ERR";
                                    postSPDocResponse.SPDocValidation.InsertServerError = 1;
                                    // A failure during rollback is recorded in RollbackError
                                    // rather than thrown, so processing continues with the next
                                    // document.
                                    try {
                                        transaction.Rollback();
                                    }
                                    catch {
                                        postSPDocResponse.SPDocValidation.RollbackError = 1;
                                    }
                                }
                                else
                                {
                                    // The link row pairs the main order Id with the app order Id
                                    // and Status 1; its SOId and AppSOId are what the broker,
                                    // article and tour-visit steps below use.
                                    androidSORelatedSO = new AndroidSalesOrderRelatedSalesOrder(insertedSalesOrderData.Item1, insertedAndroidSalesOrderData.Item1, 1,
                                        header.UserId, header.FPId);
                                    _strQuery = "INSERT INTO __Android__SalesOrderRelatedSalesOrder__ ( SOId, AppSOId, Status, UserId, FPId) VALUES ( @SOId, @AppSOId, @Status, @UserId, @FPId ) ";

                                    int res = Execute(ref dbConnection, _strQuery, ref errIndex, androidSORelatedSO, dbTransaction);

                                    if(res == 0)
                                    {
                                        postSPDocResponse.status = "SPDOC_ERR";
                                        postSPDocResponse.SPDocValidation.InsertServerError = 1;

                                        try 
                                        {
                                            transaction.Rollback();
                                        }
                                        catch {
                                            postSPDocResponse.SPDocValidation.RollbackError = 1;
                                        }
                                    }
                                }
                            }

                            // After any rollback SqlTransaction.Connection becomes null, and that
                            // is how this and the later steps detect that the document was
                            // abandoned and skip their work.
                            if (listSalesOrderDoc[DocNo].SOBDoc != null && androidSORelatedSO != null && transaction.Connection != null)
                            {
                                int insertedAndroidSalesOrderOtherBrokersId = InsertDBSalesOrderOtherBrokers(dbConnection, dbTransaction,
                                    header, listSalesOrderDoc[DocNo].SOBDoc, androidSORelatedSO, ref errIndex);

                                if (insertedAndroidSalesOrderOtherBrokersId == 0)
                                {
                                    postSPDocResponse.status = "SPDOC_ERR";
                                    postSPDocResponse.SPDocValidation.InsertServerError = 1;

                                    try 
                                    {
                                        transaction.Rollback();
                                    }
                                    catch {
                                        postSPDocResponse.SPDocValidation.RollbackError = 1;
                                    }
                                }
                            }
                            // The guards sit in the loop condition, so a rollback on one article
                            // ends the loop before the next article is inserted.
                            for (int ArticleDocNo = 0; androidSORelatedSO != null && transaction.Connection != null && ArticleDocNo < listSalesOrderDoc[DocNo].SOADoc.Count; ArticleDocNo++)
                            {
                                // Each article is converted before insert; InsertDBSOArticle then
                                // sets its Id and SOId, first for the app table and then for the
                                // main table.
                                var soArticle = CodePageReflection<SOArticle>.toTadbir(_codepage, listSalesOrderDoc[DocNo].SOADoc[ArticleDocNo]);
                                int insertedAndroidSOArticleId = InsertDBSOArticle(dbConnection, dbTransaction, header, soArticle, androidSORelatedSO, ref errIndex);

                                if (insertedAndroidSOArticleId == 0)
                                {
                                    // The insert error is recorded on that article's validation
                                    // entry, while a rollback failure is recorded on the header
                                    // entry.
                                    postSPDocResponse.status = "SPADOC_ERR";
                                    postSPDocResponse.SPADocValidation[ArticleDocNo].InsertServerError = 1;

                                    try 
                                    {
                                        transaction.Rollback();
                                    }
                                    catch 
                                    {
                                        postSPDocResponse.SPDocValidation.RollbackError = 1;
                                    }
                                }
                            }

                            // Runs only when the document carries a tour visit and the transaction
                            // is still live.
                            if (listSalesOrderDoc[DocNo].SOVDoc != null && androidSORelatedSO != null && transaction.Connection != null)
                            {
                                var tourVisit = listSalesOrderDoc[DocNo].SOVDoc;
                                // Marks the visit matched by BTId, CustomerId and FPId as done
                                // (Status 1, DocType 1), stamps the server time and stores both
                                // the main and the app order ids.
                                _strQuery = $"UPDATE __Android__TourVisit__ SET [Status] = 1, "
                                            + $"[StatusTime] = '{DateTime.Now.ToString(DateUtil.DATE_TIME_FORMATING)}', [DocType] = 1 , "
                                            + $"[DocId] = {androidSORelatedSO.SOId}, [AppDocId] = {androidSORelatedSO.AppSOId} "
                                            + $"WHERE [BTId] = {tourVisit.BTId} AND [CustomerId] = {tourVisit.CustomerId} AND FPId = {tourVisit.FPId}";

                                int updateTourVisit = Execute(ref dbConnection, _strQuery, ref errIndex, null, dbTransaction);

                                if(updateTourVisit == 0)
                                {
                                    try 
                                    {
                                        transaction.Rollback();
                                    }
                                    catch 
                                    {
                                        postSPDocResponse.SPDocValidation.RollbackError = 1;
                                    }
                                }

                                // The location Id is MAX(Id) + 1 over the whole table, not per
                                // FPId. PostTime is the server time InsertDBAndroidSalesOrder
                                // wrote into this same salesOrderInfo object, and latitude and
                                // longitude are inlined from it.
                                _strQuery = "INSERT INTO  __Android__TourVisitLocation__ "
                                + " ([Id],"
                                + "[BTId],"
                                + "[LocationTime],"
                                + "[Latitude],"
                                + "[Longitude],"
                                + "[TVId],"
                                + "[FPId]) "
                                + " VALUES "
                                + " ( (SELECT COALESCE((SELECT MAX(Id) FROM __Android__TourVisitLocation__), 0)) + 1, "
                                + $" {tourVisit.BTId}, @PostTime, {salesOrderInfo.PostLatitude}, "
                                + $" {salesOrderInfo.PostLongitude}, {tourVisit.Id}, {tourVisit.FPId}  ) ";

                                // If the tour-visit update already rolled back, the insert is
                                // skipped and 1 is used so the check below does not try a second
                                // rollback.
                                int updateTourVisitLocation = (transaction.Connection == null) ? 1 : Execute(ref dbConnection, _strQuery, ref errIndex,
                                    new { PostTime = $"{salesOrderInfo.PostTime}" }, dbTransaction);

                                if (updateTourVisitLocation == 0)
                                {
                                    try 
                                    {
                                        transaction.Rollback();
                                    }
                                    catch 
                                    {
                                        postSPDocResponse.SPDocValidation.RollbackError = 1;
                                    }
                                }
                            }

                            // Logged only when the document's writes survived; FormId 90 is the
                            // same form whose right GetBookSalesOrderPagination checks, and the
                            // description includes the main order Id.
                            if (androidSORelatedSO != null && transaction.Connection != null)
                            TadbirLogEvent(new EventLog()
                            {
                                UserId = header.UserId,
                                WSId = header.WSId,
                                SubSystem = (byte)MinoTo.SubSystems.SalesAndDistribution,
                                FormId = 90,
                                ObjId = androidSORelatedSO.SOId,
                                ObjNo = $"{androidSORelatedSO.SOId}",
                                EventId = TadbirEventLogType.SalesOrderInserted,
                                EDesc = $"ایجاد سفارش فروش توسط کاربر اندروید با شناسه {androidSORelatedSO.SOId}",
                                EventDate = DateTime.Now,
                                EventTime = DateTime.Now,
                                LVal = 0,
                                DVal = 0
                            });
                        }

                        // A live transaction is committed here; after a rollback Connection is
                        // null and the commit is skipped.
                        if (transaction.Connection != null)
                            transaction.Commit();

                        // The response is appended whatever the outcome, so the list lines up
                        // one-to-one with the input documents.
                        lstPostSPDocResponses.Add(postSPDocResponse);
                        androidSORelatedSO = null;
                        
                        DocNo++;
                    }

                    return (0, lstPostSPDocResponses);
                }
                catch (Exception e)
                {
                    // Only the current document's transaction can still be open here; earlier
                    // documents were already committed.
                    if(transaction != null && transaction.Connection != null)
                        transaction.Rollback();
                        
                    ExceptionHandlerService.PublishError(e, _strQuery);

                    return (errIndex, e.ToString());
                }
            }
        }

        /// <summary>
        /// Writes the app copy of an order and its info row, returning the new app Id and SONo, or
        /// (0, 0) when the order insert affected no rows. Id is MAX(Id) + 1 within the FPId, while
        /// SONo is MAX(SONo) + 1 for the user within the FPId: with a highest Id of 120 and the
        /// user's highest SONo 7, the order gets Id 121 and SONo 8.
        /// </summary>
        private Tuple<int, int> InsertDBAndroidSalesOrder(IDbConnection dbConnection, IDbTransaction dbTransaction, APIHeader header, SalesOrder salesOrder, SalesOrderInfo salesOrderInfo, ref int errIndex)
        {
            
            _strQuery = "SELECT COALESCE((SELECT MAX(Id) FROM __Android__SalesOrder__ WHERE "
                    + $"FPId = {header.FPId}), 0)";

            // The MAX reads run on the caller's transaction, so they see rows that earlier steps
            // of that transaction inserted.
            int androidSOId = ExecuteQueryFirst<int>(ref dbConnection, _strQuery, ref errIndex, transaction: dbTransaction) + 1;

            _strQuery = "SELECT COALESCE((SELECT MAX(SONo) FROM __Android__SalesOrder__ WHERE "
                    + $"UserId = {header.UserId} AND FPId = {header.FPId} ), 0)";

            int androidSONo = ExecuteQueryFirst<int>(ref dbConnection, _strQuery, ref errIndex, transaction: dbTransaction) + 1;

            salesOrder.Id = androidSOId;
            // The client's SONo must be copied into SOReference before SONo is overwritten with
            // the new app number.
            salesOrder.SOReference = salesOrder.SONo;
            salesOrder.SONo = androidSONo;
            salesOrder.Committed = 1;
            salesOrder.EDate = DateTime.Now.ToString(DateUtil.DATE_TIME_FORMATING);

            _strQuery = "INSERT INTO  __Android__SalesOrder__ "
                + " ( Id, SONo, SODate, Committed, SOReference, AccId, FAccId, CCId, PrjId, "
                + " CustomerId, Total, Discount, Expense, SODesc, CustomerName, CustomerPhoneNo, "
                + " CustomerEcCode, CustomerAddress, CurrencyVal, CurrencyId, VerifierId, "
                + " VerifierName, ApproverId, ApproverName, UserId, ETime, EDate, FPId, ReqDate) "
                + " VALUES "
                + " ( @Id, @SONo, @SODate, @Committed, @SOReference, @AccId, @FAccId, @CCId, @PrjId, @CustomerId, @Total, @Discount, "
                + " @Expense, @SODesc, @CustomerName, @CustomerPhoneNo, @CustomerEcCode, @CustomerAddress, @CurrencyVal, "
                + " @CurrencyId, @VerifierId, @VerifierName, @ApproverId, @ApproverName, "
                + " @UserId, @ETime, @EDate, @FPId, @ReqDate  ) ";

            var response = Execute(ref dbConnection, _strQuery, ref errIndex, salesOrder, transaction: dbTransaction);

            // The info row is written only when the order insert affected rows; the returned tuple
            // depends on the order insert alone.
            if (response != 0)
            {
                // The info row takes the new app Id, and PostTime is replaced with the server
                // time, which InsertSalesOrder later reuses for the tour-visit location.
                salesOrderInfo.SOId = androidSOId;
                salesOrderInfo.PostTime = DateTime.Now.ToString(DateUtil.DATE_TIME_FORMATING);

                _strQuery = "INSERT INTO  __Android__SalesOrderInfo__ "
                        + " ( SOId, FPId, Approved, ApproveStartTime, "
                        + " ApproveEndTime, Edited, EditStartTime, EditEndTime, Errored, ErrorTime, Retrieved, RetrieveTime, "
                        + " PostTime, PostLatitude, PostLongitude, BTId ) "
                        + " VALUES "
                        + " ( @SOId, @FPId, @Approved, @ApproveStartTime, @ApproveEndTime, @Edited, "
                        + " @EditStartTime, @EditEndTime, @Errored, @ErrorTime, "
                        + " @Retrieved, @RetrieveTime, @PostTime, @PostLatitude, @PostLongitude, @BTId ) ";

                var result = Execute(ref dbConnection, _strQuery, ref errIndex, salesOrderInfo, transaction: dbTransaction);

                return new Tuple<int, int>(androidSOId, androidSONo);
            }
            else
            {
                return new Tuple<int, int>(0, 0);
            }

        }

        /// <summary>
        /// Writes the main-table copy of an order and returns its new Id and SONo, or (0, 0) when
        /// the insert affected no rows. Here both Id and SONo are MAX + 1 across the whole FPId,
        /// not per user: a highest SONo of 950 gives 951. The variables named androidSOId and
        /// androidSONo hold these main-table values.
        /// </summary>
        private Tuple<int, int> InsertDBSalesOrder(IDbConnection dbConnection, IDbTransaction dbTransaction, APIHeader header, SalesOrder salesOrder, ref int errIndex)
        {
            
            _strQuery = "SELECT COALESCE((SELECT MAX(Id) FROM __SalesOrder__ WHERE "
                    + $"FPId = {header.FPId}), 0)";

            int androidSOId = ExecuteQueryFirst<int>(ref dbConnection, _strQuery, ref errIndex, transaction: dbTransaction) + 1;

            _strQuery = "SELECT COALESCE((SELECT MAX(SONo) FROM __SalesOrder__ WHERE "
                    + $"FPId = {header.FPId}), 0)";

            int androidSONo = ExecuteQueryFirst<int>(ref dbConnection, _strQuery, ref errIndex, transaction: dbTransaction) + 1;

            salesOrder.Id = androidSOId;
            salesOrder.SONo = androidSONo;
            salesOrder.Committed = 1;
            // SODate must match DateUtil.DATE_TIME_FORMATING; otherwise ParseExact throws a
            // FormatException, which reaches InsertSalesOrder's catch. Only the date part is kept,
            // written with the current culture's default DateTime format.
            DateTime salesOrderSDate = DateTime.ParseExact(salesOrder.SODate, DateUtil.DATE_TIME_FORMATING, null);
            salesOrder.SODate = salesOrderSDate.Date.ToString();
            // EDate and ETime both get the same formatted server time.
            salesOrder.EDate = DateTime.Now.ToString(DateUtil.DATE_TIME_FORMATING);
            salesOrder.ETime = DateTime.Now.ToString(DateUtil.DATE_TIME_FORMATING);

            _strQuery = "INSERT INTO __SalesOrder__ "
                + " ( Id, SONo, SODate, Committed, SOReference, AccId, FAccId, CCId, PrjId, "
                + " CustomerId, Total, Discount, Expense, SODesc, CustomerName, CustomerPhoneNo, "
                + " CustomerEcCode, CustomerAddress, CurrencyVal, CurrencyId, VerifierId, "
                + " VerifierName, ApproverId, ApproverName, UserId, ETime, EDate, FPId, ReqDate) "
                + " VALUES "
                + " ( @Id, @SONo, @SODate, @Committed, @SOReference, @AccId, @FAccId, @CCId, @PrjId, @CustomerId, @Total, @Discount, "
                + " @Expense, @SODesc, @CustomerName, @CustomerPhoneNo, @CustomerEcCode, @CustomerAddress, @CurrencyVal, "
                + " @CurrencyId, @VerifierId, @VerifierName, @ApproverId, @ApproverName, "
                + " @UserId, @ETime, @EDate, @FPId, @ReqDate  ) ";

            var response = Execute(ref dbConnection, _strQuery, ref errIndex, salesOrder, transaction: dbTransaction);

            if (response == 0)
            {
                return new Tuple<int, int>(0, 0);
            }
            else
            {
                return new Tuple<int, int>(androidSOId, androidSONo);
            }
        }

        /// <summary>
        /// Writes one article to the app table and, when AppSOId is positive, to the main table as
        /// well, returning the app article Id or 0 if either insert affected no rows. Article Ids
        /// are MAX + 1 within the order, so each new order numbers its articles from 1.
        /// </summary>
        private int InsertDBSOArticle(IDbConnection dbConnection, IDbTransaction dbTransaction, APIHeader header,SOArticle soArticle, AndroidSalesOrderRelatedSalesOrder androidSORelatedSO, ref int errIndex)
        {
            int id = 0;
            int articleId = 0;

            _strQuery = $"SELECT COALESCE((SELECT MAX(Id) FROM __Android__SOArticle__ "
                        + $"WHERE FPId = {header.FPId}  AND SOId = {androidSORelatedSO.AppSOId} ), 0)";

            id = ExecuteQueryFirst<int>(ref dbConnection, _strQuery, ref errIndex, transaction: dbTransaction) + 1;

            // The same object is reused for both inserts; its Id and SOId are overwritten with
            // main-table values before the second insert.
            soArticle.Id = id;
            soArticle.SOId = androidSORelatedSO.AppSOId;

            _strQuery = "INSERT INTO __Android__SOArticle__ "
                    + "( Id, SOId, "
                    + "MerchandiseId, Amount, UnitId, UnitPrice, SOADesc, Remainder, FPId, Amount1, Amount2, SerialNo1, SerialNo2)  "
                    + "VALUES"
                    + "(@Id, @SOId, @MerchandiseId, @Amount, @UnitId, "
                    + "@UnitPrice, @SOADesc, @Remainder, @FPId, @Amount1, @Amount2, @SerialNo1, @SerialNo2) ";

            var response = Execute(ref dbConnection, _strQuery, ref errIndex, soArticle, transaction: dbTransaction);

            int androidNewResponse = 0;
            // Both branches below test AppSOId, so with AppSOId 0 only the app insert is written
            // and checked.
            if (androidSORelatedSO.AppSOId > 0)
            {
                _strQuery = $"SELECT COALESCE((SELECT MAX(Id) FROM __SOArticle__ "
                        + $"WHERE FPId = {header.FPId}  AND SOId = {androidSORelatedSO.SOId} ), 0)";
                        
                articleId = ExecuteQueryFirst<int>(ref dbConnection, _strQuery, ref errIndex, transaction: dbTransaction) + 1;

                soArticle.Id = articleId;
                soArticle.SOId = androidSORelatedSO.SOId;

                _strQuery = "INSERT INTO __SOArticle__ "
                        + "( Id, SOId, "
                        + "MerchandiseId, Amount, UnitId, UnitPrice, SOADesc, Remainder, FPId, Amount1, Amount2, SerialNo1, SerialNo2)  "
                        + "VALUES"
                        + "(@Id, @SOId, @MerchandiseId, @Amount, @UnitId, "
                        + "@UnitPrice, @SOADesc, @Remainder, @FPId, @Amount1, @Amount2, @SerialNo1, @SerialNo2) ";

                androidNewResponse = Execute(ref dbConnection, _strQuery, ref errIndex, soArticle, transaction: dbTransaction);
            }

            if (response == 0 || (androidSORelatedSO.AppSOId > 0 && androidNewResponse == 0))
            {
                return 0;
            }
            else
            {
                return id;
            }
        }

        /// <summary>
        /// Same two-table pattern as InsertDBSOArticle, but broker Ids are MAX + 1 across the whole
        /// FPId rather than per order, and the app broker Id is returned, or 0 if either insert
        /// affected no rows.
        /// </summary>
        private int InsertDBSalesOrderOtherBrokers(IDbConnection dbConnection, IDbTransaction dbTransaction, APIHeader header,SalesOrderOtherBrokers salesOrderOtherBrokers, AndroidSalesOrderRelatedSalesOrder androidSORelatedSO, ref int errIndex)
        {
            int id = 0;
            int otherBrokerId = 0;
            _strQuery = $"SELECT COALESCE((SELECT MAX(Id) FROM __Android__SalesOrderOtherBrokers__ WHERE FPId = {header.FPId} ), 0)";

            id = ExecuteQueryFirst<int>(ref dbConnection, _strQuery, ref errIndex, transaction: dbTransaction) + 1;

            salesOrderOtherBrokers.Id = id;
            // The app row points at the app order; after the first insert the object is re-keyed
            // to the main order for the second.
            salesOrderOtherBrokers.SOId = androidSORelatedSO.AppSOId;

            _strQuery = "INSERT INTO __Android__SalesOrderOtherBrokers__ "
                    + "( Id, BrokerId, SOId, BrokerPercent, BDesc, FPId, AccId, "
                    + "FAccId, CCId, PrjId, CostAccId, CostFAccId, CostCCId, CostPrjId, IncomeAccId, "
                    + "IncomeFAccId, IncomeCCId, IncomePrjId, CommissionAmount, Type ) "
                    + " VALUES"
                    + "( @Id, @BrokerId, @SOId, @BrokerPercent, @BDesc, "
                    + "@FPId, @AccId, @FAccId, @CCId, @PrjId, @CostAccId, "
                    + "@CostFAccId, @CostCCId, @CostPrjId, @IncomeAccId, @IncomeFAccId, "
                    + "@IncomeCCId, @IncomePrjId, "
                    + "@CommissionAmount, @Type )";

            var response = Execute(ref dbConnection, _strQuery, ref errIndex, salesOrderOtherBrokers, transaction: dbTransaction);
            int androidNewResponse = 0;
            if (androidSORelatedSO.AppSOId > 0)
            {
                _strQuery = $"SELECT COALESCE((SELECT MAX(Id) FROM __SalesOrderOtherBrokers__ WHERE FPId = {header.FPId} ), 0)";

                otherBrokerId = ExecuteQueryFirst<int>(ref dbConnection, _strQuery, ref errIndex, transaction: dbTransaction) + 1;

                salesOrderOtherBrokers.Id = otherBrokerId;
                salesOrderOtherBrokers.SOId = androidSORelatedSO.SOId;

                _strQuery = "INSERT INTO __SalesOrderOtherBrokers__ "
                        + "( Id, BrokerId, SOId, BrokerPercent, BDesc, FPId, AccId, "
                        + "FAccId, CCId, PrjId, CostAccId, CostFAccId, CostCCId, CostPrjId, IncomeAccId, "
                        + "IncomeFAccId, IncomeCCId, IncomePrjId, CommissionAmount, Type ) "
                        + " VALUES"
                        + "( @Id, @BrokerId, @SOId, @BrokerPercent, @BDesc, "
                        + "@FPId, @AccId, @FAccId, @CCId, @PrjId, @CostAccId, "
                        + "@CostFAccId, @CostCCId, @CostPrjId, @IncomeAccId, @IncomeFAccId, "
                        + "@IncomeCCId, @IncomePrjId, "
                        + "@CommissionAmount, @Type )";

                androidNewResponse = Execute(ref dbConnection, _strQuery, ref errIndex, salesOrderOtherBrokers, transaction: dbTransaction);
            }

            if (response == 0 || (androidSORelatedSO.AppSOId > 0 && androidNewResponse == 0))
            {
                return 0;
            }
            else
            {
                return id;
            }
        }

        /// <summary>
        /// Runs the compare-articles stored procedure for a document and returns its rows after
        /// codepage conversion, wrapped in Either: the list on success, or an error code. A missing
        /// workspace returns WorkSpaceDBNameNotFound rather than the internal-error code.
        /// </summary>
        public async Task<Either<int, List<CompareArticle>>> GetCompareArticle(APIHeader header, int docId = 0, int docType = 0)
        {
            int errIndex = (int)EventLogErrors.InternalError;
            string exceptionStr;
            WorkSpace wkSpace = GetWorkspaceInfo(header.WSId, out exceptionStr);
            if (wkSpace == null)
                return new Either<int, List<CompareArticle>>((int)EventLogErrors.WorkSpaceDBNameNotFound);

            using (var connection = GetConnection(wkSpace))
            {
                try
                {
                    await connection.OpenAsync();
                    var dbConnection = connection as IDbConnection;

                    // The function and the procedure are each passed to the init helpers with
                    // their resource script and name before the EXEC below calls the procedure.
                    ExecInitFunc(connection, Properties.Resources.__Android__CheckArticlesParams__,
                                    "__Android__CheckArticlesParams__");

                    ExecInitSP(connection, Properties.Resources.__Android__CompareArticles__,
                                    "__Android__CompareArticles__");

                    // FPId and UserId are passed as numbers; docId and docType are passed as
                    // quoted string literals.
                    _strQuery = $"EXEC [dbo].[__Android__CompareArticles__] {header.FPId}, {header.UserId},'{docId}', '{docType}'";
                    List<CompareArticle> compareArticle = ExecuteQuery<CompareArticle>(ref dbConnection, _strQuery, ref errIndex);

                    // Conversion is applied only to a non-empty result; an empty list is returned
                    // as is.
                    if (compareArticle != null && compareArticle.ToList().Count > 0)
                        compareArticle = CodePageReflection<CompareArticle>.fromTadbir(_codepageService, compareArticle);

                    return new Either<int, List<CompareArticle>>(compareArticle.ToList());
                }
                catch (Exception e)
                {
                    ExceptionHandlerService.PublishError(e, _strQuery);

                    return new Either<int, List<CompareArticle>>(errIndex);
                }
            }


        }

        /// <summary>
        /// Pages main-table orders for the header's FPId after two rights checks, returning a
        /// Pagination of BookSalesOrder rows with text fields converted. A missing right returns
        /// 4031 (FormId 7) or 4032 (FormId 90) with a null result; other failures return errIndex.
        /// </summary>
        public async Task<(int, Pagination<BookSalesOrder>)> GetBookSalesOrderPagination(APIHeader header, BookSalesOrderFilterParams filterParams)
        {
            int errIndex = (int)EventLogErrors.InternalError;
            string exceptionStr;
            WorkSpace wkSpace = GetWorkspaceInfo(header.WSId, out exceptionStr);
            if (wkSpace == null)
                return (errIndex, null);
            using (var connection = GetConnection(wkSpace))
            {
                try
                {
                    //check Right in normal SO
                    await connection.OpenAsync();
                    var dbConnection = connection as IDbConnection;

                    // Rights are read from the system database for the caller's group in the
                    // sales-and-distribution subsystem; FormId 7 is checked first, then FormId 90.
                    _strQuery = $"SELECT * FROM [__Sys__].[dbo].[__Rights__] WHERE [ugId] = {header.GroupId} AND SubSystem = {(byte)MinoTo.SubSystems.SalesAndDistribution} AND FormId = 7 ";

                    var rights = ExecuteQueryFirstOrDefault<Rights>(ref dbConnection, _strQuery, ref errIndex);

                    // A missing rights row, or a '0' as the first character of accessRight, means
                    // access is denied.
                    if (rights == null || (rights.accessRight[0] == '0'))
                    {
                        return (4031, null);
                    }


                    _strQuery = $"SELECT * FROM [__Sys__].[dbo].[__Rights__] WHERE [ugId] = {header.GroupId} AND SubSystem = {(byte)MinoTo.SubSystems.SalesAndDistribution} AND FormId = 90 ";

                    rights = ExecuteQueryFirstOrDefault<Rights>(ref dbConnection, _strQuery, ref errIndex);

                    if (rights == null || (rights.accessRight[0] == '0'))
                    {
                        return (4032, null);
                    }

                    // The bounds are sent as string parameters and compared directly with SODate,
                    // without truncating to midnight.
                    var dateParams = new { StartDate = $"{filterParams.StartDate}", EndDate = $"{filterParams.EndDate}" };

                    string tableName = (filterParams.IsAppSO == 1) ? "__Android__SalesOrder__" : "__SalesOrder__";
                    // Blank customer names and descriptions are shown as '-'. StatusFlag is 2 for
                    // approved, 1 for verified, 0 for committed and -1 for uncommitted, and the
                    // Status column holds a matching text label. Status filter 0 keeps everything,
                    // 1 keeps committed orders not yet verified or approved, 2 keeps verified or
                    // approved ones, 3 keeps approved only. Committed = -1 also lets uncommitted
                    // orders through.
                    string rawQuery = $"SELECT SONo, SODate," +
                        $"SOReference, ReqDate, (CASE WHEN (CustomerName=' ') THEN '-' ELSE (CustomerName) END) AS CustomerName, \n" +
                    $"AccId, (SELECT Name FROM __Account__  acc WHERE acc.FullId = AccId AND acc.FPId = {header.FPId}) AS AccName, \n" +
                    $"(SELECT Name FROM __DetailAcc__ d WHERE d.Id = FAccId AND d.FPId = {header.FPId} ) AS DetAccName, \n" +
                    $"(SELECT Name FROM __CostCenter__ c  WHERE c.Id = CCId AND c.FPId = {header.FPId} ) AS CCName, \n" +
                    $"(SELECT Name FROM __Project__ p WHERE p.Id = PrjId AND p.FPId = {header.FPId} ) AS PrjName, \n" +
                    $"(CASE WHEN(SODesc = ' ')THEN '-' ELSE(SODesc) END) AS SODesc, \n" +
                    $"(CASE WHEN(ApproverId != 0) THEN 'تصويب شده'  WHEN(VerifierId != 0) THEN 'تاييد شده' \n" +
                    $"WHEN(Committed > 0) THEN 'ثبت شده' WHEN(Committed = 0) THEN 'ثبت نشده' END) AS Status, \n" +
                    $"(CASE WHEN(ApproverId != 0) THEN 2 WHEN(VerifierId != 0) THEN 1 \n" +
                    $"WHEN(Committed > 0) THEN 0 WHEN(Committed = 0) THEN - 1 END) AS StatusFlag, \n" +
                    $"IsNull((SELECT[ugName]  FROM [__Sys__].[dbo].[__Enroll__] where ugId = UserId ),'') AS ExporterUser, UserId, Id AS SOId, \n" +
                    $"0 AS AppSOId  \n" +
                    $"FROM __SalesOrder__ so WHERE Id > 0 AND FPId = {header.FPId} AND \n" +
                    $"SODate >= @StartDate AND SODate <= @EndDate AND (Committed > 0 OR {filterParams.Committed} = -1) AND ( \n" +
                    $"({filterParams.Status} = 0) OR ({filterParams.Status} = 1 AND Committed > 0 AND VerifierId = 0 AND ApproverId = 0) OR \n" +
                    $"({filterParams.Status} = 2 AND VerifierId != 0 AND ApproverId = 0) OR (({filterParams.Status} = 3 OR {filterParams.Status} = 2) AND ApproverId != 0)) \n" ;

                    // The subquery compares the filter user with the row's own UserId, so only
                    // that user's orders remain.
                    if (filterParams.UserId > 0)
                    {
                        rawQuery += $"AND {filterParams.UserId} IN( SELECT UserId FROM __SalesOrder__ WHERE Id = so.Id AND FPId = {header.FPId}) \n";
                    }

                    // The GROUP BY lists every non-aggregated source column the SELECT uses, so
                    // the query can be wrapped for counting below.
                    rawQuery += "GROUP BY Id, SONo, SODate, SOReference, ReqDate , Total, CustomerName, AccId, FAccId, CCId, \nPrjId, Expense ,Discount, SODesc, VerifierId, ApproverId, UserId , Committed \n";

                    // The page count wraps the whole grouped query: 31 rows with PageSize 10 gives
                    // 31 % 10 = 1, so 31 / 10 + 1 = 4 pages.
                    _strQuery = $"SELECT COALESCE(" +
                        $"(SELECT CASE COUNT(*) % {filterParams.PageSize} WHEN 0 THEN COUNT(*) / {filterParams.PageSize} ELSE COUNT(*) / {filterParams.PageSize} +1 END \n" +
                        $"FROM ({rawQuery} ) as total ), 0) AS [total_page]";

                    int total_page = ExecuteQueryFirstOrDefault<int>(ref dbConnection, _strQuery, ref errIndex, dateParams);

                    // IsAppSO only changes the ordering, newest SODate first when 1 and highest
                    // SONo first otherwise; the rows always come from __SalesOrder__.
                    _strQuery = $"{rawQuery} ORDER BY {((filterParams.IsAppSO == 1) ? "SODate" : "SONo")} DESC" +
                        $" OFFSET ({filterParams.PageNumber} - 1) * {filterParams.PageSize} ROWS FETCH NEXT {filterParams.PageSize} ROWS ONLY";

                    List<BookSalesOrder> items = ExecuteQuery<BookSalesOrder>(ref dbConnection, _strQuery, ref errIndex, dateParams);

                    // PageNumber is echoed back with the computed page count and the converted
                    // rows.
                    var pagination = new Pagination<BookSalesOrder>(filterParams.PageNumber, total_page, CodePageReflection<BookSalesOrder>.fromTadbir(_codepageService, items));

                    return (0, pagination);
                }
                catch (Exception e)
                {
                    ExceptionHandlerService.PublishError(e, _strQuery);

                    return (errIndex, null);
                }
            }
        }

        /// <summary>
        /// Creates a workflow activity for the given user after checking that user's add right on
        /// the activity form, without touching the sales database. Returns 26 with a message when
        /// the right is missing, ActivityCreateError when the data layer reports an error, and 0
        /// with a success message otherwise.
        /// </summary>
        public async Task<(int, string)> SendFormToCartable(WFActivityNewModel newActivity, int userId)
        {
            if (!SEC_GetRight((MinoTo.SubSystems)SubSystems.Workflow, (MinoTo.ACC_FORM)WorkflowForms.Activity, (MinoTo.AccessRightPos)(AccessRightPos.modAdd), userId))
            {
                return (26, "کاربر جاری فاقد دسترسی ایجاد کار است.");
            }

            var res = await _wSDataAccessLayer.CreateNewActivity(newActivity, userId);

            // A non-empty second item from CreateNewActivity is treated as an error message; null
            // or empty means success.
            if(!String.IsNullOrEmpty(res.Item2))
            {
                return ((int)EventLogErrors.ActivityCreateError, "خطا در ایجاد کار در کارتابل.");
            }

            return (0, "کار جدید در کارتابل با موفقیت ایجاد شد.");
        }
    }

}
