using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace BaseServices.Controllers.Contract
{
    /// <summary>
    /// api/image for the mobile app: goods pictures by goods or image id, a goods item's image ids
    /// and their addresses (ImageController).
    /// </summary>
    interface IImageController
    {
        Task<IActionResult> GetThumbnailByMerchId(int serviceCode, int merchId, Guid imageGuid);
        Task<IActionResult> GetThumbnailByImageId(int serviceCode, int imageId, Guid imageGuid);
        Task<IActionResult> GetListImageIds(int serviceCode, int merchId);
        Task<List<string>> GetUrl(int merchId);
    }
}
