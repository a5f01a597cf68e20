using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// Serializes with camelCase names, unlike the PascalCase names of the other models. Date is a
    /// plain string and is not reformatted.
    /// </summary>
    public class CustomerCredit : BaseModel
    {
        /// <summary>
        /// Account Level's Column
        /// </summary>
        [JsonProperty("accId")]
        public string AccId { get; set; }

        /// <summary>
        /// Currency
        /// </summary>
        [JsonProperty("faccId")]
        public int FAccId { get; set; }

        /// <summary>
        /// Cost Center
        /// </summary>
        [JsonProperty("ccId")]
        public int CCId { get; set; }

        /// <summary>
        /// Project
        /// </summary>
        [JsonProperty("prjId")]
        public int PrjId { get; set; }

        /// <summary>
        /// Customer
        /// </summary>
        [JsonProperty("customerId")]
        public int CustomerId { get; set; }

        /// <summary>
        /// Date
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; }
    }
}
