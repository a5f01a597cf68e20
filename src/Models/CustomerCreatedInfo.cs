/*
 * Bundles a Customer, its Account, its DetailAcc and its AccVsDetail links into one JSON object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class CustomerCreatedInfo : BaseModel
    {
        /// <summary>
        /// Creates empty Customer, Account and DetailAcc objects so callers can fill them directly,
        /// but leaves AccVsDetails null, so that list must be assigned before items are added.
        /// </summary>
        public CustomerCreatedInfo()
        {
            this.Customer = new Customer();
            this.Account = new Account();
            this.DetailAcc = new DetailAcc();
        }
        public CustomerCreatedInfo(Customer customer, Account account, DetailAcc detailAcc, List<AccVsDetail> accVsDetails)
        {
            this.Customer = customer;
            this.Account = account;
            this.DetailAcc = detailAcc;
            this.AccVsDetails = accVsDetails;
        }

        [JsonProperty("Customer")]
        public Customer Customer { get; set; }

        [JsonProperty("Account")]
        public Account Account { get; set; }

        [JsonProperty("DetailAcc")]
        public DetailAcc DetailAcc { get; set; }

        [JsonProperty("AccVsDetails")]
        public List<AccVsDetail> AccVsDetails { get; set; }
    }
}
