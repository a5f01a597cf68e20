/*
 * Six inventory query kinds numbered 0 to 5, where each odd value is the LOGICAL_ form of the
 * value just below it.
 */
namespace BaseServices.Enums
{
	public enum InventoryReportType : int
	{
		INVENTORY_QUERY = 0,
		LOGICAL_INVENTORY_QUERY = 1,
		INVENTORY_STOCK_QUERY = 2,
		LOGICAL_INVENTORY_STOCK_QUERY = 3,
		INVENTORY_STOCK_CABINET_QUERY = 4,
		LOGICAL_INVENTORY_STOCK_CABINET_QUERY = 5
	}
}
