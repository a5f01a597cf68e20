/*
 * Swagger operation filter. Actions whose method carries [Authorize] get an oauth2 security
 * requirement that lists their distinct policy names as scopes, and methods without the attribute
 * are left untouched.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;
using System.Linq;

namespace BaseServices
{
    public class SecurityRequirementsOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var requiredScopes = context.MethodInfo
                .GetCustomAttributes(true)
                .OfType<AuthorizeAttribute>()
                .Select(attr => attr.Policy)
                .Distinct();

            if (requiredScopes.Any())
            {
                // Points to the scheme registered as oauth2 in the generated document, so the name
                // must match that registration.
                var oAuthScheme = new OpenApiSecuritySchemeReference("oauth2", context.Document);

                operation.Security = new List<OpenApiSecurityRequirement>
                {
                    new OpenApiSecurityRequirement
                    {
                        [ oAuthScheme ] = requiredScopes.ToList()
                    }
                };
            }
        }
    }
}
