/*
 * Passes every request unchanged to the next component in the ASP.NET Core pipeline, and
 * InvokeAsync completes when the rest of the pipeline does.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;
using BaseServices.Validations;

namespace BaseServices
{
    public class RequestDiagnosticsMiddleware
    {
        private readonly RequestDelegate _next;

        public RequestDiagnosticsMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
                await _next.Invoke(context);

        }
    }
}
