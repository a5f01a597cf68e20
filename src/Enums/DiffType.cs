/*
 * Numbers NONE as 0 and DIFF1 through DIFF5 as 1 through 5.
 */
namespace BaseServices.Enums
{
	public enum DiffType : int
	{
		NONE = 0,
		DIFF1 = 1,
		DIFF2 = 2,
		DIFF3 = 3,
		DIFF4 = 4,
		DIFF5 = 5
	}
}
