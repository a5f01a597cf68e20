using System;
namespace MinoTo
{
	/// <summary>
	/// DbFarType mirrors DataType value for value, 0 to 12 and 20 to 22, so the two can be cast
	/// into each other only while both stay in step.
	/// </summary>
	public enum DbFarType : int
	{
		// Summary:
		//     The field is of type Boolean.
		dbFarBoolean = 0,
		// Summary:
		//     The field is of type Long.
		dbFarLong = 1,
		// Summary:
		//     The field is of type Double.
		dbFarDouble = 2,
		// Summary:
		//     The field is of type Text.
		dbFarText = 3,
		// Summary:
		//     The field is of type Date.
		dbFarDate = 4,
		// Summary:
		//     The field is of type Time.
		dbFarTime = 5,
		// Summary:
		//     The field is of type Memo.
		dbFarMemo = 6,
		// Summary:
		//     The field is of type Picture.
		dbFarPicture = 7,
		// Summary:
		//     The field is of type Sound.
		dbFarSound = 8,
		// Summary:
		//     The field is of type Movie.
		dbFarMovie = 9,
		// Summary:
		//     The field is of type internal func.
		dbFarFunc = 20,
		// Summary:
		//     The field is of type internal string func.
		dbFarFuncStr = 21,
		// Summary:
		//     The field is of type internal date func.
		dbFarFuncDt = 22,
		// Summary:
		//     The field is of type LongNum (no mask).
		dbFarLongNum = 10,
		// Summary:
		//     The field is of type LongNum (mask).
		dbFarLongToText = 11,
		// Summary:
		//     The field is of type Short.
		dbFarShort = 12,
		// The names the user-report code uses.
		ftBool = dbFarBoolean, ftInteger = dbFarLong, INTEGER = dbFarLong, ftFloat = dbFarDouble,
		ftString = dbFarText, STRING = dbFarText, ftId = dbFarLongToText, ftDate = dbFarDate, ftTime = dbFarTime, Time = dbFarTime,
		// The names WSDataAccessLayer.CartableListAndAccChart.cs writes a listed report's column types under; a Shamsi date kept as a number has its own.
		ftDouble = dbFarDouble, ftInt = dbFarLong, ftShamsiTime = 13
	}

	/// <summary>
	/// The last three values are 225, 193 and 97, well apart from 1 and 2.
	/// </summary>
	public enum LanlafenColumnFormatType : int
	{
		NormalText = 0,
		// Summary:
		//     Readonly Cell
		RO_CELL = 1,
		// Summary:
		//     ViewTime Cell
		VIEWTIME_CELL = 2,
		VIEWAMOUNT_CELL = 225,
		VIEWDECAMOUNT_CELL = 193,
		VIEWFLOAT_CELL = 97
	}

	/// <summary>
	/// UR_QUICKPRINT is 0 and so is the default value of this type.
	/// </summary>
	public enum URPrintType : int
	{
		// Summary:
		//     Quick print without previewing by user
		UR_QUICKPRINT = 0,
		// Summary:
		//     Normal print type.
		UR_NORMPRINT = 1,
		// Summary:
		//     Print by Crystal Reports
		UR_CRYSTAL = 2
	}

}
