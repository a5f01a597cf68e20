/*
 * Authentication result codes. Succeeded and FailedInternal are aliases holding 1 and 5, so they
 * compare equal to AuthenticationSuccess and UnknownServerError, and ToString on such a value may
 * return either name.
 */
namespace BaseServices.Enums
{
	public enum LanlafenAuthenticationResultCode : int
	{
		AuthenticationFailure = 0,
		AuthenticationSuccess = 1,
		InvalidServiceAccessType = 2,
		InvalidInputParams = 3,
		DbConnectionError = 4,
		UnknownServerError = 5,
		ClientConnectivityError = 10,
		// The names that the authentication controller uses.
		Succeeded = AuthenticationSuccess,
		FailedInternal = UnknownServerError,
		UserDoesNotHaveAnyWorkspaceAccessGranted = 11,
		UserDoesNotHaveWorkspaceAccessGranted = 12
	}
}
