using System.Globalization;
using BaseServices.Models;
using Microsoft.AspNetCore.Http;

namespace BaseServices
{
    /// <summary>
    /// Reads the per-request APIHeader. It is in namespace BaseServices so that every file sees it,
    /// including Utils/AccessControl.cs, which does not import ...Implementation.Utility.
    /// </summary>
    public static class APIService
    {
        /// <summary>
        /// The claim that carries the signed-in user's id; "TadbirUserId" carries the same value.
        /// </summary>
        public const string UserIdClaim = "LanlafenUserId";
        public const string TadbirUserIdClaim = "TadbirUserId";

        /// <summary>
        /// Each APIHeader member comes from the request header of the same name (header names are
        /// case-insensitive). Numbers are read with the invariant culture; an absent or unparsable
        /// value reads 0, false or null. UserId comes from the token's LanlafenUserId claim when the
        /// request is authenticated (0 when the token has no such claim), so a client cannot pose as
        /// another user; only an anonymous request takes it from the UserId header.
        /// </summary>
        public static APIHeader ExtractAPIHeader(HttpRequest request)
        {
            var header = new APIHeader();
            if (request == null)
                return header;

            var headers = request.Headers;
            header.AppType = ReadInt(headers, nameof(APIHeader.AppType));
            header.ClientVersion = ReadFloat(headers, nameof(APIHeader.ClientVersion));
            header.WSId = ReadInt(headers, nameof(APIHeader.WSId));
            header.FPId = ReadInt(headers, nameof(APIHeader.FPId));
            header.GroupId = ReadInt(headers, nameof(APIHeader.GroupId));
            header.DeviceModel = ReadString(headers, nameof(APIHeader.DeviceModel));
            header.Role = ReadInt(headers, nameof(APIHeader.Role));
            header.RoleId = ReadInt(headers, nameof(APIHeader.RoleId));
            header.IsPersian = ReadBool(headers, nameof(APIHeader.IsPersian));

            var user = request.HttpContext?.User;
            if (user?.Identity != null && user.Identity.IsAuthenticated)
            {
                string claim = user.FindFirst(UserIdClaim)?.Value ?? user.FindFirst(TadbirUserIdClaim)?.Value;
                header.UserId = ParseInt(claim);
            }
            else
            {
                header.UserId = ReadInt(headers, nameof(APIHeader.UserId));
            }
            return header;
        }

        private static string ReadString(IHeaderDictionary headers, string name)
        {
            if (!headers.TryGetValue(name, out var values))
                return null;
            string value = values.ToString();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static int ReadInt(IHeaderDictionary headers, string name) => ParseInt(ReadString(headers, name));

        private static int ParseInt(string value) =>
            int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0;

        private static float ReadFloat(IHeaderDictionary headers, string name) =>
            float.TryParse(ReadString(headers, name)?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : 0f;

        /// <summary>
        /// "true"/"false" in any case, or "1"/"0".
        /// </summary>
        private static bool ReadBool(IHeaderDictionary headers, string name)
        {
            string value = ReadString(headers, name)?.Trim();
            if (bool.TryParse(value, out bool result))
                return result;
            return value == "1";
        }
    }
}

// The controllers import this namespace (using lines only); declaring it here lets those using lines
// resolve. It holds no type of this file.
namespace BaseServices.Services.Implementation.Utility { }
