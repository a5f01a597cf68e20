using BaseServices.Enums;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BaseServices.Filters
{
    /// <summary>
    /// Ends a request in a filter with a WrapperResponse carrying a WrapperErrorCode, tagged with
    /// the action's own serviceCode (the value sent, else the parameter's default, else 0).
    /// </summary>
    internal static class FilterRefusal
    {
        public static void Refuse(ActionExecutingContext context, WrapperErrorCode code, int statusCode, bool isPersian)
        {
            var body = new WrapperResponse<object>(code, ServiceCodeOf(context), isPersian);
            context.Result = new ObjectResult(body) { StatusCode = statusCode };
        }

        private static int ServiceCodeOf(ActionExecutingContext context)
        {
            if (context.ActionArguments.TryGetValue("serviceCode", out object sent) && sent is int value)
                return value;
            foreach (var parameter in context.ActionDescriptor.Parameters)
            {
                if (parameter.Name == "serviceCode" && parameter is ControllerParameterDescriptor p
                    && p.ParameterInfo.HasDefaultValue && p.ParameterInfo.DefaultValue is int fallback)
                    return fallback;
            }
            return 0;
        }
    }
}
