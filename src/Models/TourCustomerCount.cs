/*
 * Reports a tour together with its customer list and two customer counts, all set by the only
 * constructor.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class TourCustomerCount : BaseModel
    {
        /// <summary>
        /// The counts are passed in, not derived from tourCustomerList, so nothing here ties
        /// CustomerCount to the list's Count or ActiveCustomerCount to how many entries have Active
        /// set.
        /// </summary>
        public TourCustomerCount(Tour tour, List<TourCustomer> tourCustomerList, int allTourCustomersCount, int activeTourCustomersCount)
        {
            this.Tour = tour;
            this.TourCustomerList = tourCustomerList;
            this.CustomerCount = allTourCustomersCount;
            this.ActiveCustomerCount = activeTourCustomersCount;
        }


        [JsonProperty("Tour")]
        public Tour Tour { get; set; }

        [JsonProperty("TourCustomerList")]
        public List<TourCustomer> TourCustomerList { get; set; }

        [JsonProperty("CustomerCount")]
        public int CustomerCount { get; set; }

        [JsonProperty("ActiveCustomerCount")]
        public int ActiveCustomerCount { get; set; }
    }
}
