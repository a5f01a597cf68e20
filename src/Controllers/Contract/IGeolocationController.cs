/*
 * Lists the geolocation actions: one synchronous city lookup, then async actions that read and
 * change customers' stored addresses and locations, pair two stored locations, and pass
 * coordinates or map settings on to the map web service. Unlike the customer contract, no
 * serviceCode here has a default, so every caller through this interface must pass it.
 */
using System.Threading.Tasks;
using BaseServices.Models;
using Microsoft.AspNetCore.Mvc;

namespace BaseServices.Controllers.Contract
{
    /// <summary>
    /// api/geolocation: capital cities, customers' addresses and locations, tour planning and the
    /// map web service (GeolocationController).
    /// </summary>
    interface IGeolocationController
    {
        /// <summary>
        /// The only member that returns IActionResult directly rather than a Task, so an
        /// implementation has to finish its work without awaiting.
        /// </summary>
        IActionResult GetCapitalCities(int serviceCode, string filter, bool isCapital);
        Task<IActionResult> GetCustomerAddresses(int serviceCode, int customerId);
        Task<IActionResult> InsertGeolocation(int serviceCode, GeoLocation geoLocation);
        Task<IActionResult> InsertCustomerGeolocation(int serviceCode, CustomerGeolocationInfo customerGeolocationInfo);
        Task<IActionResult> DeleteCustomerGeolocation(int serviceCode, int Id);
        Task<IActionResult> SetDefaultGeolocation(int serviceCode, int Id, int customerId);
        Task<IActionResult> GetDefaultGeolocation(int serviceCode, int customerId);
        Task<IActionResult> UpdateAddress(int serviceCode, CustomerGeolocationInfo customerGeolocationInfo);
        Task<IActionResult> DeleteGeolocation(int serviceCode, int Id);
        Task<IActionResult> LocationStartToEnd(int serviceCode, int startGeoId, int endGeoId);
        Task<IActionResult> IsRegisteredLocation(int serviceCode, int customerId);
        Task<IActionResult> ReverseGeocoding(int serviceCode, double latitude, double longitude);
        Task<IActionResult> SearchApi(int serviceCode, double latitude, double longitude, string input);
        Task<IActionResult> StaticMap(int serviceCode, string type, int zoom, string center, int width, int height, string marker);
        /// <summary>
        /// The radius distanceOnKm is an int, so it takes whole kilometres only.
        /// </summary>
        Task<IActionResult> GetCustomerGeolocationsByProximitySearch(int serviceCode, int tourId, double pointLatitude,
            double pointLongitude, int distanceOnKm, bool notShowOtherTourCustomers);
    }
}
