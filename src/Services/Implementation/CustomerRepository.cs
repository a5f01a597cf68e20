/*
 * Each public method hands a body to Run, which looks up the header's workspace, opens its company
 * database and turns an exception into the current _errIndex; the bodies share the _strQuery and
 * _errIndex fields, which every data-access call updates. Lists go through Page, which counts the
 * rows before fetching one ordered page. A device first downloads customers, links and brokers by
 * change date, then posts new customers: method 0 of CreateCustomer leaves a pending request that
 * AgainApproveRequest and DeletePostedCustomerInfo may act on while its status is 0. The device
 * then reads the answered requests through SyncPostedCustomersInfo and clears them with
 * UpdateRowsThatNeedSync. Credit, balance and bill figures all come from the document-line sums
 * that Turnover builds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using BaseServices.Enums;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using BaseServices.Util;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.Extensions.Configuration;

namespace BaseServices.Services.Implementation
{
    /// <summary>
    /// Customers of a workspace's company database for the mobile app: the lists a device
    /// downloads (__Customer__, __CustomerAndUser__, __Broker__, changes found through
    /// __Android__LogTrigger__), the customers a user requests and their approval
    /// (__Android__Customer__), a customer's money position (documents in __Article__ and
    /// __Transaction__, open orders in __SalesOrder__, cheques in __Check__) and the set-up a new
    /// customer needs (the dependent account of option OPT_CUSTOMER_AUTO_FACC, __CustomerGroup__).
    /// Methods answer (0, result) or (error code, null); an exception answers -1.
    /// </summary>
    public class CustomerRepository : SysDataAccessLayer, ICustomerContract
    {
        /// <summary>
        /// Codes a body answers in the first item of its tuple; 0 means success, and an exception
        /// answers _errIndex instead.
        /// </summary>
        public const int ERR_WORKSPACE = 1, ERR_NOT_FOUND = 2, ERR_EMPTY_NAME = 3, ERR_DUPLICATE = 4,
            ERR_NO_DEPENDENT_ACCOUNT = 5, ERR_DETAIL_ACC = 6, ERR_NOT_PENDING = 7, ERR_TOO_SOON = 8, ERR_INVALID_INPUT = 9;

        /// <summary>Rows per page of the lists a device downloads by date (pages count from 0).</summary>
        public const int SYNC_PAGE_SIZE = 100;

        /// <summary>
        /// Passed by ref to every data-access call and answered by Run's catch; Run resets it to -1
        /// before each body.
        /// </summary>
        private int _errIndex;
        /// <summary>
        /// Holds the last SQL text set, so that Run's catch can publish it with the exception; each
        /// query assigns it just before running.
        /// </summary>
        private string _strQuery;

        /// <summary>
        /// Passes every dependency on to SysDataAccessLayer; only the error index is set here.
        /// </summary>
        public CustomerRepository(IConfiguration configuration, ICodepageConvertor codepageConvertor,
            IImgDataAccessLayer imgDataAccessLayer = null, IEmailSender emailSender = null) :
            base(configuration, codepageConvertor, imgDataAccessLayer, emailSender)
        {
            // Matches the reset in Run, so an exception before any query runs answers -1.
            _errIndex = -1;
        }

        #region Helpers

        /// <summary>
        /// The connection lives only for this call, and the using disposes it on every return. A
        /// workspace id with no info answers ERR_WORKSPACE before anything is opened, so the
        /// null-input checks inside bodies only run for a valid workspace.
        /// </summary>
        private async Task<(int, object)> Run(APIHeader header, Func<IDbConnection, (int, object)> body)
        {
            // Reset per call, because the same instance may run several bodies one after another.
            _errIndex = -1;
            var ws = GetWorkspaceInfo(header.WSId, out _);
            if (ws == null)
                return (ERR_WORKSPACE, null);
            using var connection = GetConnection(ws);
            try
            {
                await connection.OpenAsync();
                return body(connection);
            }
            catch (Exception e)
            {
                // _strQuery is the query that was running, or the last one set, when the exception
                // came.
                ExceptionHandlerService.PublishError(e, _strQuery);
                return (_errIndex, null);
            }
        }

        /// <summary>
        /// Blank or null text gives null, which callers read as "no date bound"; any other text
        /// goes to DateUtil.String2Date.
        /// </summary>
        private static DateTime? Date(string value) => string.IsNullOrWhiteSpace(value) ? null : DateUtil.String2Date(value);

        /// <summary>
        /// One page of the rows <paramref name="from"/> selects. Pages count from 0 with
        /// <paramref name="zeroBased"/> (TotalPage is then the last page's index), else from 1.
        /// </summary>
        private Pagination<T> Page<T>(IDbConnection db, string select, string from, string orderBy, object param,
            int pageNumber, int pageSize, bool zeroBased)
        {
            // The count runs on the same FROM ... WHERE text and parameters as the page, so
            // TotalPage and the rows agree.
            _strQuery = "SELECT COUNT(*) " + from;
            int total = ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex, param);
            // A pageSize of 0 or less puts every row on one page; Math.Max keeps it at 1 or more
            // when there are no rows, so the FETCH NEXT clause and the division below stay valid.
            pageSize = pageSize <= 0 ? Math.Max(total, 1) : pageSize;
            // Ceiling division: 45 rows at 20 a page gives (45 + 19) / 20 = 3 pages; 0 rows still
            // gives 1 page.
            int pages = Math.Max(1, (total + pageSize - 1) / pageSize);
            // Both modes become a 0-based index: zero-based clamps negatives to 0, one-based
            // clamps to 1 and subtracts 1, so 0 and 1 both fetch the first page.
            int index = zeroBased ? Math.Max(pageNumber, 0) : Math.Max(pageNumber, 1) - 1;
            // Worked through: 1-based page 3 of size 20 gives OFFSET 40 ROWS FETCH NEXT 20, which
            // returns the last 5 of 45 rows. The ORDER BY is required by OFFSET/FETCH and keeps
            // pages stable between calls.
            _strQuery = $"SELECT {select} {from} ORDER BY {orderBy} OFFSET {index * pageSize} ROWS FETCH NEXT {pageSize} ROWS ONLY";
            var rows = CodePageReflection<T>.fromTadbir(_codepageService, ExecuteQuery<T>(ref db, _strQuery, ref _errIndex, param));
            // Zero-based answers carry the index and the last page index, so 250 rows at 100 a
            // page give TotalPage 2. One-based answers carry the page number and the page count,
            // here 3.
            return zeroBased ? new Pagination<T>(index, pages - 1, rows) : new Pagination<T>(index + 1, pages, rows);
        }

        /// <summary>
        /// The rows of <paramref name="table"/> (aliased x, keyed by <paramref name="key"/>) that
        /// __Android__LogTrigger__ logs as changed between sDate and eDate (now when empty); every
        /// row when sDate is empty.
        /// </summary>
        private static string ChangedBetween(string table, string key, string sDate) =>
            string.IsNullOrWhiteSpace(sDate) ? "" :
            $" AND EXISTS (SELECT 1 FROM __Android__LogTrigger__ l WHERE l.TableName = '{table}' AND l.LKey1 = x.{key}" +
            " AND l.FPId = x.FPId AND l.LastModify >= @sDate AND l.LastModify <= @eDate)";

        /// <summary>
        /// A missing sDate becomes DateTime.MinValue and a missing eDate becomes now.
        /// ChangedBetween drops the log filter when sDate is blank, so MinValue is only a harmless
        /// bound there.
        /// </summary>
        private static object DateParams(APIHeader header, string sDate, string eDate) =>
            new { fpId = header.FPId, sDate = Date(sDate) ?? DateTime.MinValue, eDate = Date(eDate) ?? DateTime.Now };

        /// <summary>Debit, credit and balance of the document lines on a vector up to a date (all when null).</summary>
        private (double debit, double credit) Turnover(IDbConnection db, int fpId, string accId, int fAccId, int ccId, int prjId,
            DateTime? before, DateTime? upTo)
        {
            // Sums document lines joined to their document header in the same period. A ccId or
            // prjId of 0 matches any cost center or project. before is strict (TDate < before) and
            // upTo inclusive (TDate <= upTo), and each is added only when given. COALESCE makes an
            // empty set sum to 0 rather than null.
            _strQuery = "SELECT COALESCE(SUM(a.Debit), 0) AS Debit, COALESCE(SUM(a.Credit), 0) AS Credit FROM __Article__ a " +
                        "INNER JOIN __Transaction__ t ON t.Id = a.TransId AND t.FPId = a.FPId " +
                        "WHERE a.FPId = @fpId AND a.AccountId = @accId AND a.FAccId = @fAccId " +
                        "AND (@ccId = 0 OR a.CostCenter = @ccId) AND (@prjId = 0 OR a.Project = @prjId) " +
                        (before.HasValue ? "AND t.TDate < @before " : "") + (upTo.HasValue ? "AND t.TDate <= @upTo " : "");
            // A null accId is sent as an empty string, which matches no real account, so the sums
            // come back as 0.
            var row = ExecuteQueryFirst<Sums>(ref db, _strQuery, ref _errIndex,
                new { fpId, accId = accId ?? "", fAccId, ccId, prjId, before, upTo });
            return (row.Debit, row.Credit);
        }

        /// <summary>
        /// Receives the two sums; the query aliases them Debit and Credit to match these
        /// properties.
        /// </summary>
        private class Sums
        {
            public double Debit { get; set; }
            public double Credit { get; set; }
        }

        /// <summary>
        /// Looks the customer up by id within the period only, and converts the row's text with
        /// fromTadbir.
        /// </summary>
        private Customer FindCustomer(IDbConnection db, int id, int fpId)
        {
            _strQuery = "SELECT * FROM __Customer__ WHERE Id = @id AND FPId = @fpId";
            return CodePageReflection<Customer>.fromTadbir(_codepageService,
                ExecuteQueryFirstOrDefault<Customer>(ref db, _strQuery, ref _errIndex, new { id, fpId }));
        }

        /// <summary>The account FullId option OPT_CUSTOMER_AUTO_FACC names for new customers, when it exists.</summary>
        private string DependentAccount(IDbConnection db, APIHeader header)
        {
            // The option is read for the workspace, with "" as its default; the account it names
            // is then checked to exist in the header's period.
            string fullId = GetOption(header.WSId, 0, LanlafenOption.OPT_CUSTOMER_AUTO_FACC, "");
            if (string.IsNullOrWhiteSpace(fullId))
                return null;
            // An option naming an account missing from this period answers null, the same as an
            // unset option, so callers see one "no dependent account" case.
            _strQuery = "SELECT COUNT(*) FROM __Account__ WHERE FullId = @fullId AND FPId = @fpId";
            return ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex, new { fullId, fpId = header.FPId }) > 0 ? fullId : null;
        }

        /// <summary>
        /// One column list shared by the read-back in CreateCustomer, the paged and sync lists and
        /// FindPending, so every PostedCustomerInfo is filled alike. Check is bracketed because
        /// CHECK is a reserved word in SQL Server.
        /// </summary>
        private const string PostedColumns =
            "Id, Name, SubscriptionNo, UserId, FPId, Status, [Check], NumberOfRequest, PostDate, CheckDate, " +
            "RequestOfCheck, LatestTimeForRequestOfCheck, NeedSync";

        #endregion

        #region Lists for the device

        /// <summary>
        /// Active customers of the period whose code, name, subscription number or phone holds the
        /// search text; with donotShowOtherCustomers, only those __CustomerAndUser__ gives the user
        /// (an administrator sees all). Pages count from 1.
        /// </summary>
        public Task<(int errorCode, object result)> GetCustomerPagination(APIHeader header, int pageNumber = 1, int pageSize = 50,
            SelectCustomerFilter searchCustomerFilter = null) =>
            Run(header, db =>
            {
                // A null filter object or a null searchFilter is treated as an empty search.
                string search = (searchCustomerFilter?.searchFilter ?? "").Trim();
                // The own-customers limit applies only when the flag is explicitly true and the
                // user is not an administrator.
                bool own = searchCustomerFilter?.donotShowOtherCustomers == true && !IsAdmin(header.UserId);
                // An empty search adds no text condition. The id is cast to text so that a partial
                // code can match it with LIKE, and the @name pattern is tried against name,
                // subscription number, phone and mobile.
                string from = "FROM __Customer__ x WHERE x.FPId = @fpId AND x.Active = 1" +
                              (search == "" ? "" : " AND (CAST(x.Id AS varchar(20)) LIKE @code OR x.Name LIKE @name OR x.SubscriptionNo LIKE @name OR x.PhoneNo LIKE @name OR x.MobileNo LIKE @name)") +
                              (own ? " AND x.Id IN (SELECT CustomerId FROM __CustomerAndUser__ WHERE UserId = @userId AND FPId = @fpId)" : "");
                // code goes through latinizeNumbers and name through toLanlafen; both are wrapped
                // in % for a contains match, and both are passed even when the search is empty and
                // unused.
                var param = new
                {
                    fpId = header.FPId, userId = header.UserId,
                    code = "%" + _codepageService.latinizeNumbers(search) + "%",
                    name = "%" + _codepageService.toLanlafen(search) + "%",
                };
                // Ordered by id and counted from page 1.
                return (0, Page<Customer>(db, "x.*", from, "x.Id", param, pageNumber, pageSize, false));
            });

        /// <summary>
        /// The device's download overload: pages count from 0 at SYNC_PAGE_SIZE rows. Without sDate
        /// every customer of the period, active or not, comes back; with it, only those logged as
        /// changed in the range.
        /// </summary>
        public Task<(int, object)> GetCustomerPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0) =>
            Run(header, db => (0, Page<Customer>(db, "x.*", "FROM __Customer__ x WHERE x.FPId = @fpId" + ChangedBetween("__Customer__", "Id", sDate),
                "x.Id", DateParams(header, sDate, eDate), pageNumber, SYNC_PAGE_SIZE, true)));

        /// <summary>
        /// The link table has no single id, so changes are found by CustomerId and pages are
        /// ordered by both key columns to stay stable.
        /// </summary>
        public Task<(int, object)> GetCustomerAndUserPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0) =>
            Run(header, db => (0, Page<CustomerAndUser>(db, "x.*", "FROM __CustomerAndUser__ x WHERE x.FPId = @fpId" + ChangedBetween("__CustomerAndUser__", "CustomerId", sDate),
                "x.CustomerId, x.UserId", DateParams(header, sDate, eDate), pageNumber, SYNC_PAGE_SIZE, true)));

        /// <summary>
        /// Same paging and change filter as the customer download, over __Broker__.
        /// </summary>
        public Task<(int, object)> GetBrokerPagination(APIHeader header, string sDate = null, string eDate = null, int pageNumber = 0) =>
            Run(header, db => (0, Page<Broker>(db, "x.*", "FROM __Broker__ x WHERE x.FPId = @fpId" + ChangedBetween("__Broker__", "Id", sDate),
                "x.Id", DateParams(header, sDate, eDate), pageNumber, SYNC_PAGE_SIZE, true)));

        #endregion

        #region New customers and their approval

        /// <summary>
        /// A customer with no name is refused (ERR_EMPTY_NAME), and so is one whose name a customer
        /// of the period or a pending request already has (ERR_DUPLICATE). method 0 posts a request
        /// (__Android__Customer__, status NO_ACTIVED_NO_DELETED) that the office approves and
        /// answers it; method 1 adds the customer at once, on the dependent account
        /// (OPT_CUSTOMER_AUTO_FACC) with the detail account faccId, or with a new detail account
        /// named as the customer when faccId is 0, and answers a CustomerCreatedInfo.
        /// </summary>
        public Task<(int, object)> CreateCustomer(APIHeader header, Customer customer, int method = 0, int faccId = 0) =>
            Run(header, db =>
            {
                // Checked before anything else, so a null customer never reaches the conversion or
                // the duplicate query.
                if (customer == null || string.IsNullOrWhiteSpace(customer.Name))
                    return (ERR_EMPTY_NAME, null);
                // Trimmed before the duplicate check, so a name padded with spaces matches the
                // stored one and is stored without the padding.
                customer.Name = customer.Name.Trim();
                // The period always comes from the header, whatever the client sent; the duplicate
                // query and both inserts use it through @FPId.
                customer.FPId = header.FPId;
                // Converts the customer's text with toTadbir before it is compared and inserted;
                // the answer for method 1 converts back with fromTadbir.
                CodePageReflection<Customer>.toTadbir(_codepageService, customer);
                // Counts customers with the same name, plus pending requests (Status 0) with it; a
                // sum above 0 refuses the new one. Requests of other statuses do not block the
                // name.
                _strQuery = "SELECT (SELECT COUNT(*) FROM __Customer__ WHERE Name = @Name AND FPId = @FPId) + " +
                            "(SELECT COUNT(*) FROM __Android__Customer__ WHERE Name = @Name AND FPId = @FPId AND Status = 0)";
                if (ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex, customer) > 0)
                    return (ERR_DUPLICATE, null);

                // Only method 1 (any value but 0) needs the dependent account. It is checked
                // before the transaction starts, so a missing one writes nothing.
                string accId = method == 0 ? null : DependentAccount(db, header);
                if (method != 0 && accId == null)
                    return (ERR_NO_DEPENDENT_ACCOUNT, null);
                // Every write below goes through tx. An exception leaves it uncommitted, and
                // disposing it at the end of the lambda rolls the writes back.
                using var tx = db.BeginTransaction();
                if (method == 0)
                {
                    // The request id is taken with no period filter, so request ids run across
                    // periods.
                    customer.Id = GetNextId(ref db, "__Android__Customer__", "Id", null, ref _errIndex, null, tx);
                    // A new request is written with Status 0 (pending), Check 0, NumberOfRequest
                    // 1, RequestOfCheck 1, NeedSync 0 and CustomerId 0; PostDate and
                    // LatestTimeForRequestOfCheck both get the same @now.
                    _strQuery = "INSERT INTO __Android__Customer__ (Id, FPId, UserId, Name, SubscriptionNo, Credit, Discount1, Discount2, PhoneNo, MobileNo, FaxNo, " +
                                "EcCode, Address, Email, CDesc, GroupId, GroupName, Province, City, Zone, [Type], Active, AccId, FAccId, CCId, PrjId, " +
                                "Status, [Check], NumberOfRequest, PostDate, RequestOfCheck, LatestTimeForRequestOfCheck, NeedSync, CustomerId) " +
                                "VALUES (@Id, @FPId, @UserId, @Name, @SubscriptionNo, @Credit, @Discount1, @Discount2, @PhoneNo, @MobileNo, @FaxNo, " +
                                "@EcCode, @Address, @Email, @CDesc, @GroupId, @GroupName, @Province, @City, @Zone, @Type, @Active, @AccId, @FAccId, @CCId, @PrjId, " +
                                "0, 0, 1, @now, 1, @now, 0, 0)";
                    // The customer's properties feed the named parameters; UserId and now are
                    // added from the header and the clock.
                    var p = new Dapper.DynamicParameters(customer);
                    p.Add("UserId", header.UserId);
                    p.Add("now", DateTime.Now);
                    Execute(ref db, _strQuery, ref _errIndex, p, tx);
                    // Committed before the read-back, so the SELECT below sees the row outside the
                    // transaction.
                    tx.Commit();
                    _strQuery = $"SELECT {PostedColumns} FROM __Android__Customer__ WHERE Id = @Id";
                    return (0, CodePageReflection<PostedCustomerInfo>.fromTadbir(_codepageService,
                        ExecuteQueryFirst<PostedCustomerInfo>(ref db, _strQuery, ref _errIndex, new { customer.Id })));
                }

                // The customer's detail account is an existing one when faccId is above 0, and a
                // new one named like the customer when faccId is 0 or less.
                DetailAcc detailAcc;
                if (faccId > 0)
                {
                    _strQuery = "SELECT * FROM __DetailAcc__ WHERE Id = @faccId AND FPId = @fpId";
                    // The lookup runs inside tx. Nothing has been written yet when it misses, so
                    // answering ERR_DETAIL_ACC loses no work.
                    detailAcc = ExecuteQueryFirstOrDefault<DetailAcc>(ref db, _strQuery, ref _errIndex, new { faccId, fpId = header.FPId }, tx);
                    if (detailAcc == null)
                        return (ERR_DETAIL_ACC, null);
                }
                else
                {
                    detailAcc = new DetailAcc { Name = customer.Name, FPId = header.FPId };
                    // The next id is taken within the period (FPId = @FPId, read from detailAcc),
                    // then inserted with the customer's converted name.
                    detailAcc.Id = GetNextId(ref db, "__DetailAcc__", "Id", "FPId = @FPId", ref _errIndex, detailAcc, tx);
                    _strQuery = "INSERT INTO __DetailAcc__ (Id, FPId, Name) VALUES (@Id, @FPId, @Name)";
                    Execute(ref db, _strQuery, ref _errIndex, detailAcc, tx);
                }
                // Holds only a relation inserted here; it stays empty when the account already had
                // this detail account, and is answered so that the device can add the new relation
                // locally.
                var accVsDetails = new List<AccVsDetail>();
                _strQuery = "SELECT COUNT(*) FROM __AccVsDetail__ WHERE FullId = @FullId AND FAccId = @FAccId AND FPId = @FPId";
                var relation = new AccVsDetail { FullId = accId, FAccId = detailAcc.Id, FPId = header.FPId };
                // The relation is inserted only when missing. This keeps one row per account,
                // detail account and period, even when an existing detail account is reused.
                if (ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex, relation, tx) == 0)
                {
                    _strQuery = "INSERT INTO __AccVsDetail__ (FullId, FAccId, FPId) VALUES (@FullId, @FAccId, @FPId)";
                    Execute(ref db, _strQuery, ref _errIndex, relation, tx);
                    accVsDetails.Add(relation);
                }
                // Taken after the detail account and relation inserts, inside the same
                // transaction, and numbered within the period.
                customer.Id = GetNextId(ref db, "__Customer__", "Id", "FPId = @FPId", ref _errIndex, customer, tx);
                // AccId, FAccId and Active are always overwritten here; CCId, PrjId and the other
                // fields keep what the client sent.
                customer.AccId = accId;
                customer.FAccId = detailAcc.Id;
                customer.Active = 1;
                _strQuery = "INSERT INTO __Customer__ (Id, FPId, Name, SubscriptionNo, Credit, Discount1, Discount2, PhoneNo, MobileNo, FaxNo, " +
                            "EcCode, Address, Email, CDesc, GroupId, GroupName, Province, City, Zone, [Type], Active, AccId, FAccId, CCId, PrjId) " +
                            "VALUES (@Id, @FPId, @Name, @SubscriptionNo, @Credit, @Discount1, @Discount2, @PhoneNo, @MobileNo, @FaxNo, " +
                            "@EcCode, @Address, @Email, @CDesc, @GroupId, @GroupName, @Province, @City, @Zone, @Type, @Active, @AccId, @FAccId, @CCId, @PrjId)";
                Execute(ref db, _strQuery, ref _errIndex, customer, tx);
                // Linking the customer to the user who created it lets the own-customers limit of
                // GetCustomerPagination show it to that user.
                _strQuery = "INSERT INTO __CustomerAndUser__ (CustomerId, UserId, FPId) VALUES (@CustomerId, @UserId, @FPId)";
                Execute(ref db, _strQuery, ref _errIndex, new { CustomerId = customer.Id, header.UserId, customer.FPId }, tx);
                tx.Commit();

                // Read after the commit only to build the answer; DependentAccount already checked
                // that the account exists in the period.
                _strQuery = "SELECT * FROM __Account__ WHERE FullId = @accId AND FPId = @fpId";
                var account = ExecuteQueryFirst<Account>(ref db, _strQuery, ref _errIndex, new { accId, fpId = header.FPId });
                return (0, new CustomerCreatedInfo(CodePageReflection<Customer>.fromTadbir(_codepageService, customer),
                    CodePageReflection<Account>.fromTadbir(_codepageService, account),
                    CodePageReflection<DetailAcc>.fromTadbir(_codepageService, detailAcc), accVsDetails));
            });

        /// <summary>How many requests the user has posted in the period and not deleted.</summary>
        public Task<(int, object)> GetCountOfPostedCustomersInfo(APIHeader header) =>
            Run(header, db =>
            {
                // Requests of every status except DELETED are counted: pending, approved and
                // rejected alike.
                _strQuery = "SELECT COUNT(*) FROM __Android__Customer__ WHERE UserId = @UserId AND FPId = @FPId AND Status <> @deleted";
                return (0, ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex,
                    new { header.UserId, header.FPId, deleted = (int)PostedCustomerStatus.DELETED }));
            });

        /// <summary>
        /// The user's requests of the period, a page at a time (from 1): Filter -1 all, else the
        /// status (PostedCustomerStatus); Sort 0 by post date, 1 by name, 2 by id; IsAsc the way.
        /// </summary>
        public async Task<Either<int, Pagination<PostedCustomerInfo>>> GetPostedCustomersInfo(APIHeader header, LoadCustomerFilter loadCustomerFilter)
        {
            // Checked before Run, so a null filter answers ERR_INVALID_INPUT even when the
            // workspace is unknown.
            if (loadCustomerFilter == null)
                return Either<int, Pagination<PostedCustomerInfo>>.Left(ERR_INVALID_INPUT);
            var (code, result) = await Run(header, db =>
            {
                // A Filter below 0 adds no status condition. @Filter is still passed, and SQL only
                // reads it when the condition is present.
                string from = "FROM __Android__Customer__ x WHERE x.UserId = @UserId AND x.FPId = @FPId" +
                              (loadCustomerFilter.Filter >= 0 ? " AND x.Status = @Filter" : "");
                // Sort 1, descending gives "x.Name DESC, x.Id". The trailing id breaks ties
                // between equal names or dates, so a row never moves across pages.
                string order = (loadCustomerFilter.Sort switch { 1 => "x.Name", 2 => "x.Id", _ => "x.PostDate" }) +
                               (loadCustomerFilter.IsAsc ? " ASC" : " DESC") + ", x.Id";
                return (0, Page<PostedCustomerInfo>(db, PostedColumns, from, order,
                    new { header.UserId, header.FPId, loadCustomerFilter.Filter }, loadCustomerFilter.PageNumber, loadCustomerFilter.PageSize, false));
            });
            // Unwraps Run's tuple: a 0 code carries the Pagination, and any other code becomes the
            // Left value.
            return code == 0
                ? Either<int, Pagination<PostedCustomerInfo>>.Right((Pagination<PostedCustomerInfo>)result)
                : Either<int, Pagination<PostedCustomerInfo>>.Left(code);
        }

        /// <summary>The user's requests that the office has answered since the device last synchronised (NeedSync = 1).</summary>
        public Task<(int, object)> SyncPostedCustomersInfo(APIHeader header) =>
            Run(header, db =>
            {
                // NeedSync = 1 rows are those the office has answered since the device last
                // cleared them. Ordering by id keeps the list stable for the device.
                _strQuery = $"SELECT {PostedColumns} FROM __Android__Customer__ WHERE UserId = @UserId AND FPId = @FPId AND NeedSync = 1 ORDER BY Id";
                return (0, CodePageReflection<PostedCustomerInfo>.fromTadbir(_codepageService,
                    ExecuteQuery<PostedCustomerInfo>(ref db, _strQuery, ref _errIndex, new { header.UserId, header.FPId })));
            });

        /// <summary>Marks the user's requests of the given status as synchronised; answers how many.</summary>
        public Task<(int, object)> UpdateRowsThatNeedSync(APIHeader header, int status = (int)PostedCustomerStatus.ACTIVED) =>
            Run(header, db =>
            {
                // Only rows still flagged and of the given status are cleared (ACTIVED by
                // default), so the device clears each status it has stored; the answer is what
                // Execute returns for the update.
                _strQuery = "UPDATE __Android__Customer__ SET NeedSync = 0 WHERE UserId = @UserId AND FPId = @FPId AND NeedSync = 1 AND Status = @status";
                return (0, Execute(ref db, _strQuery, ref _errIndex, new { header.UserId, header.FPId, status }));
            });

        /// <summary>The user's pending request (status NO_ACTIVED_NO_DELETED) with the given id, or null.</summary>
        private PostedCustomerInfo FindPending(IDbConnection db, APIHeader header, PostedCustomerInfo posted)
        {
            // Only a pending request (Status 0) of this user and period is found, so another
            // user's id or an answered request gives null.
            _strQuery = $"SELECT {PostedColumns} FROM __Android__Customer__ WHERE Id = @Id AND UserId = @UserId AND FPId = @FPId AND Status = 0";
            return ExecuteQueryFirstOrDefault<PostedCustomerInfo>(ref db, _strQuery, ref _errIndex,
                new { posted.Id, header.UserId, header.FPId });
        }

        /// <summary>
        /// Asks the office again to approve a pending request: refused when it is not the user's
        /// pending request (ERR_NOT_PENDING) or when the last ask is more recent than the minutes of
        /// option OPT_APP_APPROVE_REQ_PERIODIC_TIME (ERR_TOO_SOON). Answers the number of asks.
        /// </summary>
        public async Task<Either<int, int>> AgainApproveRequest(APIHeader header, PostedCustomerInfo postedCustomerInfo = null)
        {
            if (postedCustomerInfo == null)
                return Either<int, int>.Left(ERR_INVALID_INPUT);
            // Read once, before Run. A missing or unparsable option leaves minutes at 0, and 0 or
            // less turns the waiting check off.
            int.TryParse(GetOption(header.WSId, 0, LanlafenOption.OPT_APP_APPROVE_REQ_PERIODIC_TIME, "0"), out int minutes);
            var (code, result) = await Run(header, db =>
            {
                var posted = FindPending(db, header, postedCustomerInfo);
                if (posted == null)
                    return (ERR_NOT_PENDING, null);
                // The stored time is parsed with Date; a blank one gives null and skips the
                // waiting check.
                var last = Date(posted.LatestTimeForRequestOfCheck);
                // With 30 minutes and a last ask at 10:00, a call at 10:20 sees 10:30 > 10:20 and
                // answers ERR_TOO_SOON, while a call at 10:31 goes through.
                if (minutes > 0 && last.HasValue && last.Value.AddMinutes(minutes) > DateTime.Now)
                    return (ERR_TOO_SOON, null);
                // Raises the ask count, sets RequestOfCheck again and stamps the new ask time that
                // the next call is measured against.
                _strQuery = "UPDATE __Android__Customer__ SET NumberOfRequest = NumberOfRequest + 1, RequestOfCheck = 1, " +
                            "LatestTimeForRequestOfCheck = @now WHERE Id = @Id AND FPId = @FPId";
                Execute(ref db, _strQuery, ref _errIndex, new { posted.Id, header.FPId, now = DateTime.Now });
                // Answers the count FindPending read plus the ask just added.
                return (0, posted.NumberOfRequest + 1);
            });
            // Unwraps Run's tuple into Either: the new count on success, or the error code.
            return code == 0 ? Either<int, int>.Right((int)result) : Either<int, int>.Left(code);
        }

        /// <summary>Deletes (status DELETED) the user's pending request; ERR_NOT_PENDING otherwise.</summary>
        public Task<(int, object)> DeletePostedCustomerInfo(APIHeader header, PostedCustomerInfo postedCustomerInfo = null) =>
            Run(header, db =>
            {
                // Checked inside Run, so an unknown workspace answers ERR_WORKSPACE before a null
                // request is noticed.
                if (postedCustomerInfo == null)
                    return (ERR_INVALID_INPUT, null);
                // Only a pending request of this user may be deleted; the update itself filters by
                // id and period alone.
                if (FindPending(db, header, postedCustomerInfo) == null)
                    return (ERR_NOT_PENDING, null);
                // The row is kept and only its status is set to DELETED, which drops it from the
                // count and, with a status filter, from the lists; the answer is whether a row
                // changed.
                _strQuery = "UPDATE __Android__Customer__ SET Status = @deleted WHERE Id = @Id AND FPId = @FPId";
                return (0, Execute(ref db, _strQuery, ref _errIndex,
                    new { postedCustomerInfo.Id, header.FPId, deleted = (int)PostedCustomerStatus.DELETED }) > 0);
            });

        #endregion

        #region Money position

        /// <summary>
        /// The customer's credit left: its Credit less the balance of its vector up to the date and
        /// less its open (uncommitted) sales orders of the period.
        /// </summary>
        public Task<(int, object)> CustomerCredit(APIHeader header, CustomerCredit customerCredit = null) =>
            Run(header, db =>
            {
                // A null input answers ERR_INVALID_INPUT only after the workspace has been found.
                if (customerCredit == null)
                    return (ERR_INVALID_INPUT, null);
                // Only the customer's Credit is taken from its row; the vector summed below is the
                // one in customerCredit.
                var customer = FindCustomer(db, customerCredit.CustomerId, header.FPId);
                if (customer == null)
                    return (ERR_NOT_FOUND, null);
                // No lower bound, and an upper bound only when Date parses to a date, so an empty
                // Date sums every line of the period on the vector.
                var (debit, credit) = Turnover(db, header.FPId, customerCredit.AccId, customerCredit.FAccId, customerCredit.CCId,
                    customerCredit.PrjId, null, Date(customerCredit.Date));
                // Sums Total - Discount + Expense of the customer's uncommitted orders in the
                // period; with none, COALESCE gives 0.
                _strQuery = "SELECT COALESCE(SUM(Total - Discount + Expense), 0) FROM __SalesOrder__ WHERE CustomerId = @CustomerId AND FPId = @fpId AND [Committed] = 0";
                double openOrders = ExecuteQueryFirst<double>(ref db, _strQuery, ref _errIndex, new { customerCredit.CustomerId, fpId = header.FPId });
                // Example: Credit 1000, debit 700 and credit 200 give a balance of 500; open
                // orders of 300 then leave Remaining 1000 - 500 - 300 = 200.
                double balance = debit - credit;
                return (0, new { customer.Credit, Balance = balance, OpenOrders = openOrders, Remaining = customer.Credit - balance - openOrders });
            });

        /// <summary>Debit, credit and balance of the vector's document lines up to the date.</summary>
        public Task<(int, object)> ACCVectorBalance(APIHeader header, CustomerCredit customerCredit = null) =>
            Run(header, db =>
            {
                // An account is required here, while the detail account, cost center and project
                // default to 0 (any cost center or project).
                if (customerCredit == null || string.IsNullOrEmpty(customerCredit.AccId))
                    return (ERR_INVALID_INPUT, null);
                var (debit, credit) = Turnover(db, header.FPId, customerCredit.AccId, customerCredit.FAccId, customerCredit.CCId,
                    customerCredit.PrjId, null, Date(customerCredit.Date));
                return (0, new { Debit = debit, Credit = credit, Balance = debit - credit });
            });

        private class BillRow
        {
            public int ArticleId { get; set; }
            public DateTime TDate { get; set; }
            public int SanadNo { get; set; }
            public string TDesc { get; set; }
            public string ADesc { get; set; }
            public double Debit { get; set; }
            public double Credit { get; set; }
        }

        /// <summary>
        /// The vector's document lines between StartDate and EndDate (of the period FPId, the
        /// header's when 0), in date order, each with the running balance from the lines before.
        /// </summary>
        public Task<(int, object)> CustomerBill(APIHeader header, CustomerBillParams customerBillParams = null) =>
            Run(header, db =>
            {
                // AccId is required; the other vector parts go into the query as given.
                var p = customerBillParams;
                if (p == null || string.IsNullOrEmpty(p.AccId))
                    return (ERR_INVALID_INPUT, null);
                // The period comes from the input when it is above 0, else from the header, and is
                // also stamped on every bill line.
                int fpId = p.FPId > 0 ? p.FPId : header.FPId;
                DateTime? start = Date(p.StartDate), end = Date(p.EndDate);
                double balance = 0;
                // The opening balance is the sum of the lines strictly before the start date.
                // Without a start the bill begins at 0 and lists every line from the first.
                if (start.HasValue)
                {
                    var (d, c) = Turnover(db, fpId, p.AccId, p.FAccId, p.CCId, p.PrjId, start, null);
                    balance = d - c;
                }
                // The same line filter as Turnover, bounded by start and end when given, ordered
                // by date, document number and line id, so the running balance follows a fixed
                // order.
                _strQuery = "SELECT a.Id AS ArticleId, t.TDate, t.SanadNo, t.TDesc, a.ADesc, a.Debit, a.Credit FROM __Article__ a " +
                            "INNER JOIN __Transaction__ t ON t.Id = a.TransId AND t.FPId = a.FPId " +
                            "WHERE a.FPId = @fpId AND a.AccountId = @AccId AND a.FAccId = @FAccId " +
                            "AND (@CCId = 0 OR a.CostCenter = @CCId) AND (@PrjId = 0 OR a.Project = @PrjId) " +
                            (start.HasValue ? "AND t.TDate >= @start " : "") + (end.HasValue ? "AND t.TDate <= @end " : "") +
                            "ORDER BY t.TDate, t.SanadNo, a.Id";
                var rows = ExecuteQuery<BillRow>(ref db, _strQuery, ref _errIndex, new { fpId, p.AccId, p.FAccId, p.CCId, p.PrjId, start, end });
                var bill = new List<CustomerBill>(rows.Count);
                foreach (var r in rows)
                {
                    // Example: an opening balance of 300, then a line with debit 100 gives 400,
                    // then a line with credit 150 gives 250.
                    balance += r.Debit - r.Credit;
                    bill.Add(new CustomerBill
                    {
                        Row = bill.Count + 1, Date = r.TDate.ToString(DateUtil.DATE_TIME_FORMATING),
                        Desc = _codepageService.fromLanlafen(string.IsNullOrEmpty(r.ADesc) ? r.TDesc : r.ADesc),
                        Debit = r.Debit, Credit = r.Credit, Balance = balance, SanadNo = r.SanadNo, ArticleId = r.ArticleId, FPId = fpId,
                    });
                }
                return (0, bill);
            });

        private class ChequeRow
        {
            public string AccId { get; set; }
            public int FAccId { get; set; }
            public string AccName { get; set; }
            public string FAccName { get; set; }
            public double Amount { get; set; }
            public int Status { get; set; }
        }

        /// <summary>
        /// Received cheques (CType > 0) due between the dates, totalled for each account and detail
        /// account (those given, when given) by status: 0 not collected, 1 in collection,
        /// 2 collected, 3 bounced, 4 bounced and paid in cash, 5 transferred, 6 paid in cash; each
        /// with its percent of the total. Guarantee cheques (IsTazmin) only with IncludeTazmin.
        /// </summary>
        public Task<(int, object)> GetChequeStatus(APIHeader header, string sDate = null, string eDate = null,
            int IncludeTazmin = 0, string AccId = null, int FAccId = 0) =>
            Run(header, db =>
            {
                // Only cheques with CType above 0 are read. Guarantee cheques are left out unless
                // IncludeTazmin is non-zero, an empty AccId or a FAccId of 0 matches all, and each
                // due-date bound is added only when its text parses to a date.
                _strQuery = "SELECT c.AccId, c.FAccId, a.Name AS AccName, d.Name AS FAccName, c.Amount, c.Status FROM __Check__ c " +
                            "LEFT JOIN __Account__ a ON a.FullId = c.AccId AND a.FPId = c.FPId " +
                            "LEFT JOIN __DetailAcc__ d ON d.Id = c.FAccId AND d.FPId = c.FPId " +
                            "WHERE c.FPId = @fpId AND c.CType > 0 AND (@tazmin = 1 OR c.IsTazmin = 0) " +
                            "AND (@accId = '' OR c.AccId = @accId) AND (@fAccId = 0 OR c.FAccId = @fAccId) " +
                            (Date(sDate).HasValue ? "AND c.DueDate >= @sDate " : "") + (Date(eDate).HasValue ? "AND c.DueDate <= @eDate " : "") +
                            "ORDER BY c.AccId, c.FAccId";
                var rows = ExecuteQuery<ChequeRow>(ref db, _strQuery, ref _errIndex, new
                {
                    fpId = header.FPId, tazmin = IncludeTazmin != 0 ? 1 : 0, accId = AccId ?? "", fAccId = FAccId,
                    sDate = Date(sDate), eDate = Date(eDate),
                });
                // One ChequeStatus per (AccId, FAccId) pair present in the rows; accounts without
                // cheques do not appear.
                var result = rows.GroupBy(r => (r.AccId, r.FAccId)).Select(g =>
                {
                    // Sums one status in the group; a status outside 0 to 6 counts in KolCheck and
                    // CheckCount but in no column.
                    double Sum(int status) => g.Where(r => r.Status == status).Sum(r => r.Amount);
                    double all = g.Sum(r => r.Amount);
                    // A zero total gives 0 rather than a division by zero. With a total of 400,
                    // 100 collected is 25 percent.
                    float Percent(double part) => all == 0 ? 0 : (float)(part * 100 / all);
                    var s = new ChequeStatus
                    {
                        AccFullId = int.TryParse(g.Key.AccId, out int n) ? n : 0, AccId = g.Key.AccId, AccName = g.First().AccName,
                        FAccCode = g.Key.FAccId.ToString(), FAccName = g.First().FAccName, CheckCount = g.Count(), KolCheck = all,
                        NotVosoul = Sum(0), DarJaryan = Sum(1), Vosoul = Sum(2), Bargashti = Sum(3), BargashtiNaghd = Sum(4),
                        Vagozari = Sum(5), Naghd = Sum(6), FPId = header.FPId,
                    };
                    s.DarsadNotVosoul = Percent(s.NotVosoul); s.DarsadDarJaryan = Percent(s.DarJaryan);
                    s.DarsadVosoul = Percent(s.Vosoul); s.DarsadBargashti = Percent(s.Bargashti);
                    s.DarsadBargashtiNaghd = Percent(s.BargashtiNaghd); s.DarsadVagozari = Percent(s.Vagozari);
                    s.DarsadNaghd = Percent(s.Naghd);
                    return s;
                }).ToList();
                return (0, CodePageReflection<ChequeStatus>.fromTadbir(_codepageService, result));
            });

        /// <summary>
        /// Checks each customer's vector as AccountingRepository.controlAccModes does: answers
        /// {CustomerId, Code} for each, Code 0 when the vector may be used, else its error.
        /// </summary>
        public Task<(int, object)> CheckACCVectorOfCustomers(APIHeader header, List<Customer> customerList = null) =>
            Run(header, db =>
            {
                // The list is checked inside Run, so the workspace must exist first.
                if (customerList == null)
                    return (ERR_INVALID_INPUT, null);
                // controlAccModes runs on this body's open connection db; only the error code
                // (Item1) of each result is kept.
                var accounting = new AccountingRepository(_configService, _codepageService);
                return (0, customerList.Select(c => new
                {
                    CustomerId = c.Id,
                    Code = accounting.controlAccModes(db, header, c.AccId, c.FAccId, c.CCId, c.PrjId).Item1,
                }).ToList());
            });

        #endregion

        #region Set-up data and location

        /// <summary>
        /// True when the option names an account that exists in the period.
        /// </summary>
        public Task<(int, object)> IsExistDependentAccount(APIHeader header) =>
            Run(header, db => (0, DependentAccount(db, header) != null));

        private const string CostFAccFrom =
            "FROM __DetailAcc__ d WHERE d.FPId = @fpId AND EXISTS (SELECT 1 FROM __AccVsDetail__ r WHERE r.FAccId = d.Id AND r.FullId = @accId AND r.FPId = d.FPId)";

        /// <summary>How many detail accounts go with the dependent account (0 when there is none).</summary>
        public Task<(int, object)> CountOfCostFAccs(APIHeader header) =>
            Run(header, db =>
            {
                // Without a dependent account, the count answers success with 0 instead of an
                // error, unlike GetCostFAccList.
                string accId = DependentAccount(db, header);
                if (accId == null)
                    return (0, 0);
                _strQuery = "SELECT COUNT(*) " + CostFAccFrom;
                return (0, ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex, new { fpId = header.FPId, accId }));
            });

        /// <summary>The detail accounts that go with the dependent account, a new customer may take one.</summary>
        public Task<(int, object)> GetCostFAccList(APIHeader header) =>
            Run(header, db =>
            {
                // Without a dependent account, the list answers ERR_NO_DEPENDENT_ACCOUNT.
                string accId = DependentAccount(db, header);
                if (accId == null)
                    return (ERR_NO_DEPENDENT_ACCOUNT, null);
                _strQuery = "SELECT d.* " + CostFAccFrom + " ORDER BY d.Id";
                return (0, CodePageReflection<DetailAcc>.fromTadbir(_codepageService,
                    ExecuteQuery<DetailAcc>(ref db, _strQuery, ref _errIndex, new { fpId = header.FPId, accId })));
            });

        public Task<(int, object)> IsExistCustomerGroup(APIHeader header) =>
            Run(header, db =>
            {
                // True when the period has at least one customer group.
                _strQuery = "SELECT COUNT(*) FROM __CustomerGroup__ WHERE FPId = @FPId";
                return (0, ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex, new { header.FPId }) > 0);
            });

        public Task<(int, object)> GetCustomerGroupList(APIHeader header) =>
            Run(header, db =>
            {
                // Every group of the period, ordered by id, with text converted by fromTadbir.
                _strQuery = "SELECT * FROM __CustomerGroup__ WHERE FPId = @FPId ORDER BY Id";
                return (0, CodePageReflection<CustomerGroup>.fromTadbir(_codepageService,
                    ExecuteQuery<CustomerGroup>(ref db, _strQuery, ref _errIndex, new { header.FPId })));
            });

        /// <summary>Whether the customer has an active location (__Android__CustomerGeolocation__).</summary>
        public Task<(int, object)> CheckHasLocation(APIHeader header, int customerId = 0) =>
            Run(header, db =>
            {
                // The customer must exist in the header's period before its location is looked at.
                if (FindCustomer(db, customerId, header.FPId) == null)
                    return (ERR_NOT_FOUND, null);
                // The location is matched by customer id and Active = 1, with no period condition.
                _strQuery = "SELECT COUNT(*) FROM __Android__CustomerGeolocation__ WHERE CustomerId = @customerId AND Active = 1";
                return (0, ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex, new { customerId }) > 0);
            });

        #endregion
    }
}
