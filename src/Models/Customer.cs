/*
 * Customers and their groups share one shape: each derives from BaseModel, which gives every
 * instance a code-page converter, and their text properties carry CodePage(NeedsToConvert = true)
 * to flag them for conversion. Each JsonProperty name equals its C# property name, so the JSON
 * keys match the property names exactly. Numeric columns and Email carry no flag, so only the
 * marked strings are subject to conversion.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    /// <summary>
    /// A row of __Customer__ (and of __Android__Customer__, the customers requested from the
    /// mobile app): its text columns are kept in the databases' code page. AccId, FAccId, CCId and
    /// PrjId are the customer's account vector; GroupId names its row of __CustomerGroup__.
    /// </summary>
    public class Customer : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        [JsonProperty("Name"), CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        [JsonProperty("SubscriptionNo"), CodePage(NeedsToConvert = true)]
        public string SubscriptionNo { get; set; }

        [JsonProperty("Credit")]
        public double Credit { get; set; }

        [JsonProperty("Discount1")]
        public double Discount1 { get; set; }

        [JsonProperty("Discount2")]
        public double Discount2 { get; set; }

        [JsonProperty("PhoneNo"), CodePage(NeedsToConvert = true)]
        public string PhoneNo { get; set; }

        [JsonProperty("MobileNo"), CodePage(NeedsToConvert = true)]
        public string MobileNo { get; set; }

        [JsonProperty("FaxNo"), CodePage(NeedsToConvert = true)]
        public string FaxNo { get; set; }

        [JsonProperty("EcCode"), CodePage(NeedsToConvert = true)]
        public string EcCode { get; set; }

        [JsonProperty("Address"), CodePage(NeedsToConvert = true)]
        public string Address { get; set; }

        /// <summary>
        /// Email is the only string here without the CodePage flag.
        /// </summary>
        [JsonProperty("Email")]
        public string Email { get; set; }

        [JsonProperty("CDesc"), CodePage(NeedsToConvert = true)]
        public string CDesc { get; set; }

        [JsonProperty("GroupId")]
        public int GroupId { get; set; }

        /// <summary>
        /// Kept beside GroupId; nothing in this class checks that the name belongs to the group the
        /// id names.
        /// </summary>
        [JsonProperty("GroupName"), CodePage(NeedsToConvert = true)]
        public string GroupName { get; set; }

        [JsonProperty("Province"), CodePage(NeedsToConvert = true)]
        public string Province { get; set; }

        [JsonProperty("City"), CodePage(NeedsToConvert = true)]
        public string City { get; set; }

        [JsonProperty("Zone"), CodePage(NeedsToConvert = true)]
        public string Zone { get; set; }

        [JsonProperty("Type")]
        public int Type { get; set; }

        [JsonProperty("Active")]
        public int Active { get; set; }

        /// <summary>
        /// A string, like Account.FullId, while the other three parts of the vector (FAccId, CCId,
        /// PrjId) are int ids.
        /// </summary>
        [JsonProperty("AccId")]
        public string AccId { get; set; }

        [JsonProperty("FAccId")]
        public int FAccId { get; set; }

        [JsonProperty("CCId")]
        public int CCId { get; set; }

        [JsonProperty("PrjId")]
        public int PrjId { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}

namespace BaseServices.Models
{
    /// <summary>A row of __CustomerGroup__.</summary>
    public class CustomerGroup : BaseModel
    {
        [JsonProperty("Id")]
        public int Id { get; set; }

        /// <summary>
        /// Flagged for code-page conversion like Customer.Name, so group names follow the same
        /// conversion rule as customer text.
        /// </summary>
        [JsonProperty("Name"), CodePage(NeedsToConvert = true)]
        public string Name { get; set; }

        [JsonProperty("FPId")]
        public int FPId { get; set; }
    }
}
