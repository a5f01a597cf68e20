/*
 * Declares image reads and writes for merchandise. The async methods take an APIHeader and return
 * raw bytes, lists of bytes or ids, or untyped pairs. GetImage, GetImageThumbnail and InsertImage
 * take no header and run synchronously, and InsertImage reports failure through an out
 * exceptionStr. GetFirstBase64 and GetFirstBase64Thumbnail are declared to return byte arrays, not
 * strings.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using BaseServices.Models;

namespace BaseServices.Repository.Contract
{
	public interface IImgDataAccessLayer
	{
		Task<byte[]> GetFirstBase64(APIHeader header, int merchId, System.Guid imageGuid);

		//? GetFirstBase64Thumbnail
		Task<byte[]> GetFirstBase64Thumbnail(APIHeader header, int merchId, System.Guid imageGuid);

		//? GetImageById
		Task<byte[]> GetImageById(APIHeader header, int Id, System.Guid imageGuid);

		//! GetImageFileById
		Task<byte[]> GetImageFileById(APIHeader header, int merchId, int id);

		//! GetListImageById
		Task<List<byte[]>> GetListImageById(APIHeader header, int merchId);

		//! GetListImageIdById
		Task<List<int>> GetListImageIdById(APIHeader header, int merchId);

		//? GetImageIds
		Task<(object, object)> GetImageIds(APIHeader header, int merchId, System.Guid imageGuid);

		//? GetTop1ImageById
		Task<(object, object)> GetTop1ImageById(APIHeader header, int merchId);

		LanlafenImage GetImage(int imageId, System.Guid imageGuid);

		byte[] GetImageThumbnail(int imageId, System.Guid imageGuid);

		LanlafenImage InsertImage(LanlafenImage image, out string exceptionStr);
	}
}
