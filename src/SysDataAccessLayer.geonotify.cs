using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace BaseServices
{
    /// <summary>Device tokens of the push service, kept per user in __Sys__..__FCMUserToken__.</summary>
    public partial class SysDataAccessLayer
    {
        /// <summary>The push tokens of a user's devices.</summary>
        public List<string> GetListOfFCMToken(int userId)
        {
            using var cn = SysConnection;
            return cn.Query<string>("SELECT Token FROM __FCMUserToken__ WHERE UserId = @userId", new { userId }).ToList();
        }

        /// <summary>
        /// Removes the tokens that the push service reported as failed; they come quoted for an IN
        /// list ('tok'), as Firebase.PushNotification returns them.
        /// </summary>
        public int DeleteNotRegisteredFcmToken(List<string> tokens)
        {
            if (tokens == null || tokens.Count == 0)
                return 0;
            using var cn = SysConnection;
            return cn.Execute("DELETE FROM __FCMUserToken__ WHERE Token IN @tokens",
                new { tokens = tokens.Select(t => t.Trim('\'')).ToArray() });
        }
    }
}
