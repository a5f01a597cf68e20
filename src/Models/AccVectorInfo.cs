/*
 * Carries one account row's code, name, parent account and level, all as nullable strings, for
 * JSON exchange.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
	public class AccVectorInfo : BaseModel
	{
		[CodePage(NeedsToConvert = false)]
		[JsonProperty("code")]
		public string? Code { get; set; }

		/// <summary>
		/// AccountName is the only property here flagged NeedsToConvert = true; the other three are
		/// flagged false.
		/// </summary>
		[CodePage(NeedsToConvert = true)]
		[JsonProperty("accountName")]
		public string? AccountName { get; set; }
		
		[CodePage(NeedsToConvert = false)]
		[JsonProperty("parentAccount")]
		public string? ParentAccount { get; set; }

		[CodePage(NeedsToConvert = false)]
		[JsonProperty("accLevel")]
		public string? AccLevel { get; set; }
	}
}
