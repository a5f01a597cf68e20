/*
 * Serves the system database and opens connections to the company databases. Connections come from
 * the SysConnection connection string, and a workspace connection is the same string with the
 * workspace's MdbPath as its initial catalog. Login reads the user row, compares the stored
 * password hash with a SHA-256 of the typed password, checks the requested service-access bits and
 * writes an event-log row. Workspace access comes from __WSAccess__ grants to the user or to the
 * user's groups; fiscal periods are read only after that check, and options come from the
 * workspace database. Most methods open and dispose a fresh connection, and many report errors
 * through an out string instead of throwing.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using BaseServices.Enums;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using BaseServices.Services;
using Dapper;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.Extensions.Configuration;
using MinoTo;

namespace BaseServices
{
    /// <summary>
    /// The system database (users and groups, rights, workspaces, sessions, event log) and the
    /// connections to the company databases that every data-layer class derives from.
    /// </summary>
    public partial class SysDataAccessLayer : AdoAccessLayer, ISysDataAccessLayer
    {
        /// <summary>
        /// Read only through SysConnectionString; the second constructor sets it, and the
        /// parameterless one leaves it and the other services null.
        /// </summary>
        protected readonly IConfiguration _configService;
        /// <summary>
        /// Converts between the stored Lanlafen form and ordinary strings: toLanlafen on values
        /// sent to queries, fromLanlafen on names read back.
        /// </summary>
        protected readonly ICodepageConvertor _codepageService;
        protected readonly IImgDataAccessLayer _imgDataAccessService;
        protected readonly IEmailSender _emailSender;

        public SysDataAccessLayer() { }

        /// <summary>
        /// The image layer and the e-mail sender are optional and stay null when not passed.
        /// </summary>
        public SysDataAccessLayer(IConfiguration configService, ICodepageConvertor codepageService,
            IImgDataAccessLayer imgDataAccessService = null, IEmailSender emailSender = null)
        {
            _configService = configService;
            _codepageService = codepageService;
            _imgDataAccessService = imgDataAccessService;
            _emailSender = emailSender;
        }

        #region Connections and workspaces

        /// <summary>
        /// GetConnectionString looks the name up in the ConnectionStrings section of the
        /// configuration.
        /// </summary>
        protected string SysConnectionString => _configService.GetConnectionString("SysConnection");

        /// <summary>A new, unopened connection to the system database.</summary>
        protected SqlConnection SysConnection => new SqlConnection(SysConnectionString);

        public SqlConnection GetConnection(WorkSpace ws) => GetConnection(ws, false);

        /// <summary>
        /// A new, unopened connection to the workspace's company database; with other, to the
        /// workspace's paired database of the other type (accounting or payroll).
        /// </summary>
        public SqlConnection GetConnection(WorkSpace ws, bool other)
        {
            // Starts from the workspace's own database name, which is kept when other is set but
            // no paired row is found.
            var dbName = ws.MdbPath;
            if (other)
            {
                using var cn = SysConnection;
                // The paired workspace has the same Name and a different WSType; the first such
                // row is taken, and a null result falls back to ws.MdbPath.
                dbName = cn.QueryFirstOrDefault<string>(
                    "SELECT MdbPath FROM __WorkSpace__ WHERE Name = @Name AND WSType <> @WSType",
                    new { ws.Name, ws.WSType }) ?? dbName;
            }
            // Keeps every setting of the system connection string (server, login and the rest) and
            // replaces only the initial catalog.
            return new SqlConnection(new SqlConnectionStringBuilder(SysConnectionString) { InitialCatalog = dbName }.ConnectionString);
        }

        public WorkSpace GetWorkspaceInfo(int workspaceId, out string exceptionStr)
        {
            // Stays empty unless the workspace is missing or the query fails.
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                var ws = cn.QueryFirstOrDefault<WorkSpace>(
                    "SELECT Id, Name, MdbPath, WSType FROM __WorkSpace__ WHERE Id = @workspaceId", new { workspaceId });
                // A missing workspace gives null with a message; an exception gives null with the
                // exception's full text.
                if (ws == null)
                    exceptionStr = $"شرکت با شناسهٔ {workspaceId} یافت نشد.";
                return ws;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }
        }

        public async Task<WorkSpace> GetWorkspaceAsync(int workspaceId, bool payroll = false)
        {
            using var cn = SysConnection;
            // The payroll flag selects the WSType, so an Id whose type does not match returns
            // null.
            return await cn.QueryFirstOrDefaultAsync<WorkSpace>(
                "SELECT Id, Name, MdbPath, WSType FROM __WorkSpace__ WHERE Id = @workspaceId AND WSType = @wsType",
                new { workspaceId, wsType = payroll ? (int)WorkspaceType.Payroll : (int)WorkspaceType.Accounting });
        }

        /// <summary>
        /// Drops the message, so the caller sees only null for a workspace that is missing or could
        /// not be read.
        /// </summary>
        public WorkSpace GetWorkspaceWithRole(int workspaceId) => GetWorkspaceInfo(workspaceId, out _);

        public WorkSpace[] GetUserAccessibleWorkspaces(int nUserId, bool bPayroll, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                // IsAdmin is evaluated before the query and sent as 1 or 0. Administrators see
                // every workspace of the type. Anyone else sees the workspaces granted in
                // __WSAccess__ to their own ugId or to any group they belong to. Example: user 7
                // in group 3 sees workspace 12 when __WSAccess__ holds WSId 12 for ugId 3.
                return cn.Query<WorkSpace>(
                    @"SELECT w.Id, w.Name, w.MdbPath, w.WSType FROM __WorkSpace__ w
                      WHERE w.WSType = @wsType AND (@admin = 1 OR w.Id IN (SELECT WSId FROM __WSAccess__ WHERE ugId = @nUserId
                            OR ugId IN (SELECT GroupId FROM __UserGroup__ WHERE UserId = @nUserId)))
                      ORDER BY w.Id",
                    new { nUserId, admin = IsAdmin(nUserId) ? 1 : 0, wsType = bPayroll ? (int)WorkspaceType.Payroll : (int)WorkspaceType.Accounting }).ToArray();
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                // On failure the array is empty, so only exceptionStr tells an error apart from
                // having no access.
                return new WorkSpace[0];
            }
        }

        public async Task<(object ajaxResult, object detailInfo)> GetUserAccessibleWorkspaces(int nUserId, bool bPayroll = false)
        {
            // Runs the synchronous query on the thread pool and drops the error text, so a failed
            // lookup yields (false, empty array).
            var workspaces = await Task.Run(() => GetUserAccessibleWorkspaces(nUserId, bPayroll, out var exceptionStr));
            return (workspaces.Length > 0, workspaces);
        }

        /// <summary>
        /// Checks the accounting and the payroll lists, running the workspace query twice.
        /// </summary>
        public bool IsWorkspaceAccessibleForUser(int workspaceId, int nUserId) =>
            GetUserAccessibleWorkspaces(nUserId, false, out _).Concat(GetUserAccessibleWorkspaces(nUserId, true, out _)).Any(w => w.Id == workspaceId);

        /// <summary>
        /// The payroll query runs only when no accounting workspace is accessible.
        /// </summary>
        public bool IsAnyWorkspaceAccessibleForUser(int userId) =>
            GetUserAccessibleWorkspaces(userId, false, out _).Length > 0 || GetUserAccessibleWorkspaces(userId, true, out _).Length > 0;

        #endregion

        #region Fiscal periods

        public IEnumerable<FiscalPeriod> GetUserAccessibleFiscalPeriods(int workspaceId, int userId)
        {
            // Access is checked per workspace, not per period: once the workspace is accessible,
            // every row of its __FiscalPeriod__ table is returned.
            if (!IsWorkspaceAccessibleForUser(workspaceId, userId))
                return new FiscalPeriod[0];
            var ws = GetWorkspaceInfo(workspaceId, out _);
            using var cn = GetConnection(ws);
            // ToList reads all rows before the connection is disposed on return.
            return cn.Query<FiscalPeriod>("SELECT Id, Name, SDate, EDate FROM __FiscalPeriod__ ORDER BY Id").ToList();
        }

        public bool IsFiscalPeriodAccessibleForUser(int workspaceId, int fpId, int userId) =>
            GetUserAccessibleFiscalPeriods(workspaceId, userId).Any(f => f.Id == fpId);

        /// <summary>
        /// DefaultIfEmpty(0) gives 0 when no period is accessible, instead of Max throwing on an
        /// empty sequence.
        /// </summary>
        public int GetLastAccessibleFPIdForUser(int workspaceId, int userId) =>
            GetUserAccessibleFiscalPeriods(workspaceId, userId).Select(f => f.Id).DefaultIfEmpty(0).Max();

        /// <summary>The accessible fiscal period that holds today, else the last one.</summary>
        public int GetCurrentAccessibleFPIdForUser(int workspaceId, int userId) =>
            GetCurrentAccessibleFPIdForAndroidUser(workspaceId, userId)?.Id ?? 0;

        public FiscalPeriod GetCurrentAccessibleFPIdForAndroidUser(int workspaceId, int userId)
        {
            var periods = GetUserAccessibleFiscalPeriods(workspaceId, userId).ToList();
            // Takes the first period whose SDate to EDate range, both ends included, holds today's
            // date; if none does, it takes the last by Id; an empty list gives null, which the
            // method above turns into 0. Example: periods 1 (last year) and 2 (this year) give
            // period 2.
            return periods.FirstOrDefault(f => f.SDate <= DateTime.Today && DateTime.Today <= f.EDate) ?? periods.LastOrDefault();
        }

        public FiscalPeriod GetFiscalPeriod(int workspaceId, int fpId)
        {
            var ws = GetWorkspaceInfo(workspaceId, out _);
            // No access check is made here, unlike in GetUserAccessibleFiscalPeriods.
            if (ws == null) return null;
            using var cn = GetConnection(ws);
            return cn.QueryFirstOrDefault<FiscalPeriod>("SELECT Id, Name, SDate, EDate FROM __FiscalPeriod__ WHERE Id = @fpId", new { fpId });
        }

        #endregion

        #region Users, groups and rights

        /// <summary>
        /// The aliases match UserServiceLogin property names, so LastWSType is read as
        /// LastWorkspaceType.
        /// </summary>
        private const string UserColumns =
            "ugId, ugName AS UserName, RealName, Password, ServiceAccess, LastWSType AS LastWorkspaceType, LastWSId AS LastWorkspaceId, LastFPId";

        private static string CheckSum(string userName, string passwordHash)
        {
            using var md5 = MD5.Create();
            // Uppercase hex of the MD5 over the stored user name, a '|' and the stored password
            // hash; ReadUser keeps it as MCheckSum in place of the hash.
            return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(userName + "|" + passwordHash)));
        }

        /// <summary>
        /// A null password is hashed as the empty string; the output is lowercase hex, while the
        /// login comparison ignores case.
        /// </summary>
        public static string HashPassword(string password) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? ""))).ToLowerInvariant();

        private UserServiceLogin ReadUser(IDbConnection cn, string where, object param)
        {
            // The where fragment is spliced into the SQL text and its values come through param;
            // ugFlag = 0 limits the search to users, so a group id or name returns null.
            var row = cn.QueryFirstOrDefault($"SELECT {UserColumns} FROM __Enroll__ WHERE ugFlag = 0 AND {where}", param);
            if (row == null) return null;
            // Each int cast needs a non-null column value; the checksum is computed from the raw
            // stored name, before fromLanlafen converts it.
            return new UserServiceLogin
            {
                ugId = (int)row.ugId,
                UserName = _codepageService.fromLanlafen((string)row.UserName),
                RealName = _codepageService.fromLanlafen((string)row.RealName),
                MCheckSum = CheckSum((string)row.UserName, (string)row.Password),
                ServiceAccess = (int)row.ServiceAccess,
                LastWorkspaceType = (int)row.LastWorkspaceType,
                LastWorkspaceId = (int)row.LastWorkspaceId,
                LastFPId = (int)row.LastFPId
            };
        }

        public (LanlafenAuthenticationResult, UserServiceLogin) AuthenticateUser(LoginViewModel loginModel, string clientIPAddress)
        {
            // A blank user name or a null password is rejected before any database call; an empty
            // password is let through to the hash check.
            if (loginModel == null || string.IsNullOrWhiteSpace(loginModel.Username) || loginModel.Password == null)
                return (new LanlafenAuthenticationResult(LanlafenAuthenticationResultCode.InvalidInputParams), null);
            try
            {
                using var cn = SysConnection;
                // The trimmed name is converted with toLanlafen, the form in which names are
                // stored.
                var user = ReadUser(cn, "ugName = @name", new { name = _codepageService.toLanlafen(loginModel.Username.Trim()) });
                if (user == null)
                    return (new LanlafenAuthenticationResult(LanlafenAuthenticationResultCode.AuthenticationFailure, "کاربر یافت نشد."), null);
                // The stored hash is read again because ReadUser keeps only the checksum.
                var hash = cn.QueryFirst<string>("SELECT Password FROM __Enroll__ WHERE ugId = @ugId", new { user.ugId });
                if (!string.Equals(hash, HashPassword(loginModel.Password), StringComparison.OrdinalIgnoreCase))
                {
                    // Only a wrong password writes a failure event, with the client IP as its
                    // description; an unknown name returns without a log row.
                    _LogEvent(cn, user.ugId, LanlafenEventLogType.ET_Failure_Login, clientIPAddress);
                    return (new LanlafenAuthenticationResult(LanlafenAuthenticationResultCode.AuthenticationFailure, "کلمهٔ عبور نادرست است."), null);
                }
                // Every requested bit must be among the user's ServiceAccess bits. Example:
                // requested 2 with ServiceAccess 3 gives 2 & 3 = 2, accepted; with ServiceAccess 1
                // it gives 0, rejected.
                if (((int)loginModel.ServiceAccessType & user.ServiceAccess) != (int)loginModel.ServiceAccessType)
                    return (new LanlafenAuthenticationResult(LanlafenAuthenticationResultCode.InvalidServiceAccessType), null);
                // The login is logged before the user is returned.
                _LogEvent(cn, user.ugId, LanlafenEventLogType.ET_Login, clientIPAddress);
                return (new LanlafenAuthenticationResult(LanlafenAuthenticationResultCode.Succeeded), user);
            }
            catch (SqlException ex)
            {
                // Only a SqlException becomes DbConnectionError; any other exception reaches the
                // caller.
                return (new LanlafenAuthenticationResult(LanlafenAuthenticationResultCode.DbConnectionError, ex.Message), null);
            }
        }

        public string GetAuthenticationResultMessage(LanlafenAuthenticationResultCode authResult, string langCode)
        {
            // Any langCode starting with en in any case, such as en-US, selects the English text;
            // null, empty or any other code selects the non-English text.
            bool english = !string.IsNullOrEmpty(langCode) && langCode.StartsWith("en", StringComparison.OrdinalIgnoreCase);
            switch (authResult)
            {
                case LanlafenAuthenticationResultCode.AuthenticationSuccess:
                    return english ? "Signed in." : "ورود موفق";
                case LanlafenAuthenticationResultCode.AuthenticationFailure:
                    return english ? "Wrong user name or password." : "نام کاربری یا کلمهٔ عبور نادرست است.";
                case LanlafenAuthenticationResultCode.InvalidServiceAccessType:
                    return english ? "The user may not use this service." : "کاربر اجازهٔ استفاده از این سرویس را ندارد.";
                case LanlafenAuthenticationResultCode.InvalidInputParams:
                    return english ? "User name and password are required." : "نام کاربری و کلمهٔ عبور لازم است.";
                case LanlafenAuthenticationResultCode.DbConnectionError:
                    return english ? "The database cannot be reached." : "خطا در ارتباط با پایگاه داده";
                case LanlafenAuthenticationResultCode.ClientConnectivityError:
                    return english ? "The client cannot connect." : "خطا در ارتباط کلاینت";
                case LanlafenAuthenticationResultCode.UserDoesNotHaveAnyWorkspaceAccessGranted:
                    return english ? "The user has access to no workspace." : "کاربر به هیچ شرکتی دسترسی ندارد.";
                case LanlafenAuthenticationResultCode.UserDoesNotHaveWorkspaceAccessGranted:
                    return english ? "The user has no access to the workspace." : "کاربر به شرکت دسترسی ندارد.";
                // Every code not listed above gets the internal-error text.
                default:
                    return english ? "Internal server error." : "خطای داخلی سرور";
            }
        }

        public UserServiceLogin GetUserServiceLogin(int userid)
        {
            using var cn = SysConnection;
            // Null when the id is missing or belongs to a group.
            return ReadUser(cn, "ugId = @userid", new { userid });
        }

        public int[] WebUserIds
        {
            get
            {
                using var cn = SysConnection;
                // Bitwise test: a user is listed when the Web bit is set, whatever other bits are
                // also set.
                return cn.Query<int>("SELECT ugId FROM __Enroll__ WHERE ugFlag = 0 AND (ServiceAccess & @web) <> 0 ORDER BY ugId",
                    new { web = (int)Models.LanlafenServiceAccesType.Web }).ToArray();
            }
        }

        public bool UpdateUserServiceLoginLastWorkspaceInfo(int userid, WorkspaceType lastWorkspaceType, string lastWorkspaceId, int lastFPId)
        {
            using var cn = SysConnection;
            // A lastWorkspaceId that is not an integer is stored as 0; true only when a row was
            // updated.
            return cn.Execute("UPDATE __Enroll__ SET LastWSType = @type, LastWSId = @wsId, LastFPId = @lastFPId WHERE ugId = @userid",
                new { userid, type = (int)lastWorkspaceType, wsId = int.TryParse(lastWorkspaceId, out var id) ? id : 0, lastFPId }) > 0;
        }

        public Enroll GetUserOrGroupInfo(int id)
        {
            using var cn = SysConnection;
            var enroll = cn.QueryFirstOrDefault<Enroll>("SELECT ugId, ugName, ugFlag FROM __Enroll__ WHERE ugId = @id", new { id });
            // Unlike ReadUser, this matches groups too; a missing id returns null without
            // conversion.
            if (enroll != null) enroll.ugName = _codepageService.fromLanlafen(enroll.ugName);
            return enroll;
        }

        public int GetGroupId(int userId) => GetGroupIdHavingUser(userId);

        public int GetGroupIdHavingUser(int userId)
        {
            using var cn = SysConnection;
            // MIN picks the lowest group id when the user is in several groups; MIN over no rows
            // is NULL, read as int? and turned into 0.
            return cn.QueryFirstOrDefault<int?>("SELECT MIN(GroupId) FROM __UserGroup__ WHERE UserId = @userId", new { userId }) ?? 0;
        }

        public bool SEC_GetRight(SubSystems sysId, FormId formId, AccessRightPos position, int userId) =>
            SEC_GetRight((int)sysId, (int)formId, (int)position, userId);

        public bool SEC_GetRight(SubSystems sysId, ACC_FORM formId, AccessRightPos position, int userId) =>
            SEC_GetRight((int)sysId, (int)formId, (int)position, userId);

        /// <summary>
        /// The administrator has every right; anyone else has a right when the access string of
        /// the form, held by the user or by one of the user's groups, has '1' at the position.
        /// </summary>
        public bool SEC_GetRight(int sysId, int formId, int position, int userId)
        {
            // The admin check comes first, so an administrator needs no __Rights__ rows.
            if (IsAdmin(userId)) return true;
            using var cn = SysConnection;
            var rights = cn.Query<string>(
                @"SELECT accessRight FROM __Rights__ WHERE SubSystem = @sysId AND FormId = @formId
                  AND (ugId = @userId OR ugId IN (SELECT GroupId FROM __UserGroup__ WHERE UserId = @userId))",
                new { sysId, formId, userId });
            // The position indexes the access string from 0, and a null string or an out-of-range
            // position counts as no right. One matching row among the user's and the groups' rows
            // is enough. Example: '0110' at position 1 is '1', granted; at position 4 it is out of
            // range, denied.
            return rights.Any(r => r != null && position >= 0 && position < r.Length && r[position] == '1');
        }

        public bool CheckSubSystem(SubSystems sysId, int userId)
        {
            if (IsAdmin(userId)) return true;
            using var cn = SysConnection;
            // Any __Rights__ row for the subsystem, whatever its access string, counts as access.
            return cn.QueryFirst<int>(
                @"SELECT COUNT(*) FROM __Rights__ WHERE SubSystem = @sysId
                  AND (ugId = @userId OR ugId IN (SELECT GroupId FROM __UserGroup__ WHERE UserId = @userId))",
                new { sysId = (int)sysId, userId }) > 0;
        }

        #endregion

        #region Options

        public string GetOption(int workspaceId, int userId, LanlafenOption option, string defValue) =>
            GetOption(workspaceId, userId, (int)option, defValue);

        public string GetOption(int workspaceId, int userId, int optionId, string defValue)
        {
            var ws = GetWorkspaceInfo(workspaceId, out _);
            // Options live per user in the workspace database; a missing workspace or a missing
            // row both give defValue.
            if (ws == null) return defValue;
            using var cn = GetConnection(ws);
            return cn.QueryFirstOrDefault<string>("SELECT OptionVal FROM __Options__ WHERE UserId = @userId AND Id = @optionId",
                new { userId, optionId }) ?? defValue;
        }

        public void SetOption(int workspaceId, int userId, int optionId, string value)
        {
            var ws = GetWorkspaceInfo(workspaceId, out _);
            if (ws == null) return;
            using var cn = GetConnection(ws);
            // Updates first and inserts only when no row matched; a null value is stored as the
            // empty string in both statements.
            if (cn.Execute("UPDATE __Options__ SET OptionVal = @value WHERE UserId = @userId AND Id = @optionId",
                    new { userId, optionId, value = value ?? "" }) == 0)
                cn.Execute("INSERT INTO __Options__ (UserId, Id, OptionVal) VALUES (@userId, @optionId, @value)",
                    new { userId, optionId, value = value ?? "" });
        }

        #endregion

        #region Sessions and event log

        /// <summary>
        /// AddUserSession turns this list into its parameter list, so every column must match a
        /// LanlafenUserSession property name.
        /// </summary>
        private const string SessionColumns =
            "SessionId, UserId, AppName, IpAddress, LoginTime, LastRenewal, ValidUntil, UserLoginMCheckSum, Token, ServiceAccessType, Language, CurrentWorkspaceId, CurrentFPId";

        public LanlafenUserSession AddUserSession(LanlafenUserSession lanlafenUserSession, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                // The caller's object gets the new SessionId and is itself returned.
                if (lanlafenUserSession.SessionId == Guid.Empty)
                    lanlafenUserSession.SessionId = Guid.NewGuid();
                using var cn = SysConnection;
                // Example: 'SessionId, UserId' becomes '@SessionId, @UserId'; the first @ comes
                // from the format string and the rest from Replace.
                cn.Execute($"INSERT INTO __UserSession__ ({SessionColumns}) VALUES (@{SessionColumns.Replace(", ", ", @")})", lanlafenUserSession);
                return lanlafenUserSession;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }
        }

        public bool UpdateSessionToken(Guid sessionId, string token, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                // True only when a session row matched.
                return cn.Execute("UPDATE __UserSession__ SET Token = @token WHERE SessionId = @sessionId", new { sessionId, token }) > 0;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return false;
            }
        }

        public LanlafenUserSession GetUserSession(int userId, Guid sessionId, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                // Both ids must match, so another user's session id returns null.
                return cn.QueryFirstOrDefault<LanlafenUserSession>(
                    $"SELECT {SessionColumns} FROM __UserSession__ WHERE UserId = @userId AND SessionId = @sessionId", new { userId, sessionId });
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return null;
            }
        }

        public LanlafenUserSession GetUserSession(int userId, string deviceInfo)
        {
            using var cn = SysConnection;
            // With several sessions from the same AppName, the one with the latest LoginTime is
            // returned.
            return cn.QueryFirstOrDefault<LanlafenUserSession>(
                $"SELECT {SessionColumns} FROM __UserSession__ WHERE UserId = @userId AND AppName = @deviceInfo ORDER BY LoginTime DESC",
                new { userId, deviceInfo });
        }

        public bool RemoveUserSession(LanlafenUserSession session, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                // Deletes by SessionId alone; true when a row was removed.
                return cn.Execute("DELETE FROM __UserSession__ WHERE SessionId = @SessionId", new { session.SessionId }) > 0;
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return false;
            }
        }

        public bool DeleteUserSession(LanlafenUserSession lanlafenUserSession) => RemoveUserSession(lanlafenUserSession, out _);

        /// <summary>The sessions that have not expired yet: a user's, or with userId 0 everyone's.</summary>
        private LanlafenUserSession[] _GetValidSessions(int userId, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                // A userId of 0 switches the user filter off; ValidUntil is compared with the
                // local DateTime.Now.
                return cn.Query<LanlafenUserSession>(
                    $"SELECT {SessionColumns} FROM __UserSession__ WHERE ValidUntil > @now AND (@userId = 0 OR UserId = @userId)",
                    new { userId, now = DateTime.Now }).ToArray();
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return new LanlafenUserSession[0];
            }
        }

        public LanlafenUserSession[] GetUserSessions(int userId, out string exceptionStr) => _GetValidSessions(userId, out exceptionStr);

        public LanlafenUserSession[] GetAllUsersSessions(out string exceptionStr) => _GetValidSessions(0, out exceptionStr);

        public bool LogUserSessionRenewal(UserServiceLogin user, string ipAddress, out string exceptionStr)
        {
            exceptionStr = "";
            try
            {
                using var cn = SysConnection;
                // A renewal writes the same ET_Login event type as a login, with the IP address as
                // its description.
                return _LogEvent(cn, user.ugId, LanlafenEventLogType.ET_Login, ipAddress);
            }
            catch (Exception ex)
            {
                exceptionStr = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Fills fixed general-system values (FormId -1, ObjNo '---'); WSId, ObjId, LVal and DVal
        /// are not set here.
        /// </summary>
        private bool _LogEvent(IDbConnection cn, int userId, LanlafenEventLogType eventType, string description) =>
            _InsertEvent(cn, new EventLog
            {
                UserId = userId, SubSystem = (int)SubSystems.GnrlSystem, FormId = -1, ObjNo = "---", EventId = eventType,
                EDesc = description, EventDate = DateTime.Today, EventTime = DateTime.Now
            });

        /// <summary>
        /// ObjNo and EDesc go through toLanlafen before the insert and EventId is stored as its int
        /// value; true when a row was inserted.
        /// </summary>
        private bool _InsertEvent(IDbConnection cn, EventLog eventLog) =>
            cn.Execute(@"INSERT INTO __EventLog__ (UserId, WSId, SubSystem, FormId, ObjId, ObjNo, EventId, EDesc, EventDate, EventTime, LVal, DVal)
                         VALUES (@UserId, @WSId, @SubSystem, @FormId, @ObjId, @ObjNo, @EventId, @EDesc, @EventDate, @EventTime, @LVal, @DVal)",
                new
                {
                    eventLog.UserId, eventLog.WSId, eventLog.SubSystem, eventLog.FormId, eventLog.ObjId,
                    ObjNo = _codepageService.toLanlafen(eventLog.ObjNo), EventId = (int)eventLog.EventId,
                    EDesc = _codepageService.toLanlafen(eventLog.EDesc), eventLog.EventDate, eventLog.EventTime, eventLog.LVal, eventLog.DVal
                }) > 0;

        public bool TadbirLogEvent(EventLog eventLog)
        {
            using var cn = SysConnection;
            // Uses its own system connection, disposed on return.
            return _InsertEvent(cn, eventLog);
        }

        /// <summary>
        /// Forwards to the method above.
        /// </summary>
        public bool LanlafenLogEvent(EventLog eventLog) => TadbirLogEvent(eventLog);

        #endregion

        #region Android

        public AndroidUser GetAndroidUser(int workspaceId, int userId)
        {
            using var cn = SysConnection;
            // Null when the user has no row for the workspace.
            return cn.QueryFirstOrDefault<AndroidUser>(
                "SELECT UserId, WSId, RoleId, Role FROM __AndroidUser__ WHERE WSId = @workspaceId AND UserId = @userId", new { workspaceId, userId });
        }

        public bool IsAndroidUser(int WSId, int userId) => GetAndroidUser(WSId, userId) != null;

        public WrapperErrorCode IsAndroidWorkSpace(int WSId)
        {
            using var cn = SysConnection;
            var isAndroid = cn.QueryFirstOrDefault<bool?>("SELECT IsAndroid FROM __WorkSpace__ WHERE Id = @WSId", new { WSId });
            // No workspace row or a NULL IsAndroid gives NotFoundMobileWorkSpace, false gives
            // InvalidAccessToApplication, and true gives NoError.
            return isAndroid == null ? WrapperErrorCode.NotFoundMobileWorkSpace
                : isAndroid.Value ? WrapperErrorCode.NoError : WrapperErrorCode.InvalidAccessToApplication;
        }

        public async Task<(object ajaxResult, object detailInfo)> GetAccessibleAndroidWorkspaces()
        {
            using var cn = SysConnection;
            // Lists every Android workspace, with no per-user filter.
            var workspaces = (await cn.QueryAsync<WorkSpace>("SELECT Id, Name, MdbPath, WSType FROM __WorkSpace__ WHERE IsAndroid = 1 ORDER BY Id")).ToArray();
            return (workspaces.Length > 0, workspaces);
        }

        public async Task<(object ajaxResult, object detailInfo)> AddFCMUserToken(int userId, string deviceInfo, string fcmUserToken)
        {
            using var cn = SysConnection;
            // Deleting first leaves one token per user and device, so registering again replaces
            // the old token.
            await cn.ExecuteAsync("DELETE FROM __FCMUserToken__ WHERE UserId = @userId AND DeviceInfo = @deviceInfo", new { userId, deviceInfo });
            var added = await cn.ExecuteAsync("INSERT INTO __FCMUserToken__ (UserId, DeviceInfo, Token) VALUES (@userId, @deviceInfo, @fcmUserToken)",
                new { userId, deviceInfo, fcmUserToken }) > 0;
            return (added, fcmUserToken);
        }

        #endregion

        #region Imprest

        /// <summary>The first accounting workspace open to the user that keeps imprests.</summary>
        public async Task<WorkSpace> GetPayImprestWorkspaceAsync(int userId)
        {
            // Only accounting workspaces are searched, and their order by Id decides the winner.
            // Example: accessible workspaces 4 and 9, both with PayImprest, give 4.
            var workspaces = await Task.Run(() => GetUserAccessibleWorkspaces(userId, false, out _));
            using var cn = SysConnection;
            // A set, so each accessible workspace is checked against it in one lookup.
            var imprestIds = (await cn.QueryAsync<int>("SELECT Id FROM __WorkSpace__ WHERE PayImprest = 1")).ToHashSet();
            return workspaces.FirstOrDefault(w => imprestIds.Contains(w.Id));
        }

        public async Task<string> CheckPayImprestLoginForUserAsync(int userId)
        {
            var ws = await GetPayImprestWorkspaceAsync(userId);
            if (ws == null)
                return "کاربر به شرکتی که تنخواه دارد دسترسی ندارد.";
            using var cn = GetConnection(ws);
            var accounts = await cn.QueryFirstAsync<int>("SELECT COUNT(*) FROM __PayImprestUserAcc__ WHERE UserId = @userId", new { userId });
            // An empty string means the check passed; either failure returns non-empty text.
            return accounts == 0 ? "برای کاربر حساب تنخواه تعریف نشده است." : "";
        }

        public async Task<int> PayImprestGetMaxBinFileSizeForUserAsync(int userId)
        {
            var ws = await GetPayImprestWorkspaceAsync(userId);
            // The option is read with user id 1, whatever userId is passed.
            var value = ws == null ? null : GetOption(ws.Id, 1, LanlafenOption.OPT_BIN_MAX_SIZE, null);
            // No workspace, no option row or a value that is not an integer gives 3145728.
            return int.TryParse(value, out var size) ? size : 3145728;
        }

        #endregion
    }
}
