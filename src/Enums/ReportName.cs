/*
 * Report ids run from 1 to 5, and no member has the value 0.
 */
namespace BaseServices.Enums
{
	public enum ReportName : int
	{
		MERCH_INVENTORY = 1,
		CARDEX = 2,
		ON_FLOW_MERCH = 3,
		MERCH_STOP_TIME = 4,
		NON_FLOW_MERCH = 5
	}
}
