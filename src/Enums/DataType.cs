using System;
namespace BaseServices.Enums
{
	/// <summary>
	/// Numbers are not in order: 10 to 12 come after 20 to 22, and both Date and Time map to
	/// DateTime.
	/// </summary>
	internal enum DataType : int
	{
		// Summary:
		//     The field is of type Boolean.
		Boolean = 0,
		// Summary:
		//     The field is of type Long.
		Long = 1,
		// Summary:
		//     The field is of type Double.
		Double = 2,
		// Summary:
		//     The field is of type Text.
		Text = 3,
		// Summary:
		//     The field is of type DateTime.
		Date = 4,
		// Summary:
		//     The field is of type DateTime.
		Time = 5,
		// Summary:
		//     The field is of type Memo.
		Memo = 6,
		// Summary:
		//     The field is of type PictureType.
		Picture = 7,
		// Summary:
		//     The field is of type SoundType.
		Sound = 8,
		// Summary:
		//     The field is of type MovieType.
		Movie = 9,
		// Summary:
		//     The field is of type internal func.
		Func = 20,
		// Summary:
		//     The field is of type internal func of type string.
		FuncStr = 21,
		// Summary:
		//     The field is of type internal func of type date.
		FuncDt = 22,
		// Summary:
		//     The field is of type LongNum (no mask).
		LongNum = 10,
		// Summary:
		//     The field is of type LongNum (mask).
		LongToText = 11,
		// Summary:
		//     The field is an integer (Short).
		Short = 12
	}
}
