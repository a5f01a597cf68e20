/*
 * Event log codes: ET_ values 201 to 209 cover login, password, workspace backup and interface
 * events, and ST_ values 401 and 402 cover customer and sales order inserts.
 */
namespace BaseServices.Enums
{
	public enum LanlafenEventLogType : int
	{
		ET_Login = 201,
		ET_Logout = 202,
		ET_ChangePassword = 203,
		ET_ResetPassword_SendEmail = 204,
		ET_ResetPassword_SavePass = 205,
		ET_Failure_Login = 206,
		ET_WS_Back_Up_Successful = 207,
		ET_WS_Back_Up_Failure = 208,
		ET_INTERFACE_EXCEPTION = 209,
		ST_INSERT_CUSTOMER = 401,
		ST_INSERT_SALESORDER = 402
	}
}
