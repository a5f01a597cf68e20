/*
 * Apart from None, each value is a distinct power of two (1, 2, 4, 8).
 */
namespace BaseServices.Enums
{
	public enum LanlafenServiceAccesType : int
	{
		None = 0,
		Desktop = 1,
		Web = 2,
		Android = 4,
		ThirdParty = 8
	}
}
