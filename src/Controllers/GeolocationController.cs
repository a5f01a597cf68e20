/*
 * Serves geolocation HTTP endpoints under api/geolocation. Most actions follow one path: read the
 * API header from the request, pass it with the query or body values to the injected geolocation
 * contract, and turn the returned (responseCode, data) pair into a response. A code of 0 gives an
 * ObjectResult wrapping the data as a successful operation. Any other code gives a 400 whose error
 * string joins the serviceCode parameter and that code with a hyphen. The capital-city list is
 * read from a local JSON file instead, and the reverse-geocoding, search and static-map actions
 * call an external map API whose base address and key come from configuration.
 */
using BaseServices.Controllers.Contract;
using BaseServices.Enums;
using BaseServices.Filters;
using BaseServices.Models;
using BaseServices.Services.Implementation;
using BaseServices.Services.Implementation.Utility;
using BaseServices.Util;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BaseServices.Controllers
{
    /// <summary>
    /// The named CORS policy applies to every action. Most actions also need Authorize plus the
    /// user-service and version filters, but GetCapitalCities has none of these and StaticMap has
    /// only Authorize.
    /// </summary>
    [Produces("application/json")]
    [Route("api/geolocation")]
    [ApiController]
    [EnableCors("LanlafenCorsPolicy")]
    public class GeolocationController : ControllerBase, IGeolocationController
    {
        /// <summary>
        /// Read only by the three map-service actions, for the key under Android:NeshanServiceKey
        /// and the base address under Android:NeshanBaseAddress.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Handles every action except the capital-city list and the three map-service calls. Each
        /// of its methods is awaited and yields (responseCode, data), where 0 means success.
        /// </summary>
        private readonly IGeolocationContract _geolocationContract;
        /// <summary>
        /// Both arguments are kept as given. Each action then depends only on these two fields and
        /// the current Request.
        /// </summary>
        public GeolocationController(IGeolocationContract geolocationContract, IConfiguration config)
        {
            _geolocationContract = geolocationContract;
            _config = config;
        }

        /// <summary>
        /// دریافت شهر های مرکز استان
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("cities")]
        public IActionResult GetCapitalCities(int serviceCode = (int)ServiceCode.GEOLOCATION_CAPITAL_CITY, string filter = "", bool isCapital = true)
        {
            // Assigned inside the using block. If reading or parsing throws, the exception leaves
            // the action before Count is read.
            List<CitiesGeolocation> cities = null;
            // The relative path is resolved against the process's current working directory. The
            // file is read and deserialized again on every request, so edits to it take effect
            // without a restart.
            using (StreamReader sr = new StreamReader("geo_location.json"))
            {
                string json = sr.ReadToEnd();
                // The geolocation collection must be present in the parsed object, since the query
                // below dereferences it directly.
                var details = JsonConvert.DeserializeObject<ListGeolocation>(json);
                // Keeps capitals whose City contains filter as an ordinal, case-sensitive
                // substring, then sorts by City. A null filter becomes "", which every City
                // contains, so null and empty both return all capitals. For example, filter "Ab"
                // keeps a city containing "Ab" but not one containing only "ab".
                cities = details.geolocation.Where(geo => geo.IsCapital).Where(geo => geo.City.Contains(filter ?? "")).OrderBy(geo => geo.City).ToList();
            }

            // Used here only to choose the language of the error response; the success branch
            // passes a constant true instead.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            // An empty result, whether from no matches or an empty file, is reported as a 400
            // rather than as an empty success.
            if (cities.Count == 0)
            {
                // The suffix is fixed at 0, so a serviceCode of 1200 gives "1200-0". Because
                // serviceCode is a query parameter, a caller can change this prefix, but not the
                // ServiceCode enum passed to the wrapper.
                var errorCode = $"{serviceCode}-{0}";
                return BadRequest(new WrapperResponse<object>(ServiceCode.GEOLOCATION_CAPITAL_CITY, errorCode, apiHeader.IsPersian));
            }
            // The sorted list itself is the data payload.
            return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, cities, true));
        }

        /// <summary>
        /// دریافت آدرس های مشتری
        /// </summary>
        /// <returns></returns>
        [Route("customerAddresses")]
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        public async Task<IActionResult> GetCustomerAddresses(int serviceCode = (int)ServiceCode.GEOLOCATION_CUSTOMER_ADDR, int customerId = 0)
        {
            // Extracted before the contract call because the contract receives it and the error
            // branch needs its IsPersian flag.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data) = await _geolocationContract.GetCustomerAddresses(apiHeader, customerId);
            // Only 0 counts as success. Any other code is copied into the error string unchanged,
            // so responseCode 3 with serviceCode 1201 becomes "1201-3".
            if (responseCode == 0)
            {
                // data is forwarded exactly as the contract returned it.
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                var errorCode = $"{serviceCode}-{responseCode}";
                // The enum passed here is fixed for this action, while errorCode carries the
                // caller-adjustable serviceCode.
                return BadRequest(new WrapperResponse<object>(ServiceCode.GEOLOCATION_CUSTOMER_ADDR, errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// ثبت موقعیت مکانی جدید
        /// </summary>
        /// <returns></returns>
        [Route("add")]
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        public async Task<IActionResult> InsertGeolocation(int serviceCode = (int)ServiceCode.GEOLOCATION_INSERT, [FromBody] GeoLocation geoLocation = null)
        {
            // geoLocation comes from the JSON body and is forwarded without checks, so validating
            // it is left to the contract.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data) = await _geolocationContract.InsertGeolocation(apiHeader, geoLocation);
            // Same 0-means-success rule as the other delegating actions.
            if (responseCode == 0)
            {
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                // The prefix is the serviceCode parameter and the suffix is the contract's code.
                var errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_INSERT), errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// ثبت مشخصات موقعیت مکانی مشتری
        /// </summary>
        /// <returns></returns>
        [Route("addCustomerGeolocation")]
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        public async Task<IActionResult> InsertCustomerGeolocation(int serviceCode = (int)ServiceCode.GEOLOCATION_INSERT_CUSTOMER_GEOLOCATION, [FromBody] CustomerGeolocationInfo customerGeolocationInfo = null)
        {
            // customerGeolocationInfo is bound from the body and forwarded unchecked to the
            // contract.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data) = await _geolocationContract.InsertCustomerGeolocation(apiHeader, customerGeolocationInfo);
            if (responseCode == 0)
            {
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                var errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_INSERT_CUSTOMER_GEOLOCATION), errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// حذف آدرس مشتری
        /// </summary>
        /// <returns></returns>
        [Route("deleteCustomerGeolocation")]
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        public async Task<IActionResult> DeleteCustomerGeolocation(int serviceCode = (int)ServiceCode.GEOLOCATION_DELETE_CUSTOMER_GEOLOCATION, int Id = 0)
        {
            // Id defaults to 0 when absent from the query, and the contract receives that 0 rather
            // than a rejection here. This delete is exposed as a GET route.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data) = await _geolocationContract.DeleteCustomerGeolocation(apiHeader, Id);
            if (responseCode == 0)
            {
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                var errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_DELETE_CUSTOMER_GEOLOCATION), errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// برگردان  تنظیم آدرس پیش فرض
        /// </summary>
        /// <returns></returns>
        [Route("setdefault")]
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        public async Task<IActionResult> SetDefaultGeolocation(int serviceCode = (int)ServiceCode.GEOLOCATION_SET_DEFAULT, int Id = 0, int customerId = 0)
        {
            // Id and customerId both default to 0 when omitted, and the contract decides what a 0
            // means for either.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data) = await _geolocationContract.SetDefaultGeolocation(apiHeader, Id, customerId);
            if (responseCode == 0)
            {
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                var errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_SET_DEFAULT), errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// برگردان  تنظیم آدرس پیش فرض
        /// </summary>
        /// <returns></returns>
        [Route("getdefault")]
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        public async Task<IActionResult> GetDefaultGeolocation(int serviceCode = (int)ServiceCode.GEOLOCATION_GET_DEFAULT, int customerId = 0)
        {
            // customerId defaults to 0 and is passed through as is.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data) = await _geolocationContract.GetDefaultGeolocation(apiHeader, customerId);
            if (responseCode == 0)
            {
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                var errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_GET_DEFAULT), errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// ویرایش آدرس
        /// </summary>
        /// <returns></returns>
        [Route("updateAddress")]
        [HttpPost]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        public async Task<IActionResult> UpdateAddress(int serviceCode = (int)ServiceCode.GEOLOCATION_UPDATE_ADDR, CustomerGeolocationInfo customerGeolocationInfo = null)
        {
            // Unlike InsertCustomerGeolocation, this parameter has no FromBody attribute. The
            // ApiController attribute's inference for complex types still binds it from the
            // request body.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data) = await _geolocationContract.UpdateAddress(apiHeader, customerGeolocationInfo);
            if (responseCode == 0)
            {
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                var errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_UPDATE_ADDR), errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// حذف موقعیت مکانی
        /// </summary>
        /// <returns></returns>
        [Route("delete")]
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        public async Task<IActionResult> DeleteGeolocation(int serviceCode = (int)ServiceCode.GEOLOCATION_DELETE, int Id = 0)
        {
            // Id defaults to 0 and reaches the contract unchanged. As with the other deletes, the
            // route is a GET.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data) = await _geolocationContract.DeleteGeolocation(apiHeader, Id);
            if (responseCode == 0)
            {
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                var errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_DELETE), errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// موقعیت شروع تا مقصد
        /// </summary>
        /// <returns></returns>
        [Route("starttoend")]
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        public async Task<IActionResult> LocationStartToEnd(int serviceCode = (int)ServiceCode.GEOLOCATION_LOCATION_S2E, int startGeoId = 0, int endGeoId = 0)
        {
            // Both ids default to 0 and are passed to the contract in start, end order.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data) = await _geolocationContract.LocationStartToEnd(apiHeader, startGeoId, endGeoId);
            if (responseCode == 0)
            {
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                var errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>(ServiceCode.GEOLOCATION_LOCATION_S2E, errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// بررسی اطلاعات تکمیل شده و ثبت موقعیت مکانی مشتری
        /// </summary>
        /// <returns></returns>
        [Route("registery")]
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        public async Task<IActionResult> IsRegisteredLocation(int serviceCode = (int)ServiceCode.GEOLOCATION_IS_REGISTER, int customerId = 0)
        {
            // customerId defaults to 0. The contract's answer is returned as data when its code is
            // 0.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data) = await _geolocationContract.IsRegisteredLocation(apiHeader, customerId);
            if (responseCode == 0)
            {
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                var errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>(ServiceCode.GEOLOCATION_IS_REGISTER, errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// تبدیل موقعیت جغرافیایی به نام مکان
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [Route("reverseGeocoding")]
        public async Task<IActionResult> ReverseGeocoding(int serviceCode = (int)ServiceCode.GEOLOCATION_REVERSE_GEOCODING, double latitude = 0, double longitude = 0)
        {
            // Needed only for IsPersian in the error responses; none of the caller's headers are
            // sent to the map service.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            // The key is sent in an Api-Key header rather than in the URL.
            String neshan_service_key = _config.GetValue<string>("Android:NeshanServiceKey");
            // The base address falls back to the default shown when the setting is absent.
            // Latitude 35.7 and longitude 51.4 give ".../v2/reverse?lat=35.7&lng=51.4".
            string url = $"{_config.GetValue("Android:NeshanBaseAddress", "https://api.neshan.org")}/v2/reverse?lat={latitude}&lng={longitude}";
            try
            {
                // A new client is created and disposed for each call.
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("Api-Key", neshan_service_key);
                    // Network failures and timeouts throw into the catch below. Non-success status
                    // codes do not throw; they take the else branch.
                    HttpResponseMessage response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        // The body is returned as a raw string, so the client receives the
                        // service's JSON encoded as a string inside the wrapper rather than as a
                        // nested object.
                        var ret_value = response.Content.ReadAsStringAsync().Result;
                        return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, ret_value, true));
                    }
                    else
                    {
                        // Interpolating HttpStatusCode yields the enum name, so a 404 gives
                        // "...-NotFound". The numeric 404 is passed separately to the wrapper.
                        var errorCode = $"{serviceCode}-{response.StatusCode}";
                        return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_REVERSE_GEOCODING), errorCode, (int)response.StatusCode, apiHeader.IsPersian));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any thrown exception is reported with the fixed suffix 500, though the HTTP
                // status returned is still 400.
                var errorCode = $"{serviceCode}-{500}";
                // The request URL, including the coordinates, is published with the exception for
                // tracing.
                ExceptionHandlerService.PublishError(ex, url);
                return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_REVERSE_GEOCODING), errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// جستجوی مکان با se api
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [Route("searchApi")]
        public async Task<IActionResult> SearchApi(int serviceCode = (int)ServiceCode.GEOLOCATION_SEARCH_API, double latitude = 0, double longitude = 0, string input = null)
        {
            // Follows the same flow as ReverseGeocoding, against the v1 search endpoint with an
            // added term.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            string neshan_service_key = _config.GetValue<string>("Android:NeshanServiceKey");
            // A null input leaves term empty, giving "...&term=" at the end of the URL.
            string url = $"{_config.GetValue("Android:NeshanBaseAddress", "https://api.neshan.org")}/v1/search?lat={latitude}&lng={longitude}&term={input}";
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("Api-Key", neshan_service_key);
                    HttpResponseMessage response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        // Returned as a raw JSON string, as in ReverseGeocoding.
                        var ret_value = response.Content.ReadAsStringAsync().Result;
                        return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, ret_value, true));
                    }
                    else
                    {
                        // As above, the suffix is the status enum name, and the numeric status
                        // goes to the wrapper.
                        var errorCode = $"{serviceCode}-{response.StatusCode}";
                        return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_SEARCH_API), errorCode, (int)response.StatusCode, apiHeader.IsPersian));
                    }
                }
            }
            catch (Exception ex)
            {
                // Thrown exceptions use the fixed suffix 500 but return a 400.
                var errorCode = $"{serviceCode}-{500}";
                ExceptionHandlerService.PublishError(ex, url);
                return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_SEARCH_API), errorCode, apiHeader.IsPersian));
            }
        }

        /// <summary>
        /// تهیه نقشه
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [Route("staticMap")]
        public async Task<IActionResult> StaticMap(int serviceCode = (int)ServiceCode.GEOLOCATION_STATIC_MAP,
                                                    string type = "dreamy",
                                                    int zoom = 18,
                                                    string center = null,
                                                    int width = 800,
                                                    int height = 600,
                                                    string marker = "red")
        {
            // Only Authorize guards this action; the user-service and version filters used
            // elsewhere do not run for it.
            String neshan_service_key = _config.GetValue<string>("Android:NeshanServiceKey");
            // Zoom is capped at 19 with no lower bound: zoom=22 becomes 19, while zoom=-3 passes
            // through.
            if(zoom > 19)
                zoom = 19;
            // Created outside the try block and not disposed by this method.
            HttpClient client = new HttpClient();
            // Every parameter goes into the query string as given. center has no default, so
            // omitting it sends "center=" with nothing after it.
            var url = $"{_config.GetValue("Android:NeshanBaseAddress", "https://api.neshan.org")}/v2/static?key={neshan_service_key}&type={type}&zoom={zoom}&center={center}&width={width}&height={height}&marker={marker}";
            try
            {
                // Blocks until the response stream is available. A non-success status makes
                // GetStreamAsync throw, which sends control to the catch.
                var stream = client.GetStreamAsync(new Uri(url)).Result;
                // The whole image is buffered into memory before it is sent, and it is always
                // labeled image/jpeg.
                return File(Stream2byte(stream), "image/jpeg", "");
            }
            catch (Exception ex)
            {
                // Takes the first run of digits anywhere in the exception message, so a message
                // mentioning status 404 gives "404". Any earlier number in the message would be
                // picked instead.
                var neshan_error_code = Regex.Match(ex.Message, @"\d+").Value;
                // A message with no digits falls back to "500".
                if (neshan_error_code.Length == 0)
                    neshan_error_code = "500";
                var errorCode = $"{serviceCode}-{neshan_error_code}";
                // The digits are appended directly to the URL, e.g. "...&marker=red404", so the
                // published entry records which code was seen.
                ExceptionHandlerService.PublishError(ex, url + neshan_error_code);
                // Failures return 204 with no body rather than the wrapped error used elsewhere,
                // so callers must treat an empty response as a failure.
                return NoContent();
            }
        }

        /// <summary>
        /// Copies a stream into a byte array in chunks of at most 16 KB until Read returns 0. A
        /// 40,000-byte stream typically reads 16,384, 16,384 and 7,232 bytes, then 0. The input
        /// stream is not disposed here.
        /// </summary>
        private byte[] Stream2byte(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                // Read may return fewer bytes than requested, so only the count actually read is
                // written, and 0 marks the end of the stream.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                // ToArray copies only the bytes written, not the buffer's spare capacity.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// دریافت اطلاعاتی از مشتریان مستقرین در محدوده یک نقطه و با حدود اطراف
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [TypeFilter(typeof(UserServiceControlFilter))]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [Route("getCustomerGeolocationsByProximitySearch")]
        public async Task<IActionResult> GetCustomerGeolocationsByProximitySearch(int serviceCode = (int)ServiceCode.GEOLOCATION_PROXIMITY_SEARCH, int tourId = 0, double pointLatitude = 0, double pointLongitude = 0, int distanceOnKm = 1, bool notShowOtherTourCustomers = false)
        {
            // distanceOnKm defaults to 1 and notShowOtherTourCustomers to false. All six values go
            // to the contract unchanged, with no range checks on coordinates or distance here.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, object data)= await _geolocationContract.GetCustomerGeolocationsByProximitySearch(apiHeader, tourId, pointLatitude, pointLongitude, distanceOnKm, notShowOtherTourCustomers);
            // The contract's data is returned only when its code is 0.
            if (responseCode == 0)
            {
                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, data, true));
            }
            else
            {
                // Built the same way as in the other delegating actions, from serviceCode and the
                // contract's code.
                var errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>((ServiceCode.GEOLOCATION_PROXIMITY_SEARCH), errorCode, apiHeader.IsPersian));
            }
        }
    }
}
