/*
 * Reads and stores files in the __ImgData__ database, which sits on the server named by the
 * SysConnection string. InsertImage gives each file the next numeric id, a new GUID, its byte
 * count and an MD5 hex checksum before writing the row. GetImage and GetImageThumbnail fetch by id
 * and GUID alone. The remaining read methods join __Image__ to the __BinAppendix__ table in the
 * workspace's own database, which BinAppendixTable locates, and keep only image extensions, sysId,
 * formId and the caller's FPId and WSId. Every method opens and disposes its own connection, and
 * the read methods turn any exception into null or an error code.
 */
using BaseServices.Enums;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using BaseServices.Services;
using Dapper;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BaseServices.Repository
{
    public class ImgDataAccessLayer : IImgDataAccessLayer
    {
        #region Constructors

        public ImgDataAccessLayer(
            IConfiguration configuration,
            ICodepageConvertor codepageConvertor)
        {
            _configService = configuration;
            _codepageConvertor = codepageConvertor;
        }

        #endregion

        #region Dependency injection

        private IConfiguration _configService { get; }
        private ICodepageConvertor _codepageConvertor { get; }

        #endregion

        #region Properties

        /// <summary>
        /// Both constants are written into the read queries as literals, not parameters, so each
        /// joined read only sees rows with SysId 4 and FormId 2.
        /// </summary>
        const int sysId = 4;
        const int formId = 2;

        /// <summary>
        /// Each get builds a new, unopened connection that the caller owns and must dispose. Every
        /// setting of SysConnection is kept except the catalog, so only the database changes.
        /// </summary>
        private SqlConnection ImgDataConnection
        {
            get
            {
                var csBuilder = new SqlConnectionStringBuilder(_configService.GetConnectionString("SysConnection"));
                csBuilder.InitialCatalog = "__ImgData__";
                return new SqlConnection(csBuilder.ToString());
            }
        }

        /// <summary>
        /// __BinAppendix__ is kept in each workspace's company database (where the appendices
        /// write it): its name there, through the database that __WorkSpace__.MdbPath names.
        /// </summary>
        private string BinAppendixTable(int wsId)
        {
            // Dapper opens and closes this connection itself, so no explicit Open is needed here.
            using var connection = new SqlConnection(_configService.GetConnectionString("SysConnection"));
            var mdbPath = connection.QueryFirstOrDefault<string>("SELECT MdbPath FROM __WorkSpace__ WHERE Id = @wsId", new { wsId });
            // When the workspace has no row, the interpolated null becomes empty text and the
            // result is "[]..__BinAppendix__". The ".." takes the database's default schema.
            return $"[{mdbPath}]..__BinAppendix__";
        }

        #endregion

        #region BL Method

        /// <summary>
        /// One stored file by its id and GUID, or null when there is none.
        /// </summary>
        public LanlafenImage GetImage(int imageId, Guid imageGuid)
        {
            using (var connection = ImgDataConnection)
            {
                // Dapper maps each selected column to the LanlafenImage property of the same name.
                return connection.QueryFirstOrDefault<LanlafenImage>(
                    "SELECT Id, ImageGuid, ImageData, Thumbnail, FileName, Ext, FileSize, MCheckSum, WsId, SysId, FormId, SubFormId, " +
                    "ObjectId, ObjectFPId, UserId, UserName, IDate, ITime, Title, IDesc FROM __Image__ WHERE Id = @imageId AND ImageGuid = @imageGuid",
                    new { imageId, imageGuid });
            }
        }

        /// <summary>
        /// The thumbnail of one stored file by its id and GUID; null when there is none.
        /// </summary>
        public byte[] GetImageThumbnail(int imageId, Guid imageGuid)
        {
            using (var connection = ImgDataConnection)
            {
                // Dapper returns the Thumbnail column of the first matching row as a byte array.
                return connection.QueryFirstOrDefault<byte[]>(
                    "SELECT Thumbnail FROM __Image__ WHERE Id = @imageId AND ImageGuid = @imageGuid", new { imageId, imageGuid });
            }
        }

        /// <summary>
        /// Stores a file under the next image id and a new GUID, with its size and MD5 checksum,
        /// and returns it with those set; on failure null, with the reason in exceptionStr.
        /// </summary>
        public LanlafenImage InsertImage(LanlafenImage image, out string exceptionStr)
        {
            // Cleared first, so callers can tell success by an empty string as well as by a
            // non-null result.
            exceptionStr = "";
            using (var connection = ImgDataConnection)
            {
                try
                {
                    // Opened by hand because GetNextImageId runs a raw SqlCommand, which needs an
                    // already open connection.
                    connection.Open();
                    // The new id is MAX(Id) + 1 read just before the insert, so an empty table
                    // gives 1. If that read fails it yields 0, and every joined read skips such
                    // rows through "img.Id <> 0".
                    image.Id = GetNextImageId(connection);
                    image.ImageGuid = Guid.NewGuid();
                    // Stored as text of the byte count, for example 2048 bytes gives "2048". A
                    // null ImageData throws here, which ends up in the catch.
                    image.FileSize = image.ImageData.Length.ToString();
                    image.MCheckSum = GetHashValue(image.ImageData);
                    // All values go in as parameters, including the Id, GUID, size and checksum
                    // just set.
                    connection.Execute(
                        "INSERT INTO __Image__ (Id, ImageGuid, ImageData, Thumbnail, FileName, Ext, FileSize, MCheckSum, WsId, SysId, FormId, " +
                        "SubFormId, ObjectId, ObjectFPId, UserId, UserName, IDate, ITime, Title, IDesc) VALUES (@Id, @ImageGuid, @ImageData, " +
                        "@Thumbnail, @FileName, @Ext, @FileSize, @MCheckSum, @WsId, @SysId, @FormId, @SubFormId, @ObjectId, @ObjectFPId, " +
                        "@UserId, @UserName, @IDate, @ITime, @Title, @IDesc)",
                        new
                        {
                            image.Id, image.ImageGuid, image.ImageData, image.Thumbnail, image.FileName, image.Ext, image.FileSize,
                            image.MCheckSum, image.WsId, image.SysId, image.FormId, image.SubFormId, image.ObjectId, image.ObjectFPId,
                            image.UserId, image.UserName, image.IDate, image.ITime, image.Title, image.IDesc
                        });
                    // The caller's own object comes back, now carrying the generated Id,
                    // ImageGuid, FileSize and MCheckSum.
                    return image;
                }
                catch (Exception ex)
                {
                    // The full exception text is returned, stack trace included. The image object
                    // passed in may already hold the values set above.
                    exceptionStr = ex.ToString();
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the raw ImageData bytes, not Base64 text, of one image row. The row must match
        /// the GUID, the merchant as ObjectId, the header's WSId, and an appendix row with the
        /// header's FPId. The result is null if nothing matches or anything fails.
        /// </summary>
        public async Task<byte[]> GetFirstBase64(APIHeader header, int merchId, Guid imageGuid)
        {
            using (var connection = ImgDataConnection)
            {
                try
                {
                    await connection.OpenAsync();
                    // BinAppendixTable runs a second query on SysConnection inside this try, so a
                    // failure there also produces null.
                    var sql = 
                        $"SELECT TOP(1) img.[ImageData] FROM __Image__ img INNER JOIN {BinAppendixTable(header.WSId)} apx ON img.Id = apx.ImageId AND img.ImageGuid = apx.ImageGuid " +
                       $"WHERE img.Id <> 0 AND apx.ObjectFPId = @FPId AND img.SysId = {sysId} " +
                       $"AND img.FormId = {formId} AND img.ObjectId = @MerchId AND WsId = @WSId AND " +
                        "img.ImageGuid = @ImageGuid AND img.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";

                    return connection.QueryFirstOrDefault<byte[]>(sql, new { header.FPId, MerchId = merchId, header.WSId, ImageGuid = imageGuid });
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Same filter as GetFirstBase64, but returns the Thumbnail column.
        /// </summary>
        public async Task<byte[]> GetFirstBase64Thumbnail(APIHeader header, int merchId, Guid imageGuid)
        {
            using (var connection = ImgDataConnection)
            {
                try
                {
                    await connection.OpenAsync();
                    var sql =
                        $"SELECT TOP(1) img.[Thumbnail] FROM __Image__ img INNER JOIN {BinAppendixTable(header.WSId)} apx ON img.Id = apx.ImageId AND img.ImageGuid = apx.ImageGuid " +
                       $"WHERE img.Id <> 0 AND apx.ObjectFPId = @FPId AND img.SysId = {sysId} " +
                       $"AND img.FormId = {formId} AND img.ObjectId = @MerchId AND WsId = @WSId AND " +
                        "img.ImageGuid = @ImageGuid AND img.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";

                    return connection.QueryFirstOrDefault<byte[]>(sql, new { header.FPId, MerchId = merchId, header.WSId, ImageGuid = imageGuid });
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Looks up one image by id rather than by merchant. The imageGuid argument is not part of
        /// the query.
        /// </summary>
        public async Task<byte[]> GetImageById(APIHeader header, int Id, Guid imageGuid)
        {
            using (var connection = ImgDataConnection)
            {
                try
                {
                    await connection.OpenAsync();
                    var sql =
                        $"SELECT TOP(1) img.[ImageData] FROM __Image__ img INNER JOIN {BinAppendixTable(header.WSId)} apx ON img.Id = apx.ImageId AND img.ImageGuid = apx.ImageGuid "+
                       $"WHERE img.Id <> 0 AND apx.ObjectFPId = @FPId AND img.SysId = {sysId} " +
                       $"AND img.FormId = {formId} AND img.Id = @Id AND WsId = @WSId AND " +
                        "img.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";

                    return connection.QueryFirstOrDefault<byte[]>(sql, new { header.FPId, Id, header.WSId });
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns ImageData for one id, and only when that image also belongs to the given
        /// merchant.
        /// </summary>
        public async Task<byte[]> GetImageFileById(APIHeader header, int merchId, int id)
        {
            using (var connection = ImgDataConnection)
            {
                try
                {
                    await connection.OpenAsync();
                    var sql = 
                        $"SELECT img.[ImageData] AS [Image] FROM __Image__ img INNER JOIN {BinAppendixTable(header.WSId)} apx ON img.Id = apx.ImageId AND img.ImageGuid = apx.ImageGuid " +
                       $"WHERE img.Id <> 0 AND apx.ObjectFPId = @FPId AND img.id = @Id AND img.SysId = {sysId} AND img.FormId = {formId} " +
                        "AND img.ObjectId = @MerchId AND WsId = @WSId AND img.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";

                    return connection.QueryFirstOrDefault<byte[]>(sql, new { header.FPId, Id = id, MerchId = merchId, header.WSId });
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the ImageData of every matching image for the merchant. The list is empty when
        /// none match and null on any exception.
        /// </summary>
        public async Task<List<byte[]>> GetListImageById(APIHeader header, int merchId)
        {
            using (var connection = ImgDataConnection)
            {
                try
                {
                    await connection.OpenAsync();
                    var sql =
                        $"SELECT img.[ImageData] AS [Image] FROM __Image__ img INNER JOIN {BinAppendixTable(header.WSId)} apx ON img.Id = apx.ImageId AND img.ImageGuid = apx.ImageGuid " +
                       $"WHERE img.Id <> 0 AND apx.ObjectFPId = @FPId AND img.SysId = {sysId} " +
                       $"AND img.FormId = {formId} AND img.ObjectId = @MerchId AND WsId = @WSId AND " +
                        "img.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";

                    // buffered: true reads all rows into memory before the connection is disposed
                    // at the end of the using block.
                    var uploaded = connection.Query<byte[]>(sql, new { header.FPId, MerchId = merchId, header.WSId }, buffered: true);

                    return uploaded.ToList();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Same filter as GetListImageById, but returns only the ids. This lets a caller fetch the
        /// images one at a time through GetImageFileById.
        /// </summary>
        public async Task<List<int>> GetListImageIdById(APIHeader header, int merchId)
        {
            using (var connection = ImgDataConnection)
            {
                try
                {
                    await connection.OpenAsync();
                    var sql =
                        $"SELECT img.Id AS [Id] FROM __Image__ img INNER JOIN {BinAppendixTable(header.WSId)} apx ON img.Id = apx.ImageId AND img.ImageGuid = apx.ImageGuid " +
                       $"WHERE img.Id <> 0 AND apx.ObjectFPId = @FPId AND img.SysId = {sysId} " +
                       $"AND img.FormId = {formId} AND img.ObjectId = @MerchId AND WsId = @WSId AND " +
                        "img.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";

                    var uploaded = connection.Query<int>(sql, new { header.FPId, MerchId = merchId, header.WSId }, buffered: true);

                    return uploaded.ToList();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns a status code paired with one row of the merchant's images. The row is a dynamic
        /// object whose Image member holds the thumbnail bytes, or null when nothing matches.
        /// </summary>
        public async Task<(object, object)> GetTop1ImageById(APIHeader header, int merchId)
        {
            using (var connection = ImgDataConnection)
            {
                try
                {
                    await connection.OpenAsync();

                    var sql =
                        $"SELECT TOP(1) img.[Thumbnail] AS [Image] FROM __Image__ img INNER JOIN {BinAppendixTable(header.WSId)} apx ON img.Id = apx.ImageId AND img.ImageGuid = apx.ImageGuid " +
                       $"WHERE img.Id <> 0 AND apx.ObjectFPId = @FPId AND img.SysId = {sysId} AND img.FormId = {formId} " +
                        "AND img.ObjectId = @MerchId AND WsId = @WSId AND " +
                        "img.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";

                    // The non-generic QueryFirstOrDefault returns a dynamic row rather than a
                    // typed value.
                    var uploaded = connection.QueryFirstOrDefault(sql, new { header.FPId, MerchId = merchId, header.WSId });

                    return (WrapperSuccessfulCode.SuccessfulOperation, uploaded);
                }
                catch (Exception)
                {
                    // Every exception is reported as DbConnectionError, whatever its cause.
                    return (WrapperErrorCode.DbConnectionError, null);
                }
            }

        }

        /// <summary>
        /// Pairs a status code with the merchant's image ids. The imageGuid argument is not used in
        /// the query.
        /// </summary>
        public async Task<(object, object)> GetImageIds(APIHeader header, int merchId, Guid imageGuid)
        {
            using (var connection = ImgDataConnection)
            {
                try
                {
                    await connection.OpenAsync();
                    var sql = 
                        $"SELECT img.Id FROM __Image__ img INNER JOIN {BinAppendixTable(header.WSId)} apx ON img.Id = apx.ImageId AND img.ImageGuid = apx.ImageGuid " +
                       $"WHERE img.Id <> 0 AND apx.ObjectFPId = @FPId AND img.SysId = {sysId} AND img.FormId = {formId} " +
                        "AND img.ObjectId = @MerchId AND WsId = @WSId AND img.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";

                    // Buffering keeps the ids usable after the connection is disposed, because the
                    // returned sequence is already fully loaded.
                    var uploaded = connection.Query<int>(sql, new { header.FPId, MerchId = merchId, header.WSId }, buffered: true);
                    return (WrapperSuccessfulCode.SuccessfulOperation, uploaded);
                }
                catch (Exception)
                {
                    return (WrapperErrorCode.DbConnectionError, null);
                }
            }
        }

        /// <summary>
        /// Must be called on an open connection. It returns 0 when the query fails or yields no
        /// row.
        /// </summary>
        private int GetNextImageId(SqlConnection imgDataConnection)
        {
            try
            {
                // COALESCE turns the NULL from MAX on an empty table into 0, so the first id is 1.
                var sql = "SELECT COALESCE((SELECT MAX(Id) FROM __Image__), 0) + 1";
                using (var cmd = new SqlCommand(sql, imgDataConnection))
                {
                    using (var rdr = cmd.ExecuteReader())
                    {
                        if (rdr.HasRows)
                        {
                            rdr.Read();
                            return rdr.GetInt32(0);
                        }
                    }
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Gives the MD5 digest as uppercase hex: 16 bytes become 32 characters, and a byte of
        /// value 10 is written "0A".
        /// </summary>
        private string GetHashValue(byte[] imageData)
        {
            StringBuilder sb = new StringBuilder();
            using (MD5 md5Hash = MD5.Create())
            {
                byte[] data = md5Hash.ComputeHash(imageData);

                for (int i = 0; i < data.Length; i++)
                {
                    sb.Append(data[i].ToString("X2"));
                }
            }

            return sb.ToString();
        }

        #endregion
    }
}
