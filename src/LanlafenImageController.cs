/*
 * Serves stored images over HTTP and generates QR codes as JPEG. The three image endpoints read
 * the integer "LanlafenUserId" claim, ask the system data layer for one access right, and only
 * then return data fetched from the image data layer. Full images are returned through a uniquely
 * named temporary file, and thumbnails are returned as base64 text or as raw JPEG bytes. The QR
 * endpoint needs no login and touches neither data layer. Every endpoint catches all exceptions
 * and returns 400 with the exception text, so a missing user claim also ends as a 400.
 */
using System;
using System.Linq;
using System.IO;
using System.Drawing;
using MinoTo;
using BaseServices.Enums;
using BaseServices.Repository.Contract;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

using LanlafenCodePageServices;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;


namespace BaseServices
{
    // LanlafenImageController Class
    //
    [Route("api/image")]
    [Produces("application/json")]
    public class LanlafenImageController : Controller
    {
        /// <summary>
        /// Both data layers are set once by the constructor and shared by every request this
        /// controller instance handles.
        /// </summary>
        private readonly ISysDataAccessLayer _sysDataAccessLayer;
        private readonly IImgDataAccessLayer _imgDataAccessLayer;

        [HttpGet]
        [Authorize]
        [Route("download")]
        [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.FileResult), 200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "Image API" })]
        public IActionResult GetImage(int imageId, Guid imageGuidId)
        {
            try
            {
                // This method looks the image up before the rights check, so a missing image gives
                // 400 even for a user without the right.
                LanlafenImage img = _imgDataAccessLayer.GetImage(imageId, imageGuidId);

                if (img == null)
                    return BadRequest("img not found");

                //authorizing
                int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId")).Value);
                if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.strWebShell, ACC_FORM.strPartyIndivid,
                                                      AccessRightPos.Param1, userId))
                {
                    return Unauthorized();
                }

                string tempPath = Path.GetFullPath(Path.GetTempPath());
                // GetFileName strips any directory part of the stored name, so the combined path
                // should stay directly under the temp folder; a null or empty name leaves exactly
                // the temp path, which the length test rejects.
                string exportPath = Path.GetFullPath(Path.Combine(tempPath, Path.GetFileName(img.FileName ?? string.Empty)));
                if (!exportPath.StartsWith(tempPath, StringComparison.Ordinal) || exportPath.Length <= tempPath.Length)
                    return BadRequest("invalid file name");
                // A GUID prefix keeps concurrent downloads of the same name apart, e.g. "scan.png"
                // becomes "<32 hex digits>_scan.png".
                exportPath = Path.Combine(tempPath, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(exportPath));
                // FileMode.CreateNew throws if the file already exists, so any leftover file is
                // removed first.
                if (System.IO.File.Exists(exportPath))
                {
                    System.IO.File.Delete(exportPath);
                }
                //Create fileGenerated
                using (FileStream FileGenerated = new FileStream(exportPath, FileMode.CreateNew))
                {
                    FileGenerated.Write(img.ImageData);
                }
                // DeleteOnClose removes the temp file when the FileResult disposes this stream
                // after the response is written, so it is not wrapped in a using block.
                FileStream fileGenerated = new FileStream(exportPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);

                return File(fileGenerated, "application/octet-stream"); 
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }
        }

        [HttpGet]
        [Authorize]
        [Route("base64thumb")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "Image API" })]
        public IActionResult GetImageThumbnail(int imageId, Guid imageGuidId)
        {
            try
            {
                int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId")).Value);
                if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.strWebShell, ACC_FORM.strPartyIndivid,
                                                      AccessRightPos.Param1, userId))
                {
                    // A missing right gives the same 400 "no thumbnail" response as an absent
                    // thumbnail, not a 401.
                    return BadRequest("no thumbnail");
                }

                var img = _imgDataAccessLayer.GetImageThumbnail(imageId, imageGuidId);

                // Byte arrays shorter than 50 bytes are treated the same as no thumbnail at all.
                if (img == null || img.Length < 50)
                    return BadRequest("no thumbnail");

                return new ObjectResult(Convert.ToBase64String(img));               
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }
        }


        [HttpGet]
        [Authorize]
        [Route("thumb")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "Image API" })]
        public IActionResult GetImageBinThumbnail(int imageId, Guid imageGuidId)
        {
            try
            {
                int userId = int.Parse((User.Claims.FirstOrDefault(c => c.Type == "LanlafenUserId")).Value);
                if (!_sysDataAccessLayer.SEC_GetRight(SubSystems.strWebShell, ACC_FORM.strPartyIndivid,
                                                      AccessRightPos.Param1, userId))
                {
                    return Unauthorized();
                }

                var img = _imgDataAccessLayer.GetImageThumbnail(imageId, imageGuidId);

                if (img == null || img.Length < 50)
                    return BadRequest("no thumbnail");

                // The stream is left open here because the FileResult reads and disposes it while
                // sending the response.
                MemoryStream stream = new MemoryStream(img);

                return File(stream, "image/jpeg");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }
        }


        [HttpGet]
        [AllowAnonymous]
        [Route("qr")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400, Type = typeof(string))]
        [ProducesResponseType(401)]
        [SwaggerOperation(Tags = new[] { "Image API" })]
        public IActionResult GetQRCode(string data, int pixelsPerModule = 20)
        {
            try
            {
                QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator();
                QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(data, QRCoder.QRCodeGenerator.ECCLevel.Q);
                // The row count of the module matrix times pixelsPerModule is the image edge in
                // pixels, and it is capped at 4096. For example, 29 rows at 20 pixels give 580,
                // which passes, while 29 rows at 200 pixels give 5800, which is rejected. The long
                // cast keeps a huge pixelsPerModule from overflowing the product.
                if ((long)qrCodeData.ModuleMatrix.Count * pixelsPerModule > 4096)
                    return BadRequest("pixelsPerModule is too large");
                QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData);

                using (Bitmap bitMap = qrCode.GetGraphic(pixelsPerModule))
                {
                    using (MemoryStream qrStream = new MemoryStream())
                    {
                        bitMap.Save(qrStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                        // The bytes are copied to a fresh stream because qrStream is disposed when
                        // its using block exits, before the FileResult writes the response.
                        var stream = new MemoryStream(qrStream.ToArray());
                        return File(stream, "image/jpeg");
                    }

                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }
        }


        /// <summary>
        /// Both data layers are supplied by dependency injection.
        /// </summary>
        public LanlafenImageController(IImgDataAccessLayer imgDataAccessLayer, ISysDataAccessLayer sysDataAccessLayer)
        {
            _imgDataAccessLayer = imgDataAccessLayer;
            _sysDataAccessLayer = sysDataAccessLayer;
        }
    }
}
