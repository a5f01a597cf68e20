/*
 * Combines TourVisit, TourCustomer, Customer, ACCVector and GeoLocation objects into one JSON
 * object.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class CustomerInfo : BaseModel
    {
        /// <summary>
        /// Allocates an empty object for every member, so none is null; Newtonsoft.Json uses this
        /// constructor, so a JSON key that is absent leaves that member empty rather than null.
        /// </summary>
        public CustomerInfo()
        {
            this.TourVisit = new TourVisit();
            this.TourCustomer = new Models.TourCustomer();
            this.Customer = new Customer();
            this.ACCVector = new Models.ACCVector();
            this.GeoLocation = new GeoLocation();
        }
        /// <summary>
        /// Every parameter is optional, yet new CustomerInfo() still binds to the parameterless
        /// overload; a call such as new CustomerInfo(customer: c) leaves the other four members
        /// null.
        /// </summary>
        public CustomerInfo(TourCustomer tourCustomer = null, Customer customer = null, ACCVector aCCVector = null, GeoLocation geoLocation = null, TourVisit tourVisit = null)
        {
            this.TourCustomer = tourCustomer;
            this.Customer = customer;
            this.ACCVector = aCCVector;
            this.GeoLocation = geoLocation;
            this.TourVisit = tourVisit;
        }

        [JsonProperty("TourVisit")]
        public TourVisit TourVisit { get; set; }

        [JsonProperty("TourCustomer")]
        public TourCustomer TourCustomer { get; set; }

        [JsonProperty("Customer")]
        public Customer Customer { get; set; }

        [JsonProperty("ACCVector")]
        public ACCVector ACCVector { get; set; }

        [JsonProperty("GeoLocation")]
        public GeoLocation GeoLocation { get; set; }
    }
}
