/*
 * Reads users and groups from __Enroll__ into LanlafenUserGroup objects, through one shared SELECT
 * and one shared name-conversion helper. Each public method opens and disposes its own system
 * connection. Each returns a Tuple of a result and a message. On success the message is null. For
 * a single id that is not found, the result is null and the message explains why. Any exception is
 * caught, and its full text is returned with a null result.
 */
using System.Data;
using Dapper;
using MinoTo;

namespace BaseServices
{
    public partial class SysDataAccessLayer
    {
        /// <summary>
        /// IsGroup is 0 for ugFlag 0 and 1 for any other flag, so ordering by IsGroup puts users
        /// before groups; callers append their WHERE clause after the trailing space.
        /// </summary>
        private const string UserGroupSelect = "SELECT ugId AS Id, ugName AS Name, CASE WHEN ugFlag = 0 THEN 0 ELSE 1 END AS IsGroup FROM __Enroll__ ";

        private LanlafenUserGroup[] _DecodeUserGroups(IEnumerable<LanlafenUserGroup> rows)
        {
            // ToArray fixes the objects, so the names converted in the loop are the ones returned.
            var res = rows.ToArray();
            foreach (var ug in res)
                ug.Name = _codepageService.fromLanlafen(ug.Name);
            return res;
        }

        /// <summary>A user or a group by id; null with a message when there is none.</summary>
        public async Task<Tuple<LanlafenUserGroup, string>> GetUserOrGroupInfoAsync(int id)
        {
            try
            {
                using IDbConnection cn = SysConnection;
                var ug = _DecodeUserGroups(await cn.QueryAsync<LanlafenUserGroup>(UserGroupSelect + "WHERE ugId = @id", new { id })).FirstOrDefault();
                // A null user or group comes with a not-found message; a found one comes with a
                // null message.
                return new Tuple<LanlafenUserGroup, string>(ug, ug == null ? $"کاربر یا گروه {id} یافت نشد." : null);
            }
            catch (Exception exp)
            {
                return new Tuple<LanlafenUserGroup, string>(null, exp.ToString());
            }
        }

        /// <summary>The users that are members of a group.</summary>
        public async Task<Tuple<LanlafenUserGroup[], string>> GetGroupUsersAsync(int groupId)
        {
            try
            {
                using IDbConnection cn = SysConnection;
                // Only flag-0 rows count, so a group that is itself listed as a member of the
                // group is left out.
                return new Tuple<LanlafenUserGroup[], string>(_DecodeUserGroups(await cn.QueryAsync<LanlafenUserGroup>(
                    UserGroupSelect + "WHERE ugFlag = 0 AND ugId IN (SELECT UserId FROM __UserGroup__ WHERE GroupId = @groupId) ORDER BY ugId", new { groupId })), null);
            }
            catch (Exception exp)
            {
                return new Tuple<LanlafenUserGroup[], string>(null, exp.ToString());
            }
        }

        /// <summary>The users, the groups or both, users first.</summary>
        public async Task<Tuple<LanlafenUserGroup[], string>> GetUsersAndGroupsAsync(bool users, bool groups)
        {
            try
            {
                using IDbConnection cn = SysConnection;
                // The bools are sent as 1 or 0 for the SQL comparisons; with both false no row
                // matches and the array is empty.
                return new Tuple<LanlafenUserGroup[], string>(_DecodeUserGroups(await cn.QueryAsync<LanlafenUserGroup>(
                    UserGroupSelect + "WHERE (@users = 1 AND ugFlag = 0) OR (@groups = 1 AND ugFlag <> 0) ORDER BY IsGroup, ugId",
                    new { users = users ? 1 : 0, groups = groups ? 1 : 0 })), null);
            }
            catch (Exception exp)
            {
                return new Tuple<LanlafenUserGroup[], string>(null, exp.ToString());
            }
        }
    }
}
