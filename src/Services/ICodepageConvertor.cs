namespace BaseServices.Services
{
	/// <summary>
	/// Each pair converts in both directions, with text conversion kept separate from number
	/// conversion.
	/// </summary>
	public interface ICodepageConvertor
	{
		// * Latin to Persian & Arabic
		string toLanlafen(string input);
		// * Persian & Arabic to Latin
		string fromLanlafen(string input);
		// * Latin to Persian & Arabic Number
		string numsToLanlafen(string input);
		// * Persian & Arabic Number to Latin
		string numsFromLanlafen(string input);

		// * Persian & Arabic Number to Latin Number
		string latinizeNumbers(string input);
		// * Latin Number to Persian & Arabic Number
		string persianizeNumbers(string input);
	}
}
