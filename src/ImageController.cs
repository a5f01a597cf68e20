/*
 * Serves product images to client apps. Every endpoint first extracts the API header and runs
 * checkAccess, then asks IImageContract for the data. The thumbnail endpoints return a JPEG file,
 * GetListImageIds wraps the image id list in a WrapperResponse, and GetUrl turns the same list
 * into thumbnail URLs. A failed access check yields 204 No Content, or null from GetUrl, rather
 * than an error status.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using BaseServices.Controllers.Contract;
using BaseServices.Enums;
using BaseServices.Filters;
using BaseServices.Validations;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using BaseServices.Services.Contract.LanlafenExchange;
using BaseServices.Services.Implementation.Utility;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace BaseServices
{
    /// <summary>
    /// کنترلر کالا 
    /// </summary> 
    [Route("api/image")]
    [Produces("application/json")]
    [EnableCors("LanlafenCorsPolicy")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ImageController : ControllerBase, IImageController
    {
        /// <summary>
        /// The constructor sets all three from dependency injection, and the two data-access layers
        /// are used only by checkAccess.
        /// </summary>
        private readonly IImageContract _imageContract;
        private readonly ISysDataAccessLayer _sysDataAccessLayer;
        private readonly IWSDataAccessLayer _wsDataAccessLayer;
        #region Check Access
        /// <summary>
        /// The checks run in order and stop at the first failure. The workspace must be an Android
        /// workspace and the user an Android user in it. The fiscal period FPId must be accessible
        /// to the user and must also equal the user's current accessible period, so an older period
        /// that is still accessible is refused.
        /// </summary>
        bool checkAccess(APIHeader apiHeader)
        {
            var workspaceError = _sysDataAccessLayer.IsAndroidWorkSpace(apiHeader.WSId);
            if (workspaceError != WrapperErrorCode.NoError)
            {
                return false;
            }
            if (!_sysDataAccessLayer.IsAndroidUser(apiHeader.WSId, apiHeader.UserId))
                return false;

            if (!_wsDataAccessLayer.IsFiscalPeriodAccessibleForUser(apiHeader.WSId, apiHeader.FPId,
                apiHeader.UserId))
                return false;

            if (apiHeader.FPId != _wsDataAccessLayer.GetCurrentAccessibleFPIdForUser(apiHeader.WSId,
                  apiHeader.UserId))
                return false;
            return true;
        }
        #endregion
        #region Get Thumbnail

        /// <summary>
        /// کلاینت ارسال : id کالا
        /// سرور پاسخ : تصویر کالا کوچک شده در صورت ست شده بودن در سمت سرور در پک اف باید تصویر داشته باشد
        /// </summary>
        [HttpGet]
        [Authorize]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Route("thumbnail/byMerchId")]
        public async Task<IActionResult> GetThumbnailByMerchId(int serviceCode = 2201, int merchId = 0, Guid imageGuid = default)
        {
            var apiHeader = APIService.ExtractAPIHeader(Request);
            if (!checkAccess(apiHeader))
                return NoContent();



            // merchId and imageGuid go to the contract unchanged, and serviceCode is not read in
            // this action.
            var result = await _imageContract.GetThumbnailByMerchId(apiHeader, merchId, imageGuid);
            // Payloads of 50 bytes or fewer count as no image and get a 204 response.
            if (result.ByteArray != null && result.ByteArray.Length > 50)
                return File(result.ByteArray, "image/jpeg", result.FileName);

            return NoContent();

        }

        /// <summary>
        /// Follows the same flow as the merchandise thumbnail, but looks the image up by its own
        /// imageId.
        /// </summary>
        [HttpGet]
        [Authorize]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Route("thumbnail/byImageId")]
        public async Task<IActionResult> GetThumbnailByImageId(int serviceCode = 2201, int imageId = 0, Guid imageGuid = default)
        {
            var apiHeader = APIService.ExtractAPIHeader(Request);
            if (!checkAccess(apiHeader))
                return NoContent();



            var result = await _imageContract.GetThumbnailByImageId(apiHeader, imageId, imageGuid);
            if (result.ByteArray != null && result.ByteArray.Length > 50)
                return File(result.ByteArray, "image/jpeg", result.FileName);

            return NoContent();

        }

        [HttpGet]
        [Authorize]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Route("listImageIds")]
        public async Task<IActionResult> GetListImageIds(int serviceCode = 5401, int merchId = 0)
        {
            var apiHeader = APIService.ExtractAPIHeader(Request);
            if (!checkAccess(apiHeader))
                return NoContent();
            var (responseCode, data) = await _imageContract.GetListImageIds(apiHeader, merchId);

            // A responseCode of 0 means success. Any other code is returned as 400 with an error
            // code that joins serviceCode and responseCode, so 5401 and 3 give "5401-3".
            if (responseCode == 0)
                return new ObjectResult(new WrapperResponse<object>((WrapperSuccessfulCode.SuccessfulOperation), data, true));
            else
            {
                var errorCode = $"{serviceCode}-{responseCode}";

                return BadRequest(new WrapperResponse<object>(ServiceCode.GET_IMAGE_ID, errorCode, apiHeader.IsPersian));
            }


        }
        /// <summary>
        /// Returns one thumbnail URL for each image of the merchandise, or null when the access
        /// check or the lookup fails.
        /// </summary>
        [HttpGet]
        [Authorize]
        [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.Application })]
        [Route("address")]
        public async Task<List<string>> GetUrl(int merchId)
        {
            List<string> urls = new List<string>();
            var apiHeader = APIService.ExtractAPIHeader(Request);
            if (!checkAccess(apiHeader))
                return null;
            var (responseCode, data) = await _imageContract.GetListImageIds(apiHeader, merchId);
            var (error, successData) = (responseCode, data);

            if (error != 0) return null;
            // The contract's data is cast to a list of (id, guid) pairs, and only the id is used
            // below.
            var imageIds = (List<(int id, Guid guid)>)successData;

            for (int i = 0; i < imageIds.Count; i++)
            {
                // The host, with its port if any, comes first with no scheme prefix, so imageId 12
                // gives "{host}/api/image/thumbnail/byImageId?imageId=12". The imageGuid is left
                // out, so that endpoint receives its default.
                var url = $"{this.Request.Host.ToString()}/api/image/thumbnail/byImageId?imageId={imageIds[i].id}";
                urls.Add(url);
            }


            return urls;
        }
        #endregion
        #region Constructor
        public ImageController(IImageContract imageContract, ISysDataAccessLayer sysDataAccessLayer,IWSDataAccessLayer wSDataAccessLayer)
        {
            _imageContract = imageContract;
            _sysDataAccessLayer = sysDataAccessLayer;
            _wsDataAccessLayer = wSDataAccessLayer;
        }
        #endregion 
    }
}
