/*
 * Accounting is 0 and Payroll is 1; ISysDataAccessLayer records one of these as a user's last
 * workspace type.
 */
namespace BaseServices.Enums
{
    public enum WorkspaceType : int
	{
		Accounting=0,
		Payroll=1
	}
}
