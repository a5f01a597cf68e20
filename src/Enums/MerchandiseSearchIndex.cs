/*
 * Numbers the merchandise search fields 0 to 4 in declaration order.
 */
namespace BaseServices.Enums
{
	public enum MerchandiseSearchIndex : int
	{
		NAME = 0,
		COED = 1,
		BARCODE = 2,
		PART_NO = 3,
		SPEC_NO = 4
	}
}
