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

    }
}
