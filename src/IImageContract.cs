using System.Threading.Tasks;
using BaseServices.Models;

namespace BaseServices
{
    /// <summary>
    /// Thumbnail lookups return the raw bytes with the image's file name.
    /// </summary>
    public interface IImageContract
    {
        Task<(byte[] ByteArray, string FileName)> GetThumbnailByMerchId(APIHeader header, int merchId, System.Guid imageGuid);
        Task<(byte[] ByteArray, string FileName)> GetThumbnailByImageId(APIHeader header, int imageId, System.Guid imageGuid);
        Task<(int status, dynamic imageIdList)> GetListImageIds(APIHeader header, int merchId);
    }
}
