/*
 * Maps a JSON record of a MerchId, an FPId and two double percentages, with the effect date kept
 * as a DateTime behind a string property.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace BaseServices.Models
{
    public class MerchTax
    {
		/// <summary>
		/// Id
		/// </summary>		
		[JsonProperty("Id")]
		public int Id { get; set; }
		
		/// <summary>
		/// MerchId
		/// </summary>		
		[JsonProperty("MerchId")]
		public int MerchId { get; set; }
		
		/// <summary>
		/// TaxPercent
		/// </summary>		
		[JsonProperty("TaxPercent")]
		public double TaxPercent { get; set; }
		
		/// <summary>
		/// AvarezPercent
		/// </summary>		
		[JsonProperty("AvarezPercent")]
		public double AvarezPercent { get; set; }
		
		/// <summary>
		/// FPId
		/// </summary>		
		[JsonProperty("FPId")]
		public int FPId { get; set; }
	
	
		/// <summary>
		/// EffectDate
		/// </summary>
        private DateTime EffectDate;
        /// <summary>
        /// The JSON key EffectDate binds to this string property, not to the private field of the
        /// same name. An instance whose date was never set reports default(DateTime), formatted
        /// with DateUtil.DATE_TIME_FORMATING.
        /// </summary>
        [JsonProperty("EffectDate")]
		public string _EffectDate
		{
			get
			{
				return EffectDate.ToString(DateUtil.DATE_TIME_FORMATING);
			}
			set
			{
				EffectDate = DateUtil.String2Date(value);
			}
		}

	}
}
