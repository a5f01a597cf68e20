/*
 * FR_ values 0 to 4 name single operations, 1023 and 1024 name the all-values, and 100, 200 and
 * 1100 are separate codes.
 */
namespace BaseServices.Enums
{
	public enum OperationType : int
	{
		FR_ALL_OPERATION = 1024,
		FR_PURCHASE = 0,
		FR_SALES = 1,
		FR_P_RETURN = 2,
		FR_S_RETURN = 3,
		FR_PRESALES = 4,
		FR_ALL = 1023,
		RECEIPT_ORDER = 100,
		RECEIPT = 200,
		ORDER = 1100
	}
}
