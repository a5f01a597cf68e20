using BaseServices.Enums;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BaseServices.Filters
{
    /// <summary>
    /// Used as [TypeFilter(typeof(UserServiceControlFilter))]. Before the action runs it makes sure
    /// that the request names a workspace and a user (headers WSId and UserId; UserId comes from the
    /// token when signed in, see APIService), that the workspace is an Android (mobile) workspace,
    /// that the user may open the workspace and that the user is one of its Android users.
    /// Refusals: 400 InvalidInputParams when WSId or UserId is missing; 403 with the code from
    /// IsAndroidWorkSpace, InvalidUserAccessWSId or InvalidAccessAndroidUser otherwise.
    /// </summary>
    public class UserServiceControlFilter : IActionFilter
    {
        private readonly ISysDataAccessLayer _sysDataAccessLayer;

        public UserServiceControlFilter(ISysDataAccessLayer sysDataAccessLayer)
        {
            _sysDataAccessLayer = sysDataAccessLayer;
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            APIHeader header = APIService.ExtractAPIHeader(context.HttpContext.Request);

            if (header.WSId <= 0 || header.UserId <= 0)
            {
                FilterRefusal.Refuse(context, WrapperErrorCode.InvalidInputParams, StatusCodes.Status400BadRequest, header.IsPersian);
                return;
            }

            WrapperErrorCode workspace = _sysDataAccessLayer.IsAndroidWorkSpace(header.WSId);
            if (workspace != WrapperErrorCode.NoError)
            {
                FilterRefusal.Refuse(context, workspace, StatusCodes.Status403Forbidden, header.IsPersian);
                return;
            }

            if (!_sysDataAccessLayer.IsWorkspaceAccessibleForUser(header.WSId, header.UserId))
            {
                FilterRefusal.Refuse(context, WrapperErrorCode.InvalidUserAccessWSId, StatusCodes.Status403Forbidden, header.IsPersian);
                return;
            }

            if (!_sysDataAccessLayer.IsAndroidUser(header.WSId, header.UserId))
            {
                FilterRefusal.Refuse(context, WrapperErrorCode.InvalidAccessAndroidUser, StatusCodes.Status403Forbidden, header.IsPersian);
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
