using Microsoft.Extensions.Primitives;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;


namespace ICDAPI.Middleware
{
    /// <summary>
    /// Reusable middleware hook for request telemetry; passes each request on to the next delegate
    /// </summary>
    public class CustomTelemetryMiddleware
    {
        readonly RequestDelegate _next;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="next">request delegate</param>
        /// <param name="configuration">configuration</param>
        public CustomTelemetryMiddleware(RequestDelegate next, IConfiguration configuration)
        {
            _next = next;
        }

        /// <summary>
        /// Invoke the middleware
        /// </summary>
        /// <param name="context">http context</param>
        /// <param name="version">api version</param>
        public async Task InvokeAsync(HttpContext context, APIVersion version)
        {


            // APIVersion is resolved from the request's services on each call, so scoped instances
            // can be used here but not in the constructor.
            await _next.Invoke(context);

          
        }
    }
}
