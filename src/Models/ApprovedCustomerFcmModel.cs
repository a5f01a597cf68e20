/*
 * Carries one customer's numeric id and name as JSON under the keys customerId and customerName.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class ApprovedCustomerFcmModel : BaseModel
    {
        [JsonProperty("customerId")]
        public int CustomerId;
        [JsonProperty("customerName")]
        public string CustomerName;
    }
}
