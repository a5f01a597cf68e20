namespace BaseServices.Enums
{
	/// <summary>
	/// Only one of the three amounts is chosen per value.
	/// </summary>
	public enum AmountType : int
	{
		// Summary:
		//     Get physical amount and not aux amounts.
		MAIN_AMOUNT = 0,
		// Summary:
		//     Get Aux Amount 1 and not physical amount and Aux Amount 2.
		AUX1_AMOUNT = 1,
		// Summary:
		//     Get Aux Amount 2 and not physical amount and Aux Amount 1.
		AUX2_AMOUNT = 2
	}
}
