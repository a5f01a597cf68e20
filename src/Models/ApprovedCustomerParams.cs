using Newtonsoft.Json;
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class ApprovedCustomerParams : BaseModel
    {
        /// <summary>
        /// Holds the raw value that was set; conversion happens only when the value is read.
        /// </summary>
        private string _CustomerName;

        /// <summary>
        /// Stays null when the key is missing from the input.
        /// </summary>
        [JsonProperty("Tokens")]
        public List<string> Tokens { get; set; }

        [JsonProperty("CustomerId")]
        public int CustomerId { get; set; }

        [JsonProperty("CustomerName")]
        public string CustomerName
        {
            // Reads are decoded with fromLanlafen, but the setter stores the value unchanged, so a
            // round trip does not re-encode it.
            get { return _codepageService.fromLanlafen(_CustomerName); }
            set
            {
                _CustomerName = value;
            }
        }
    }
}
