/*
 * Reads goods-item pictures from a workspace's image store. Each method resolves the workspace
 * from header.WSId and opens a connection for it. It then joins image rows to their appendix rows,
 * limited to SYS_ID, FORM_ID and bmp, jpg, png or jpeg extensions. Two methods return one
 * thumbnail, found either by merchandise id or by image id; the third lists the ids and guids of a
 * merchandise item's images with a status code. An unknown workspace, or an exception raised
 * inside a query block, returns nulls instead of propagating.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using Dapper;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace BaseServices.Services.Implementation
{
    /// <summary>
    /// GetWorkspaceInfo, GetConnection and ExecuteQuery come from the SysDataAccessLayer base.
    /// </summary>
    public class ImageRepository : SysDataAccessLayer, IImageContract
    {
        /// <summary>
        /// سیستم ایمیج
        /// </summary>
        private const int SYS_ID = 4;

        /// <summary>
        /// فرم فایل های کاربری ایمیج
        /// </summary>
        private const int FORM_ID = 2;

        public ImageRepository(IConfiguration configuration, ICodepageConvertor codepageConvertor,
            IImgDataAccessLayer imgDataAccessLayer, IEmailSender emailSender) : base(configuration, codepageConvertor, imgDataAccessLayer, emailSender)
        {
        }

        /// <summary>
        /// header.FPId and merchId are bound as parameters; TOP(1) keeps the result to at most one
        /// row.
        /// </summary>
        public async Task<(byte[] ByteArray, string FileName)> GetThumbnailByMerchId(APIHeader header, int merchId, Guid imageGuid)
        {
            var ws = GetWorkspaceInfo(header.WSId, out _);
            if (ws != null)
            {
                // The connection is created before the try, so a failure here is not turned into
                // (null, null).
                using var connection = GetConnection(ws);
                try
                {
                    await connection.OpenAsync();

                    var sqlQuery = $"SELECT TOP(1) img.[Thumbnail] FROM __ImgData__..__Image__ img INNER JOIN __BinAppendix__ apx ON " +
                                   $"img.Id = apx.ImageId " +
                                   $"WHERE img.Id <> 0 AND img.SysId = {SYS_ID} AND img.FormId = {FORM_ID} " +
                                   $"AND apx.ObjectFPId = @fpId AND apx.ObjectId = @merchId " +
                                   $"AND apx.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";

                    // QuerySingle throws when no row matches, so a goods item without a picture
                    // falls into the catch and yields (null, null). The query selects only
                    // Thumbnail, so FileName is left null even on success.
                    return connection.QuerySingle<(byte[] image, string extFile)>(sqlQuery, new { fpId = header.FPId, merchId });
                }
                catch (Exception)
                {
                    return (null, null);
                }
            }

            // Reached when header.WSId resolves to no workspace.
            return (null, null);
        }

        /// <summary>
        /// The query also selects FileName, so a match returns a filled second element.
        /// </summary>
        public async Task<(byte[] ByteArray, string FileName)> GetThumbnailByImageId(APIHeader header, int imageId, Guid imageGuid)
        {
            var ws = GetWorkspaceInfo(header.WSId, out _);
            if (ws != null)
            {
                using var connection = GetConnection(ws);
                try
                {
                    await connection.OpenAsync();

                    // Filtering on ObjectFPId means an image id from another FPId finds no row.
                    var sqlQuery = $"SELECT TOP(1) img.[Thumbnail], img.[FileName] FROM __ImgData__..__Image__ img INNER JOIN __BinAppendix__ apx ON " +
                                   $"img.Id = apx.ImageId " +
                                   $"WHERE img.Id <> 0 AND img.SysId = {SYS_ID} AND img.FormId = {FORM_ID} " +
                                   $"AND apx.ObjectFPId = @fpId AND apx.ImageId = @imageId " +
                                   $"AND apx.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";

                    // No match likewise ends as (null, null).
                    return connection.QuerySingle<(byte[] image, string extFile)>(sqlQuery, new { fpId = header.FPId, imageId });
                }
                catch
                {
                    return (null, null);
                }
            }

            return (null, null);
        }

        public async Task<(int status, dynamic imageIdList)> GetListImageIds(APIHeader header, int merchId)
        {
            // Stays -1 unless ExecuteQuery changes it through the ref argument; it becomes the
            // status whenever the method fails.
            var errIndex = -1;
            
            var ws = GetWorkspaceInfo(header.WSId, out _);
            if (ws != null)
            {
                using var connection = GetConnection(ws);
                try
                {
                    await connection.OpenAsync();

                    // ExecuteQuery takes the connection by ref, which needs a variable of exactly
                    // IDbConnection type.
                    IDbConnection dbConnection = connection;
                    
                    // Unlike the thumbnail queries, FPId and merchId are written straight into the
                    // SQL text.
                    var sqlQuery = $"SELECT img.Id, img.ImageGuid FROM __ImgData__..__Image__ img INNER JOIN __BinAppendix__ apx ON " +
                                   $"img.Id = apx.ImageId " +
                                   $"WHERE apx.ObjectFPId = {header.FPId} AND img.Id <> 0 AND img.SysId = {SYS_ID} " +
                                   $"AND img.FormId = {FORM_ID} AND apx.ObjectId = {merchId} AND apx.Ext IN('bmp', 'jpg', 'png', 'jpeg') ";
                    var response = ExecuteQuery<(int id, Guid guid)>(ref dbConnection, sqlQuery, ref errIndex, null, null);

                    // Status 0 marks success, with the (id, guid) rows as the list.
                    return (0, response);
                }
                catch
                {
                    return (errIndex, null);
                }
            }

            return (errIndex, null);
        }
    }
}
