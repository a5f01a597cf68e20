using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using BaseServices.Util;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.Extensions.Configuration;

namespace BaseServices.Services.Implementation
{
    /// <summary>
    /// The accounts tree of a workspace's company database for the mobile app: accounts
    /// (__Account__, coded by the level lengths of __CodeLength__), detail accounts, cost centers
    /// and projects, the relations that say which of them go with an account (__AccVsDetail__,
    /// __AccVsCC__, __AccVsPrj__) and the accounts a user's group may use (__GrpAccAccess__).
    /// Every method answers (0, result) or (error code, null); an exception answers -1.
    /// </summary>
    public class AccountingRepository : SysDataAccessLayer, IAccountingContract
    {
        public const int ERR_WORKSPACE = 1, ERR_NOT_FOUND = 2, ERR_NO_ACCESS = 3, ERR_NOT_USABLE = 4,
            ERR_DETAIL_ACC = 5, ERR_COST_CENTER = 6, ERR_PROJECT = 7, ERR_CODE_LENGTH = 8, ERR_NO_CUSTOMER = 9;

        private int _errIndex;
        private string _strQuery;

        public AccountingRepository(IConfiguration configuration, ICodepageConvertor codepageConvertor,
            IImgDataAccessLayer imgDataAccessLayer = null, IEmailSender emailSender = null) :
            base(configuration, codepageConvertor, imgDataAccessLayer, emailSender)
        {
            _errIndex = -1;
        }

        #region SQL pieces

        /// <summary>
        /// Limits the accounts aliased <paramref name="alias"/> to those the user may use: an
        /// administrator, and a user for whom (and for whose group) __GrpAccAccess__ has no row in
        /// the period, uses all; otherwise an account is usable when a row's AccCode is its code or
        /// a parent's, and visible for browsing when it is a parent of such a code.
        /// Takes @ugUserId, @ugGroupId and @fpId.
        /// </summary>
        public static string AccessFilter(string alias) =>
            $" AND (@ugUserId = -1 OR NOT EXISTS (SELECT 1 FROM __GrpAccAccess__ g WHERE g.ugId IN (@ugUserId, @ugGroupId) AND g.FPId = @fpId)" +
            $" OR EXISTS (SELECT 1 FROM __GrpAccAccess__ g WHERE g.ugId IN (@ugUserId, @ugGroupId) AND g.FPId = @fpId" +
            $" AND ({alias}.FullId LIKE g.AccCode + '%' OR g.AccCode LIKE {alias}.FullId + '%')))";

        /// <summary>An account with no account under it (a document line can only use such one).</summary>
        public static string UsableFilter(string alias) =>
            $" AND NOT EXISTS (SELECT 1 FROM __Account__ sub WHERE sub.FPId = {alias}.FPId AND sub.FullId LIKE {alias}.FullId + '_%')";

        private static string OrderBy(int sort, string code) => sort switch
        {
            1 => code + " DESC",
            2 => "Name, " + code,
            3 => "Name DESC, " + code,
            _ => code,
        };

        /// <summary>The parameters every query of the period takes.</summary>
        private Dictionary<string, object> Params(APIHeader header, string inputFilter = null)
        {
            bool admin = IsAdmin(header.UserId);
            string filter = (inputFilter ?? "").Trim();
            return new Dictionary<string, object>
            {
                ["fpId"] = header.FPId,
                ["ugUserId"] = admin ? -1 : header.UserId,
                ["ugGroupId"] = admin ? -1 : GetGroupIdHavingUser(header.UserId),
                ["code"] = "%" + _codepageService.latinizeNumbers(filter) + "%",
                ["name"] = "%" + _codepageService.toLanlafen(filter) + "%",
            };
        }

