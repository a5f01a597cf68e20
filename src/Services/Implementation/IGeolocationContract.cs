/*
 * Declares the geolocation operations a caller can depend on without knowing the repository behind
 * them. Every method is asynchronous, takes the per-request APIHeader first, and returns a code
 * with an untyped payload that the caller must cast. Most id parameters default to 0, so a call
 * may leave them out.
 */
using BaseServices.Models;
using System.Threading.Tasks;

namespace BaseServices.Services.Implementation
{
    /// <summary>
    /// Customers' addresses and locations and tour planning (GeolocationRepository). Each method
    /// returns 0 with its data, or an error code with a message or null.
    /// </summary>
    public interface IGeolocationContract
    {
        Task<(int, object)> GetCustomerAddresses(APIHeader header, int customerId = 0);
        Task<(int, object)> InsertGeolocation(APIHeader header, GeoLocation geoLocation);
        Task<(int, object)> InsertCustomerGeolocation(APIHeader header, CustomerGeolocationInfo customerGeolocationInfo);
        Task<(int, object)> DeleteCustomerGeolocation(APIHeader header, int geolocationId = 0);
        Task<(int, object)> SetDefaultGeolocation(APIHeader header, int Id = 0, int customerId = 0);
        Task<(int, object)> GetDefaultGeolocation(APIHeader header, int customerId = 0);
        Task<(int, object)> UpdateAddress(APIHeader header, CustomerGeolocationInfo customerGeolocationInfo = null);
        Task<(int, object)> DeleteGeolocation(APIHeader header, int Id = 0);
        Task<(int, object)> LocationStartToEnd(APIHeader header, int startGeoId = 0, int endGeoId = 0);
        Task<(int, object)> IsRegisteredLocation(APIHeader header, int customerId = 0);
        /// <summary>
        /// With the defaults, the search centres on latitude 0 and longitude 0, covers 1 km, and
        /// leaves notShowOtherTourCustomers unset.
        /// </summary>
        Task<(int, object)> GetCustomerGeolocationsByProximitySearch(APIHeader header, int tourId = 0, double pointLatitude = 0,
            double pointLongitude = 0, int distanceOnKm = 1, bool notShowOtherTourCustomers = false);
    }
}
