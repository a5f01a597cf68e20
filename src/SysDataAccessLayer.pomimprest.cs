using System.Data;
using System.Data.SqlClient;
using BaseServices.Enums;
using Dapper;

namespace BaseServices
{
    public partial class SysDataAccessLayer
    {
        /// <summary>
        /// An option of the company database on an open connection (as WSDataAccessLayer.18.cs
        /// has it), or defValue when the user has none.
        /// </summary>
        protected async Task<string> GetOptionAsync(SqlConnection openConnection, int userId, LanlafenOption option, string defValue = "") =>
            await ((IDbConnection)openConnection).QueryFirstOrDefaultAsync<string>(
                "SELECT OptionVal FROM __Options__ WHERE UserId = @userId AND Id = @optionId", new { userId, optionId = (int)option }) ?? defValue;

        /// <summary>
        /// The attachments of an entity (as WSDataAccessLayer.9.cs has it): subFormId -1 means
        /// any; a negative userId lists private attachments too.
        /// </summary>
        protected BinAppendicesQueryResponseModel[] _GetBinAppendicesStructured(SqlConnection connection, int sysId, int formId, int subFormId, int entityId, int entityFPId, int userId)
        {
            var res = ((IDbConnection)connection).Query<BinAppendicesQueryResponseModel>(
                @"SELECT img.Title, img.IDesc, img.UserName, img.FileName, img.Ext,
                         CASE WHEN @userId = -1 THEN 0 WHEN @userId = -2 THEN 1 WHEN img.AuthorizedViewUserId = 0 THEN 0 ELSE 1 END AS IsPrivate,
                         img.IDate, img.ITime, img.UserId, img.ImageId, img.ImageGuid, img.Id FROM __BinAppendix__ img
                  WHERE img.SysId = @sysId AND img.FormId = @formId AND img.ObjectId = @entityId AND img.ObjectFPId = @entityFPId
                    AND (@subFormId = -1 OR img.SubFormId = @subFormId)
                    AND (@userId < 0 OR img.AuthorizedViewUserId = 0 OR img.UserId = @userId OR img.AuthorizedViewUserId = @userId)
                  ORDER BY img.Id",
                new { sysId, formId, subFormId, entityId, entityFPId, userId }).ToArray();
            foreach (var item in res)
            {
                item.Title = _codepageService.fromLanlafen(item.Title);
                item.IDesc = _codepageService.fromLanlafen(item.IDesc);
                item.UserName = _codepageService.fromLanlafen(item.UserName);
            }
            return res;
        }
    }
}
