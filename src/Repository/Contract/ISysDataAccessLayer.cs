/*
 * Declares the system-level data work the controllers share: authentication, user sessions and
 * their tokens, workspace and Android access checks, access rights, options, event logging, and
 * per-user settings such as column widths and print defaults. Many synchronous methods report
 * failure through both their return value and an out exceptionStr. The Task-returning methods hand
 * back an ajaxResult and detailInfo pair, or a typed value.
 */
using System;
using BaseServices.Models;
using System.Threading.Tasks;
using BaseServices.Enums;
using MinoTo;

namespace BaseServices.Repository.Contract {
    public interface ISysDataAccessLayer {
        WorkSpace GetWorkspaceWithRole(int workspaceId);
        AndroidUser GetAndroidUser(int workspaceId, int userId);
        int GetGroupId(int userId);
        WrapperErrorCode IsAndroidWorkSpace(int WSId);
        bool IsAndroidUser(int WSId, int userId);
        (LanlafenAuthenticationResult, UserServiceLogin) AuthenticateUser(LoginViewModel loginModel, string clientIPAddress);
        Task<(Object ajaxResult, object detailInfo)> AddFCMUserToken(int userId, string deviceInfo, string fcmUserToken);
        /// <summary>
        /// Turns a result code into a message for the given language code.
        /// </summary>
        string GetAuthenticationResultMessage(LanlafenAuthenticationResultCode authResult, string langCode);
		UserServiceLogin GetUserServiceLogin(int userid);
		int[] WebUserIds { get; }
		/// <summary>
		/// The workspace id is passed as a string here, while the fiscal period id is an int.
		/// </summary>
		bool UpdateUserServiceLoginLastWorkspaceInfo(int userid, WorkspaceType lastWorkspaceType, string lastWorkspaceId, int lastFPId);
		LanlafenUserSession AddUserSession(LanlafenUserSession lanlafenUserSession, out string exceptionStr);
		bool DeleteUserSession(LanlafenUserSession lanlafenUserSession);
		/// <summary>
		/// LanlafenLogEvent and TadbirLogEvent both take an EventLog and return a bool.
		/// </summary>
		bool LanlafenLogEvent(EventLog eventLog);
		bool IsAdmin(int nUserId);
		Task<(Object ajaxResult, object detailInfo)> GetUserAccessibleWorkspaces(int nUserId, bool bPayroll = false);
		WorkSpace[] GetUserAccessibleWorkspaces(int nUserId, bool bPayroll, out string exceptionStr);
		Task<(Object ajaxResult, object detailInfo)> GetAccessibleAndroidWorkspaces();
		WorkSpace GetWorkspaceInfo(int workspaceId, out string exceptionStr);
		bool IsWorkspaceAccessibleForUser(int workspaceId, int nUserId);
		int GetGroupIdHavingUser(int userId);
		/// <summary>
		/// SEC_GetRight has three overloads: one takes plain ints, and the others take SubSystems
		/// and AccessRightPos with either FormId or ACC_FORM as the form. Aliases such as Read and
		/// R in AccessRightPos resolve to the same position.
		/// </summary>
		bool SEC_GetRight(SubSystems sysId, FormId formId, AccessRightPos position, int userId);
        bool SEC_GetRight(int sysId, int formId, int position, int userId);
		/// <summary>
		/// GetOption accepts the option as LanlafenOption or as an int id, but SetOption only takes
		/// the int form, so an enum value must be cast before it is passed to SetOption.
		/// </summary>
		string GetOption(int workspaceId, int userId, LanlafenOption option, string defValue);
        string GetOption(int workspaceId, int userId, int optionId, string defValue);
		void SetOption(int workspaceId, int userId, int optionId, string value);
		bool CheckSubSystem(SubSystems sysId, int userId);
		/// <summary>
		/// One overload finds a session by deviceInfo; the other finds it by session Guid and
		/// reports failure through exceptionStr.
		/// </summary>
		LanlafenUserSession GetUserSession(int userId, string deviceInfo);
		LanlafenUserSession GetUserSession(int userId, System.Guid sessionId, out string exceptionStr);
		bool SEC_GetRight(SubSystems sysId, ACC_FORM formId, AccessRightPos position, int userId);
		bool IsAnyWorkspaceAccessibleForUser(int userId);
		/// <summary>
		/// Stores a new token on the session identified by sessionId.
		/// </summary>
		bool UpdateSessionToken(Guid sessionId, string token, out string exceptionStr);
		bool RemoveUserSession(LanlafenUserSession session, out string exceptionStr);
		LanlafenUserSession[] GetUserSessions(int userId, out string exceptionStr);
		LanlafenUserSession[] GetAllUsersSessions(out string exceptionStr);
		bool LogUserSessionRenewal(UserServiceLogin user, string ipAddress, out string exceptionStr);
		bool TadbirLogEvent(EventLog eventLog);
		Task<string> CheckPayImprestLoginForUserAsync(int userId);
		Task<WorkSpace> GetPayImprestWorkspaceAsync(int userId);
		Task<int> PayImprestGetMaxBinFileSizeForUserAsync(int userId);
		/// <summary>
		/// Column widths are keyed by user, sysId, formId and subFormId, and the same four keys are
		/// passed to SavedColumnWidths.
		/// </summary>
		int[] GetSavedColumnWidths(int userId, int sysId, int formId, int subFormId, out string exceptionStr);
		bool SavedColumnWidths(int userId, int sysId, int formId, int subFormId, int[] widths, out string exceptionStr);
		/// <summary>
		/// The two flags choose whether users, groups or both are loaded; the result pairs the
		/// array with a string.
		/// </summary>
		Task<Tuple<LanlafenUserGroup[], string>> GetUsersAndGroupsAsync(bool users, bool groups);
		bool SetPrintReportUserDefault(int userId, string keyReportName, string defaultReportName, out string exceptionStr);
		bool SetDefaultPrintVariant(int userId, int reportId, int printId, out string exceptionStr);
    }
}