        /// <summary>
        /// One page of the rows that <paramref name="from"/> (FROM ... WHERE ...) selects, in the
        /// order given; pages count from 1, and a pageSize of 0 or less gives every row in page 1.
        /// </summary>
        private Pagination<T> Page<T>(IDbConnection db, string select, string from, string orderBy,
            object param, int pageNumber, int pageSize)
        {
            _strQuery = "SELECT COUNT(*) " + from;
            int total = ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex, param);
            if (pageSize <= 0)
            {
                pageSize = Math.Max(total, 1);
                pageNumber = 1;
            }
            pageNumber = Math.Max(pageNumber, 1);
            int totalPage = Math.Max(1, (total + pageSize - 1) / pageSize);
            _strQuery = $"SELECT {select} {from} ORDER BY {orderBy} OFFSET {(pageNumber - 1) * pageSize} ROWS FETCH NEXT {pageSize} ROWS ONLY";
            var rows = ExecuteQuery<T>(ref db, _strQuery, ref _errIndex, param);
            return new Pagination<T>(pageNumber, totalPage, CodePageReflection<T>.fromTadbir(_codepageService, rows));
        }

        /// <summary>Opens the workspace's company database and runs <paramref name="body"/> on it.</summary>
        private async Task<(int, object)> Run(APIHeader header, Func<IDbConnection, (int, object)> body)
        {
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
                ExceptionHandlerService.PublishError(e, _strQuery);
                return (_errIndex, null);
            }
        }

        /// <summary>The account of the period, or null.</summary>
        private Account FindAccount(IDbConnection db, string fullId, int fpId)
        {
            _strQuery = "SELECT * FROM __Account__ WHERE FullId = @fullId AND FPId = @fpId";
            return CodePageReflection<Account>.fromTadbir(_codepageService,
                ExecuteQueryFirstOrDefault<Account>(ref db, _strQuery, ref _errIndex, new { fullId, fpId }));
        }

        /// <summary>Whether the user may use (or browse to) the account.</summary>
        private bool HasAccess(IDbConnection db, Dictionary<string, object> param, string fullId)
        {
            var p = new Dictionary<string, object>(param) { ["fullId"] = fullId };
            _strQuery = "SELECT COUNT(*) FROM __Account__ a WHERE a.FullId = @fullId AND a.FPId = @fpId" + AccessFilter("a");
            return ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex, p) > 0;
        }

        /// <summary>
        /// Checks an account given to filter on: 0 when it is empty (no filter) or exists and may be
        /// used, else the error code.
        /// </summary>
        private int CheckAccountFilter(IDbConnection db, Dictionary<string, object> param, APIHeader header, string fullId)
        {
            if (string.IsNullOrEmpty(fullId))
                return 0;
            if (FindAccount(db, fullId, header.FPId) == null)
                return ERR_NOT_FOUND;
            return HasAccess(db, param, fullId) ? 0 : ERR_NO_ACCESS;
        }

        #endregion

        #region Look-ups

        public Task<(int, object)> LookupAccounts(APIHeader header, int fAccId = 0, int costCenterId = 0, int projectId = 0,
            string inputFilter = null, int pageNumber = 0, int pageSize = 0, int sort = 0) =>
            Run(header, db =>
            {
                var param = Params(header, inputFilter);
                param["fAccId"] = fAccId;
                param["ccId"] = costCenterId;
                param["prjId"] = projectId;
                string from = "FROM __Account__ a WHERE a.FPId = @fpId AND (a.FullId LIKE @code OR a.Name LIKE @name)" +
                              UsableFilter("a") + AccessFilter("a") +
                              (fAccId > 0 ? " AND EXISTS (SELECT 1 FROM __AccVsDetail__ r WHERE r.FullId = a.FullId AND r.FAccId = @fAccId AND r.FPId = a.FPId)" : "") +
                              (costCenterId > 0 ? " AND EXISTS (SELECT 1 FROM __AccVsCC__ r WHERE r.FullId = a.FullId AND r.CCId = @ccId AND r.FPId = a.FPId)" : "") +
                              (projectId > 0 ? " AND EXISTS (SELECT 1 FROM __AccVsPrj__ r WHERE r.FullId = a.FullId AND r.PrjId = @prjId AND r.FPId = a.FPId)" : "");
                return (0, Page<Account>(db, "a.*", from, OrderBy(sort, "a.FullId"), param, pageNumber, pageSize));
            });

        /// <summary>
        /// Items of __DetailAcc__, __CostCenter__ or __Project__ matching the filter by id or name;
        /// with an account, only those its relation table puts with the account (with
        /// <paramref name="inherited"/>, or with one of the accounts above it).
        /// </summary>
        private (int, object) LookupItems<T>(IDbConnection db, APIHeader header, string table, string relation, string relationId,
            string accountFullId, bool inherited, string inputFilter, int pageNumber, int pageSize, int sort)
        {
            var param = Params(header, inputFilter);
            int check = CheckAccountFilter(db, param, header, accountFullId);
            if (check != 0)
                return (check, null);
            param["fullId"] = accountFullId ?? "";
            string from = $"FROM {table} i WHERE i.FPId = @fpId AND (CAST(i.Id AS varchar(20)) LIKE @code OR i.Name LIKE @name)";
            if (!string.IsNullOrEmpty(accountFullId))
                from += $" AND EXISTS (SELECT 1 FROM {relation} r WHERE r.{relationId} = i.Id AND r.FPId = i.FPId AND " +
                        (inherited ? "(r.FullId = @fullId OR @fullId LIKE r.FullId + '%'))" : "r.FullId = @fullId)");
            return (0, Page<T>(db, "i.*", from, OrderBy(sort, "i.Id"), param, pageNumber, pageSize));
        }

        public Task<(int, object)> LookupDetailAccounts(APIHeader header, string accountFullId = null, string inputFilter = null,
            int pageNumber = 0, int pageSize = 0, int sort = 0) =>
            Run(header, db => LookupItems<DetailAcc>(db, header, "__DetailAcc__", "__AccVsDetail__", "FAccId",
                accountFullId, false, inputFilter, pageNumber, pageSize, sort));

        public Task<(int, object)> LookupCostcenters(APIHeader header, string accountFullId = null, string inputFilter = null,
            int pageNumber = 0, int pageSize = 0, int sort = 0) =>
            Run(header, db => LookupItems<CostCenter>(db, header, "__CostCenter__", "__AccVsCC__", "CCId",
                accountFullId, false, inputFilter, pageNumber, pageSize, sort));

        public Task<(int, object)> LookupProjects(APIHeader header, string accountFullId = null, string inputFilter = null,
            int pageNumber = 0, int pageSize = 0, int sort = 0) =>
            Run(header, db => LookupItems<Project>(db, header, "__Project__", "__AccVsPrj__", "PrjId",
                accountFullId, false, inputFilter, pageNumber, pageSize, sort));

        #endregion

        #region Trees

        /// <summary>
        /// With tree (the default) the accounts one level under fullId (the first level when fullId
        /// is empty), the level's code length coming from __CodeLength__; with tree = 0 every
        /// account under it. A fullId whose length is no level's gives ERR_CODE_LENGTH.
        /// </summary>
        public Task<(int, object)> GetAccountComponents(APIHeader header, string fullId = null, int tree = 1,
            int pageNumber = 0, int pageSize = 0, int sort = 0) =>
            Run(header, db =>
            {
                fullId ??= "";
                var param = Params(header);
                int check = CheckAccountFilter(db, param, header, fullId);
                if (check != 0)
                    return (check, null);
                param["fullId"] = fullId;
                string from = "FROM __Account__ a WHERE a.FPId = @fpId AND a.FullId LIKE @fullId + '_%'" + AccessFilter("a");
                if (tree != 0)
                {
                    _strQuery = "SELECT * FROM __CodeLength__ ORDER BY LevelId";
                    var levels = ExecuteQuery<CodeLength>(ref db, _strQuery, ref _errIndex);
                    int length = 0, next = -1;
                    foreach (var level in levels)
                    {
                        if (length == fullId.Length) { next = length + level.Length; break; }
                        length += level.Length;
                    }
                    if (next < 0 && length != fullId.Length)
                        return (ERR_CODE_LENGTH, null);
                    param["length"] = next;
                    from += " AND LEN(a.FullId) = @length";
                }
                return (0, Page<Account>(db, "a.*", from, OrderBy(sort, "a.FullId"), param, pageNumber, pageSize));
            });

        /// <summary>
        /// The items that go with account fullId (all of them when it is empty): with tree (the
        /// default) those put with the account itself, with tree = 0 also those put with an account
        /// above it.
        /// </summary>
        public Task<(int, object)> GetDetailAccComponent(APIHeader header, string fullId = null, int tree = 1,
            int pageNumber = 0, int pageSize = 0, int sort = 0) =>
            Run(header, db => LookupItems<DetailAcc>(db, header, "__DetailAcc__", "__AccVsDetail__", "FAccId",
                fullId, tree == 0, null, pageNumber, pageSize, sort));

        public Task<(int, object)> GetCostCenterComponent(APIHeader header, string fullId = null, int tree = 1,
            int pageNumber = 0, int pageSize = 0, int sort = 0) =>
            Run(header, db => LookupItems<CostCenter>(db, header, "__CostCenter__", "__AccVsCC__", "CCId",
                fullId, tree == 0, null, pageNumber, pageSize, sort));

        public Task<(int, object)> GetProjectComponent(APIHeader header, string fullId = null, int tree = 1,
            int pageNumber = 0, int pageSize = 0, int sort = 0) =>
            Run(header, db => LookupItems<Project>(db, header, "__Project__", "__AccVsPrj__", "PrjId",
                fullId, tree == 0, null, pageNumber, pageSize, sort));

        #endregion

        #region Account vectors

        /// <summary>
        /// Loads the vector (account AccId, detail account, cost center, project) and checks it
        /// against the account's modes: the account must exist, be open to the user and have no
        /// account under it; a part the account's mode forbids (0) must be 0, one it requires (2)
        /// must be given, and a part given must exist and be put with the account by its relation
        /// table. Answers (0, vector) or (error code, the vector loaded so far).
        /// </summary>
        public Tuple<int, ACCVector> controlAccModes(IDbConnection dbConnection, APIHeader header, string AccId = null,
            int FAccId = 0, int CCId = 0, int PrjId = 0)
        {
            var db = dbConnection;
            var vector = new ACCVector();
            var account = FindAccount(db, AccId ?? "", header.FPId);
            if (account == null)
                return Tuple.Create(ERR_NOT_FOUND, vector);
            vector.Account = account;
            var param = Params(header);
            if (!HasAccess(db, param, AccId))
                return Tuple.Create(ERR_NO_ACCESS, vector);
            _strQuery = "SELECT COUNT(*) FROM __Account__ a WHERE a.FullId = @fullId AND a.FPId = @fpId" + UsableFilter("a");
            if (ExecuteQueryFirst<int>(ref db, _strQuery, ref _errIndex, new { fullId = AccId, fpId = header.FPId }) == 0)
                return Tuple.Create(ERR_NOT_USABLE, vector);

            int Part<T>(int mode, int id, string table, string relation, string relationId, int error, Action<T> set)
            {
                if ((mode == 0 && id != 0) || (mode == 2 && id == 0))
                    return error;
                if (id == 0)
                    return 0;
                _strQuery = $"SELECT i.* FROM {table} i WHERE i.Id = @id AND i.FPId = @fpId AND EXISTS " +
                            $"(SELECT 1 FROM {relation} r WHERE r.{relationId} = i.Id AND r.FullId = @fullId AND r.FPId = i.FPId)";
                var item = ExecuteQueryFirstOrDefault<T>(ref db, _strQuery, ref _errIndex, new { id, fpId = header.FPId, fullId = AccId });
                if (item == null)
                    return error;
                set(CodePageReflection<T>.fromTadbir(_codepageService, item));
                return 0;
            }

            int result = Part<DetailAcc>(account.FAccMode, FAccId, "__DetailAcc__", "__AccVsDetail__", "FAccId", ERR_DETAIL_ACC, d => vector.DetailAcc = d);
            if (result == 0)
                result = Part<CostCenter>(account.CCMode, CCId, "__CostCenter__", "__AccVsCC__", "CCId", ERR_COST_CENTER, c => vector.CostCenter = c);
            if (result == 0)
                result = Part<Project>(account.PrjMode, PrjId, "__Project__", "__AccVsPrj__", "PrjId", ERR_PROJECT, p => vector.Project = p);
            if (result == 0)
                vector.ACCCode = string.Join("-", new[] { AccId, FAccId.ToString(), CCId.ToString(), PrjId.ToString() });
            return Tuple.Create(result, vector);
        }

        public Task<(int, object)> LoadACC(APIHeader header, string AccId = null, int FAccId = 0, int CCId = 0, int PrjId = 0) =>
            Run(header, db =>
            {
                var (code, vector) = controlAccModes(db, header, AccId, FAccId, CCId, PrjId);
                return code == 0 ? (0, vector) : (code, null);
            });

        /// <summary>Like LoadACC, for a customer's vector: answers the customer with it, or ERR_NO_CUSTOMER.</summary>
        public Task<(int, object)> LoadCustomerACC(APIHeader header, string AccId = null, int FAccId = 0, int CCId = 0, int PrjId = 0) =>
            Run(header, db =>
            {
                var (code, vector) = controlAccModes(db, header, AccId, FAccId, CCId, PrjId);
                if (code != 0)
                    return (code, null);
                _strQuery = "SELECT * FROM __Customer__ WHERE AccId = @AccId AND FAccId = @FAccId AND CCId = @CCId AND PrjId = @PrjId AND FPId = @fpId";
                var customer = ExecuteQueryFirstOrDefault<Customer>(ref db, _strQuery, ref _errIndex,
                    new { AccId, FAccId, CCId, PrjId, fpId = header.FPId });
                if (customer == null)
                    return (ERR_NO_CUSTOMER, null);
                return (0, new CustomerInfo(customer: CodePageReflection<Customer>.fromTadbir(_codepageService, customer), aCCVector: vector));
            });

        #endregion

        #region By id

        public Task<(int, object)> GetAccountByFullId(APIHeader header, string fullId = null) =>
            Run(header, db =>
            {
                var account = FindAccount(db, fullId ?? "", header.FPId);
                if (account == null)
                    return (ERR_NOT_FOUND, null);
                return HasAccess(db, Params(header), fullId) ? (0, account) : (ERR_NO_ACCESS, null);
            });

        private (int, object) ById<T>(IDbConnection db, string table, int id, int fpId)
        {
            _strQuery = $"SELECT * FROM {table} WHERE Id = @id AND FPId = @fpId";
            var item = ExecuteQueryFirstOrDefault<T>(ref db, _strQuery, ref _errIndex, new { id, fpId });
            return item == null ? (ERR_NOT_FOUND, null) : (0, CodePageReflection<T>.fromTadbir(_codepageService, item));
        }

        public Task<(int, object)> GetDetailAccById(APIHeader header, int detId = 0) =>
            Run(header, db => ById<DetailAcc>(db, "__DetailAcc__", detId, header.FPId));

        public Task<(int, object)> GetCostCenterByCCId(APIHeader header, int ccId = 0) =>
            Run(header, db => ById<CostCenter>(db, "__CostCenter__", ccId, header.FPId));

        public Task<(int, object)> GetProjectByPrjId(APIHeader header, int prjId = 0) =>
            Run(header, db => ById<Project>(db, "__Project__", prjId, header.FPId));

        #endregion
    }
}
