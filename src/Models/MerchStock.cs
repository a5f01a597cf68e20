using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Links a goods item to a stock through MerchId and StockId for one fiscal period. No field is
    /// converted or checked.
    /// </summary>
    public class MerchStock
    {
		/// <summary>
		/// MerchId
		/// </summary>
		[JsonProperty("MerchId")]
		public int MerchId { get; set; }
		
		/// <summary>
		/// StockId
		/// </summary>
		[JsonProperty("StockId")]
		public int StockId { get; set; }
		
		/// <summary>
		/// OpCode
		/// </summary>
		[JsonProperty("OpCode")]
		public int OpCode { get; set; }
		
		/// <summary>
		/// TopMerchId
		/// </summary>
		[JsonProperty("TopMerchId")]
		public int TopMerchId { get; set; }
		
		/// <summary>
		/// FPId
		/// </summary>
		[JsonProperty("FPId")]
		public int FPId { get; set; }
    }
}
