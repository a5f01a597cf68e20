using System.Globalization;
using BaseServices.Enums;
using BaseServices.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;

namespace BaseServices.Filters
{
    /// <summary>
    /// Used as [TypeFilter(typeof(VersionControlFilter), Arguments = new object[] { VersionControlType.X })].
    /// Refuses (400, WrapperErrorCode.InvalidClientVersion) a request whose ClientVersion header is
    /// lower than the minimum client version set for that kind of client:
    /// Application: "Android:MinClientVersion"; Lanlafen: "Lanlafen:MinClientVersion"; All: both.
    /// A minimum that is absent, unparsable or 0 accepts any version.
    /// </summary>
    public class VersionControlFilter : IActionFilter
    {
        public const string ApplicationMinVersionKey = "Android:MinClientVersion";
        public const string LanlafenMinVersionKey = "Lanlafen:MinClientVersion";

        private readonly VersionControlType _type;
        private readonly IConfiguration _configuration;

        public VersionControlFilter(VersionControlType type, IConfiguration configuration)
        {
            _type = type;
            _configuration = configuration;
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            APIHeader header = APIService.ExtractAPIHeader(context.HttpContext.Request);

            bool tooOld = _type switch
            {
                VersionControlType.Application => IsBelow(header.ClientVersion, ApplicationMinVersionKey),
                VersionControlType.Lanlafen => IsBelow(header.ClientVersion, LanlafenMinVersionKey),
                VersionControlType.All => IsBelow(header.ClientVersion, ApplicationMinVersionKey)
                                          || IsBelow(header.ClientVersion, LanlafenMinVersionKey),
                _ => false
            };

            if (tooOld)
                FilterRefusal.Refuse(context, WrapperErrorCode.InvalidClientVersion, StatusCodes.Status400BadRequest, header.IsPersian);
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        private bool IsBelow(float clientVersion, string key)
        {
            float.TryParse(_configuration?[key], NumberStyles.Float, CultureInfo.InvariantCulture, out float minimum);
            return minimum > 0 && clientVersion < minimum;
        }
    }
}
