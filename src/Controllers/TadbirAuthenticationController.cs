/*
 * Exposes a JSON API under api/tauth that logs users in, renews and ends their sessions, lists
 * sessions, and answers rights and expiry queries. Both login paths follow the same order. They
 * authenticate through ISysDataAccessLayer and check workspace access. They then store a new
 * session with an empty token and ask ISPPCTokenService for a token built from the session id the
 * store returned. Finally they write that token back onto the session, which renewal later
 * compares with the caller's Authorization header. Renewal removes the old session, then stores
 * the same session object again with a regenerated token. The [Authorize] endpoints take the
 * caller's user id from the "TadbirUserId" claim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MinoTo;
using Microsoft.AspNetCore.Authorization;
using Swashbuckle.AspNetCore.Annotations;
using TadbirCodePageServices;
using Microsoft.Extensions.Configuration;
using BaseServices.Enums;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using TadbirAuthenticationResultCode = BaseServices.Enums.LanlafenAuthenticationResultCode;

namespace BaseServices.Controllers
{
#pragma warning disable 1591
	/// <summary>
	/// Every action is routed under api/tauth. Only the delete, rights, session-list and expiry
	/// actions carry [Authorize]; login, imprest login and renew have no such attribute.
	/// </summary>
	[Microsoft.AspNetCore.Mvc.Produces("application/json")]
	[Microsoft.AspNetCore.Mvc.Route("api/tauth")]
	public class TadbirAuthenticationController : Controller
	{
		/// <summary>
		/// The single gateway for authentication, sessions, rights, event logging and user lookups.
		/// Many of its calls report failure through a non-empty out string instead of throwing.
		/// </summary>
		private readonly ISysDataAccessLayer _sysDataAccessLayer;
		/// <summary>
		/// Builds a token from a user login, session id and access type, and regenerates a token
		/// from an earlier one during renewal.
		/// </summary>
		private readonly ISPPCTokenService _tokenService;
		/// <summary>
		/// Read only by the imprest login, for the Attachments:ValidExtensions section.
		/// </summary>
		protected IConfiguration _configService { get; }
		/// <summary>
		/// Used to read the remote IP address of the current connection.
		/// </summary>
		private Microsoft.AspNetCore.Http.IHttpContextAccessor _accessor;


		public TadbirAuthenticationController(ISysDataAccessLayer sysDataAccessLayer, ISPPCTokenService tokenService,
			 Microsoft.AspNetCore.Http.IHttpContextAccessor accessor, IConfiguration configService)
		{
			this._sysDataAccessLayer = sysDataAccessLayer;
			this._tokenService = tokenService;
			this._accessor = accessor;
			this._configService = configService;
		}

		/// <summary>
		/// Returns 200 with session id, token and workspace on success, and 400 for any refusal or
		/// error.
		/// </summary>
		[HttpPost]
		[SwaggerOperation(Tags = new[] { "Auth API" })]
		[Microsoft.AspNetCore.Mvc.Route("login")]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200, Type = typeof(SuccessfulLoginResponseModel))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400, Type = typeof(FailedLoginResponseModel))]
		public IActionResult Login([Microsoft.AspNetCore.Mvc.FromBody] LoginViewModel loginModel)
		{
			try
			{
				// If the connection has no remote address, ToString throws and the catch below
				// answers with FailedInternal.
				var ipAdd = this._accessor.HttpContext.Connection.RemoteIpAddress.ToString();
				// The tuple's Item1 holds the result code and any extra error text. Item2 is the
				// user login record, which is used only once the code is Succeeded.
				var authnResult = this._sysDataAccessLayer.AuthenticateUser(loginModel, ipAdd);
				// Any non-success code is echoed back, with its message localized by
				// loginModel.Language.
				if (authnResult.Item1.Code != TadbirAuthenticationResultCode.Succeeded)
					return this.BadRequest(new FailedLoginResponseModel
					{
						code = authnResult.Item1.Code,
						tadbirAuthenticationResult = this._sysDataAccessLayer.GetAuthenticationResultMessage(authnResult.Item1.Code, loginModel.Language),
						additionalInformation = authnResult.Item1.AdditionalErrorMessage
					});
				var userLogin = authnResult.Item2;

				// A user who passes authentication but has no accessible workspace is still
				// refused before any session is created.
				var isAnyWorkspaceAccessible = this._sysDataAccessLayer.IsAnyWorkspaceAccessibleForUser(userLogin.ugId);
				if (!isAnyWorkspaceAccessible)
					return this.BadRequest(new FailedLoginResponseModel
					{
						code = TadbirAuthenticationResultCode.UserDoesNotHaveAnyWorkspaceAccessGranted,
						tadbirAuthenticationResult = this._sysDataAccessLayer.GetAuthenticationResultMessage(TadbirAuthenticationResultCode.UserDoesNotHaveAnyWorkspaceAccessGranted,
							loginModel.Language),
						additionalInformation = "کاربر به هیچ شرکتی دسترسی ندارد."
					});

				// The token stays empty here because it needs the session id, which exists only
				// after AddUserSession. ValidUntil is 2678400 seconds ahead, which is 2678400 /
				// 86400 = 31 days. Workspace and FP start from the user's last used ones.
				var newSession = new LanlafenUserSession
				{
					UserId = userLogin.ugId,
					AppName = loginModel.ClientAppName,
					IpAddress = ipAdd,
					LoginTime = DateTime.Now,
					LastRenewal = DateTime.Now,
					ValidUntil = DateTime.Now + TimeSpan.FromSeconds(2678400),
					UserLoginMCheckSum = userLogin.MCheckSum,
					Token = "",
					ServiceAccessType = loginModel.ServiceAccessType,
					Language = loginModel.Language,
					CurrentWorkspaceId = userLogin.LastWorkspaceId,
					CurrentFPId = userLogin.LastFPId
				};
				// The returned session, not newSession, supplies the SessionId used by every later
				// step.
				var addSessionResult = this._sysDataAccessLayer.AddUserSession(newSession, out var exceptionStr);
				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);

				// The access type is passed as its int value and embedded with the session id in
				// the token.
				var tokenString = this._tokenService.GenerateToken(userLogin, addSessionResult.SessionId, (int)addSessionResult.ServiceAccessType);
				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);
				// Stores the token on the session row so that renew can later match the
				// Authorization header against it.
				this._sysDataAccessLayer.UpdateSessionToken(addSessionResult.SessionId, tokenString, out exceptionStr);

				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);
				// Copies the token onto the local object as well, since the response below is
				// built from it.
				addSessionResult.Token = tokenString;

				var response = new SuccessfulLoginResponseModel
				{
					UserId = addSessionResult.UserId,
					SessionId = addSessionResult.SessionId,
					LoginTime = addSessionResult.LoginTime,
					Token = addSessionResult.Token,
					WorkspaceId = addSessionResult.CurrentWorkspaceId,
					FPId = addSessionResult.CurrentFPId,
					UserRealName = userLogin.RealName
				};
				return new ObjectResult(response);
			}
			catch (Exception exc)
			{
				// The full exception text is returned as additionalInformation with the
				// FailedInternal code.
				return this.BadRequest(new FailedLoginResponseModel
				{
					code = TadbirAuthenticationResultCode.FailedInternal,
					tadbirAuthenticationResult = this._sysDataAccessLayer.GetAuthenticationResultMessage(TadbirAuthenticationResultCode.FailedInternal,
						loginModel.Language),
					additionalInformation = exc.ToString()
				});
			}
		}

		/// <summary>
		/// Follows the same steps as Login, with an extra imprest eligibility check. The workspace
		/// comes from the imprest lookup rather than the user's last one, and the response also
		/// carries edit rights and attachment limits.
		/// </summary>
		[HttpPost]
		[SwaggerOperation(Tags = new[] { "Auth API" })]
		[Microsoft.AspNetCore.Mvc.Route("login/imprest")]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200, Type = typeof(PayImprestSuccessfulLoginResponseModel))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400, Type = typeof(FailedLoginResponseModel))]
		public async System.Threading.Tasks.Task<IActionResult> LoginToPayImprest([Microsoft.AspNetCore.Mvc.FromBody] LoginViewModel loginModel)
		{
			try
			{
				var clientIPAddress = this._accessor.HttpContext.Connection.RemoteIpAddress.ToString();
				var authenticationResult = this._sysDataAccessLayer.AuthenticateUser(loginModel, clientIPAddress);
				if (authenticationResult.Item1.Code != TadbirAuthenticationResultCode.Succeeded)
					return this.BadRequest(new FailedLoginResponseModel
					{
						code = authenticationResult.Item1.Code,
						tadbirAuthenticationResult = this._sysDataAccessLayer.GetAuthenticationResultMessage(authenticationResult.Item1.Code, loginModel.Language),
						additionalInformation = authenticationResult.Item1.AdditionalErrorMessage
					});

				var userInfo = authenticationResult.Item2;
				var isAnyWorkspaceAccessible = this._sysDataAccessLayer.IsAnyWorkspaceAccessibleForUser(userInfo.ugId);
				if (!isAnyWorkspaceAccessible)
					return this.BadRequest(new FailedLoginResponseModel
					{
						code = TadbirAuthenticationResultCode.UserDoesNotHaveAnyWorkspaceAccessGranted,
						tadbirAuthenticationResult = this._sysDataAccessLayer.GetAuthenticationResultMessage(TadbirAuthenticationResultCode.UserDoesNotHaveAnyWorkspaceAccessGranted,
							loginModel.Language),
						additionalInformation = "کاربر به هیچ شرکتی دسترسی ندارد."
					});

				// An empty or null message means the user may use imprest. Any other text is
				// returned as additionalInformation under the
				// UserDoesNotHaveWorkspaceAccessGranted code.
				var errorMessage = await this._sysDataAccessLayer.CheckPayImprestLoginForUserAsync(userInfo.ugId);
				if (!string.IsNullOrEmpty(errorMessage))
					return this.BadRequest(new FailedLoginResponseModel
					{
						code = TadbirAuthenticationResultCode.UserDoesNotHaveWorkspaceAccessGranted,
						tadbirAuthenticationResult = this._sysDataAccessLayer.GetAuthenticationResultMessage(TadbirAuthenticationResultCode.UserDoesNotHaveWorkspaceAccessGranted,
							loginModel.Language),
						additionalInformation = errorMessage
					});

				// The session is bound to this workspace with FPId 0 instead of the user's last
				// workspace and FP.
				var payImprestWorkspace = await this._sysDataAccessLayer.GetPayImprestWorkspaceAsync(userInfo.ugId);
				var newSession = new LanlafenUserSession
				{
					UserId = userInfo.ugId,
					AppName = loginModel.ClientAppName,
					IpAddress = clientIPAddress,
					LoginTime = DateTime.Now,
					LastRenewal = DateTime.Now,
					ValidUntil = DateTime.Now + TimeSpan.FromSeconds(2678400),
					UserLoginMCheckSum = userInfo.MCheckSum,
					Token = "",
					ServiceAccessType = loginModel.ServiceAccessType,
					Language = loginModel.Language,
					CurrentWorkspaceId = payImprestWorkspace.Id,
					CurrentFPId = 0,
				};

				// Same order as in Login: store the session, build a token from its id, then write
				// the token back.
				var addSessionResult = this._sysDataAccessLayer.AddUserSession(newSession, out var exceptionStr);
				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);

				var tokenString = _tokenService.GenerateToken(userInfo, addSessionResult.SessionId, (int)addSessionResult.ServiceAccessType);
				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);

				this._sysDataAccessLayer.UpdateSessionToken(addSessionResult.SessionId, tokenString, out exceptionStr);
				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);

				addSessionResult.Token = tokenString;
				// ModifyImprest is true only when the user holds add, edit and remove rights on
				// the Order form of PayImprest. Because && short-circuits, the remaining rights
				// are not queried once one of them is false.
				var modifyRightsExist = this._sysDataAccessLayer.SEC_GetRight(SubSystems.PayImprest, ACC_FORM.Order, AccessRightPos.AddNew, userInfo.ugId)
					&& this._sysDataAccessLayer.SEC_GetRight(SubSystems.PayImprest, ACC_FORM.Order, AccessRightPos.Edit, userInfo.ugId)
					&& this._sysDataAccessLayer.SEC_GetRight(SubSystems.PayImprest, ACC_FORM.Order, AccessRightPos.Remove, userInfo.ugId);
				// ValidExtensions is bound from the Attachments:ValidExtensions configuration
				// section as a string array.
				var response = new PayImprestSuccessfulLoginResponseModel
				{
					UserId = addSessionResult.UserId,
					SessionId = addSessionResult.SessionId,
					LoginTime = addSessionResult.LoginTime,
					Token = addSessionResult.Token,
					WorkspaceId = addSessionResult.CurrentWorkspaceId,
					FPId = addSessionResult.CurrentFPId,
					UserRealName = userInfo.RealName,
					ModifyImprest = modifyRightsExist,
					BinMaxFileSize = await this._sysDataAccessLayer.PayImprestGetMaxBinFileSizeForUserAsync(addSessionResult.UserId),
					ValidExtensions = this._configService.GetSection("Attachments:ValidExtensions") == null
					? new string[0] : this._configService.GetSection("Attachments:ValidExtensions").Get<string[]>()
				};

				return new ObjectResult(response);
			}
			catch (Exception exc)
			{
				return this.BadRequest(new FailedLoginResponseModel
				{
					code = TadbirAuthenticationResultCode.FailedInternal,
					tadbirAuthenticationResult = this._sysDataAccessLayer.GetAuthenticationResultMessage(TadbirAuthenticationResultCode.FailedInternal,
						loginModel.Language),
					additionalInformation = exc.ToString()
				});
			}
		}

		/// <summary>
		/// Has no [Authorize], so a client whose token has expired can still reach it. Instead, the
		/// caller proves ownership through the stored token check below. Answers 401 when the
		/// header does not match.
		/// </summary>
		[Microsoft.AspNetCore.Mvc.Produces("application/json")]
		[Microsoft.AspNetCore.Mvc.Route("renew")]
		[SwaggerOperation(Tags = new[] { "Auth API" })]
		[HttpPut]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200, Type = typeof(SuccessfulLoginResponseModel))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400, Type = typeof(string))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(401)]
		public IActionResult RenewExpiredUserSession([FromBody] TadbirUserSessionModel tadbirUserSessionModel)
		{
			try
			{
				if (tadbirUserSessionModel == null)
					return this.BadRequest("tadbirUserSessionModel == null");

				// The session is looked up by both user id and session id from the body.
				var userSession = this._sysDataAccessLayer.GetUserSession(tadbirUserSessionModel.UserId, tadbirUserSessionModel.SessionId, out var exceptionStr);
				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);

				if (userSession == null)
					return this.BadRequest("userSession == null");

				// Only the holder of the session's last token, expired or not, may renew it.
				if (this.Request.Headers.Authorization.ToString() != "Bearer " + userSession.Token)
					return this.Unauthorized();

				// The old session is removed before the checksum and token steps. A failure after
				// this point therefore returns 400 with the session already gone.
				this._sysDataAccessLayer.RemoveUserSession(userSession, out exceptionStr);
				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);

				var userLogin = this._sysDataAccessLayer.GetUserServiceLogin(tadbirUserSessionModel.UserId);
				// MCheckSum was copied into the session at login. A different current value means
				// the user's core login data has changed since then, so renewal is refused.
				if (userLogin.MCheckSum != userSession.UserLoginMCheckSum)
					return this.BadRequest("اطلاعات اساسی کاربر تغییر کرده است");

				// A null token means regeneration failed, and the service's error text is appended
				// to the message.
				var tokenString = this._tokenService.RegenerateToken(userSession.Token, out exceptionStr);
				if (tokenString == null)
					return this.BadRequest("تولید مجدد رمز کاربر با خطا مواجه شد. " + exceptionStr);

				// LoginTime and the ids are kept, while IP, token, LastRenewal and a fresh 31-day
				// ValidUntil are replaced.
				userSession.IpAddress = this._accessor.HttpContext.Connection.RemoteIpAddress.ToString();
				userSession.Token = tokenString;
				userSession.LastRenewal = DateTime.Now;
				userSession.ValidUntil = DateTime.Now + TimeSpan.FromSeconds(2678400);

				// Failure is signalled either by error text or by a null session, so both are
				// checked.
				userSession = this._sysDataAccessLayer.AddUserSession(userSession, out exceptionStr);
				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);

				if (userSession == null)
					return this.BadRequest("userSession = _sysDataAccessLayer.AddUserSession(userSession, out exceptionStr) failed");

				// The error text from logging is not checked, so a logging failure does not stop
				// the renewal response.
				this._sysDataAccessLayer.LogUserSessionRenewal(userLogin, userSession.IpAddress, out exceptionStr);

				var newResult = new SuccessfulLoginResponseModel
				{
					UserId = userSession.UserId,
					SessionId = userSession.SessionId,
					LoginTime = userSession.LoginTime,
					Token = userSession.Token,
					WorkspaceId = userSession.CurrentWorkspaceId,
					FPId = userSession.CurrentFPId,
					UserRealName = userLogin.RealName
				};
				return new ObjectResult(newResult);
			}
			catch (Exception exc)
			{
				return this.BadRequest(exc.ToString());
			}
		}

		/// <summary>
		/// Logs a session out by user and session id taken from the query string, and writes a
		/// logout event.
		/// </summary>
		[Microsoft.AspNetCore.Mvc.Produces("application/json")]
		[Microsoft.AspNetCore.Mvc.Route("delsession")]
		[SwaggerOperation(Tags = new[] { "Auth API" })]
		[HttpDelete]
		[Authorize]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200, Type = typeof(bool))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400, Type = typeof(string))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(401)]
		public IActionResult RemoveUserSession([FromQuery] TadbirUserSessionModel tadbirUserSessionModel)
		{
			try
			{
				var userSession = this._sysDataAccessLayer.GetUserSession(tadbirUserSessionModel.UserId, tadbirUserSessionModel.SessionId, out var exceptionStr);

				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);

				if (userSession == null)
					return this.BadRequest("اطلاعات جلسهٔ کاربر یافت نشد.");

				// Both a reported error and a false result end in 400.
				var result = this._sysDataAccessLayer.RemoveUserSession(userSession, out exceptionStr);
				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);

				if (result)
				{
					// Builds the logout event with fixed markers: the general subsystem, FormId
					// -1, ObjId 0 and ObjNo "---".
					var evLog = new EventLog
					{

						UserId = userSession.UserId,
						WSId = userSession.CurrentWorkspaceId,
						SubSystem = (int)SubSystems.GnrlSystem,
						FormId = -1,
						ObjId = 0,
						ObjNo = "---",
						EventId = LanlafenEventLogType.ET_Logout,
						EDesc = "خروج از سیستم",
						EventDate = DateTime.Now,
						EventTime = DateTime.Now,
						LVal = 0,
						DVal = 0.0
					};
					// Returns true only when both the removal and the event log succeed. If
					// logging fails, the session is already removed but the reply is still 400.
					if (this._sysDataAccessLayer.TadbirLogEvent(evLog))
						return new ObjectResult(true);
				}
				return this.BadRequest("RemoveUserSession(userSession) returned false");
			}
			catch (Exception exc)
			{
				return this.BadRequest(exc.ToString());
			}
		}


		#region UsChk

		/// <summary>
		/// Reports whether the calling user holds the given right. sysId, formId and position are
		/// passed straight through as ints.
		/// </summary>
		[HttpGet]
		[Authorize]
		[Microsoft.AspNetCore.Mvc.Route("hasright")]
		[SwaggerOperation(Tags = new[] { "Auth API" })]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200, Type = typeof(string))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400, Type = typeof(string))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(401)]
		public IActionResult HasRight(int sysId, int formId, int position)
		{
			try
			{
				// If the claim is missing, FirstOrDefault yields null, and the resulting exception
				// becomes a 400 with its text. A non-numeric value fails in int.Parse the same
				// way.
				var userId = int.Parse(this.User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
				var hasRightResult = this._sysDataAccessLayer.SEC_GetRight(sysId, formId, position, userId);
				return new ObjectResult(hasRightResult);
			}
			catch (Exception exc)
			{
				return this.BadRequest(exc.ToString());
			}
		}
		#endregion

		#region UseSes

		/// <summary>
		/// Lists the caller's own sessions as rows of strings and marks the one matching
		/// currenSessionId.
		/// </summary>
		[HttpGet]
		[Authorize]
		[Microsoft.AspNetCore.Mvc.Route("sessions")]
		[SwaggerOperation(Tags = new[] { "Auth API" })]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200, Type = typeof(string[][]))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400, Type = typeof(string))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(401)]
		public IActionResult GetUserSessions(Guid currenSessionId)
		{
			try
			{
				var userId = int.Parse(this.User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
				// The name is looked up once, since every session listed here belongs to the
				// caller.
				var userRealName = this._sysDataAccessLayer.GetUserServiceLogin(userId).RealName;

				var result = new List<string[]>();

				var usersessions = this._sysDataAccessLayer.GetUserSessions(userId, out var exceptStr);
				if (!string.IsNullOrEmpty(exceptStr))
					return this.BadRequest(exceptStr);

				// Orders the sessions oldest first by LoginTime, with ties broken by LastRenewal,
				// also ascending.
				Array.Sort(usersessions, (a, b) => a.LoginTime > b.LoginTime ? 1 : a.LoginTime == b.LoginTime && a.LastRenewal > b.LastRenewal ? 1
					: a.LoginTime == b.LoginTime && a.LastRenewal == b.LastRenewal ? 0 : a.LoginTime == b.LoginTime && a.LastRenewal < b.LastRenewal ? -1 : -1);

				foreach (var session in usersessions)
				{
					// Each row has eight strings: name, IP, login time, last renewal, app name,
					// session id, "True" or "False" for the current session, and user id.
					result.Add(new[]
					{
						userRealName,
						session.IpAddress,
						this._GetSessionTime(session.LoginTime),
						this._GetSessionTime(session.LastRenewal),
						session.AppName, 
						session.SessionId.ToString(),
						(session.SessionId == currenSessionId).ToString(),
						session.UserId.ToString()
					});
				}
				return new ObjectResult(result.ToArray());
			}
			catch (Exception exception)
			{
				return this.BadRequest(exception.ToString());
			}
		}

		/// <summary>
		/// Lists the sessions of all users, and only for admins; anyone else gets 403. Rows have
		/// the same layout and order as in GetUserSessions.
		/// </summary>
		[HttpGet]
		[Authorize]
		[Microsoft.AspNetCore.Mvc.Route("onlinesessions")]
		[SwaggerOperation(Tags = new[] { "Auth API" })]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200, Type = typeof(string[][]))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400, Type = typeof(string))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(401)]
		public IActionResult GetAllUsersSessions(Guid currenSessionId)
		{
			try
			{
				var userId = int.Parse(this.User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
				if (!this._sysDataAccessLayer.IsAdmin(userId))   // if the user is tadbir user$administrator
					return StatusCode(403, "دسترسی مشاهدهٔ جلسات همهٔ کاربران منحصرا در اختیار مدیر سیستم است.");

				var sessions = this._sysDataAccessLayer.GetAllUsersSessions(out var exceptStr);

				if (!string.IsNullOrEmpty(exceptStr))
					return this.BadRequest(exceptStr);

				Array.Sort(sessions, (a, b) => a.LoginTime > b.LoginTime ? 1 : a.LoginTime == b.LoginTime && a.LastRenewal > b.LastRenewal ? 1
					: a.LoginTime == b.LoginTime && a.LastRenewal == b.LastRenewal ? 0 : a.LoginTime == b.LoginTime && a.LastRenewal < b.LastRenewal ? -1 : -1);

				var result = new List<string[]>();
				foreach (var session in sessions)
				{
					// The real name is fetched per session, so there is one user lookup for each
					// row.
					result.Add(new[]
					{
						this._sysDataAccessLayer.GetUserServiceLogin(session.UserId).RealName,
						session.IpAddress,
						this._GetSessionTime(session.LoginTime),
						this._GetSessionTime(session.LastRenewal),
						session.AppName,
						session.SessionId.ToString(),
						(session.SessionId == currenSessionId).ToString(),
						session.UserId.ToString()
					});
				}
				return new ObjectResult(result.ToArray());
			}
			catch (Exception exc)
			{
				return this.BadRequest(exc.ToString());
			}
		}

		/// <summary>
		/// Formats a time as Persian calendar year/month/day with a 24-hour hour and minute,
		/// zero-padded to 4/2/2 and 2:2 digits.
		/// </summary>
		private string _GetSessionTime(DateTime dateTime)
		{
			try
			{
				var pc = new System.Globalization.PersianCalendar();
				return
					$"{pc.GetYear(dateTime):D4}/{pc.GetMonth(dateTime):D2}/{pc.GetDayOfMonth(dateTime):D2} {dateTime.Hour:D2}:{dateTime.Minute:D2}";
			}
			catch
			{
				// Dates the Persian calendar cannot convert produce an empty string instead of
				// failing the whole session list.
				return "";
			}
		}

		#endregion

		#region Common

		/// <summary>
		/// Gives the seconds left before the caller's session expires, looked up with the user id
		/// from the token claim.
		/// </summary>
		[HttpGet]
		[Authorize]
		[Microsoft.AspNetCore.Mvc.Route("expirationinseconds")]
		[SwaggerOperation(Tags = new[] { "Auth API" })]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(200, Type = typeof(double))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(400, Type = typeof(string))]
		[Microsoft.AspNetCore.Mvc.ProducesResponseType(401)]
		public IActionResult GetSessionExpirationInSeconds(Guid sessionId)
		{
			try
			{
				var userId = int.Parse(this.User.Claims.FirstOrDefault(c => c.Type == "TadbirUserId").Value);
				var userSession = this._sysDataAccessLayer.GetUserSession(userId, sessionId, out var exceptionStr);

				if (!string.IsNullOrEmpty(exceptionStr))
					return this.BadRequest(exceptionStr);
				// An unknown session yields 0 rather than an error.
				if (userSession == null)
					return new ObjectResult(0d);


				// The result goes negative once the session has expired; for example, a ValidUntil
				// 90 seconds in the past gives -90.
				var remSeconds = (userSession.ValidUntil - DateTime.Now).TotalSeconds;
				return new ObjectResult(remSeconds);
			}
			catch (Exception exc)
			{
				return this.BadRequest(exc.ToString());
			}
		}
		#endregion
	}
#pragma warning restore 1591
}
