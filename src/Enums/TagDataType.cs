/*
 * Three tag data kinds numbered 1 to 3; no member has the value 0.
 */
namespace BaseServices.Enums
{
	public enum TagDataType : int
	{
		FIRST = 1,
		SECOND = 2,
		THIRD = 3
	}
}
