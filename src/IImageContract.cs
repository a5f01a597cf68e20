using System.Threading.Tasks;
using BaseServices.Models;

namespace BaseServices
{
    /// <summary>
    /// Thumbnail lookups return the raw bytes with their MIME type, so callers can stream the image
    /// without guessing its format.
    /// </summary>
    public interface IImageContract
    {
        Task<(byte[] imageByteArray, string mimeType)> GetThumbnailByMerchId(APIHeader header, int merchId, System.Guid imageGuid);
        Task<(byte[] imageByteArray, string mimeType)> GetThumbnailByImageId(APIHeader header, int imageId, System.Guid imageGuid);
        Task<(int status, dynamic imageIdList)> GetListImageIds(APIHeader header, int merchId);
    }
}
