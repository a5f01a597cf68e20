/*
 * Pairs a tour with a list of CustomerInfo entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class TourCustomerInfo : BaseModel
    {
        /// <summary>
        /// The parameterless constructor starts with a new Tour and an empty list, so neither
        /// property is null; the other constructor keeps whatever it is given, null included.
        /// </summary>
        public TourCustomerInfo()
        {
            Tour = new Tour();
            CustomerInfoList = new List<CustomerInfo>();
        }
        public TourCustomerInfo(Tour tour, List<CustomerInfo> customerInfoList)
        {
            this.Tour = tour;
            this.CustomerInfoList = customerInfoList;
        }

        [JsonProperty("Tour")]
        public Tour Tour { get; set; }

        [JsonProperty("CustomerInfoList")]
        public List<CustomerInfo> CustomerInfoList { get; set; }
    }
}
