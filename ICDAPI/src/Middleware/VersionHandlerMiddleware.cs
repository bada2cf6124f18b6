using System.Linq;
using System.Text.Json;

namespace ICDAPI.Middleware
{
    /// <summary>
    /// Middleware for api version handling
    /// Sets the api version depending on the api-version header in the request
    /// if no header is specified default version is taken from config
    /// </summary>
    public class VersionHandlerMiddleware
    {
        readonly RequestDelegate _next;
        /// <summary>
        /// This maps a major version header value to the minor version reported back. It is filled
        /// from the "apiMinorVersions" configuration section.
        /// </summary>
        Dictionary<string,string> _majorToMinorMap = new Dictionary<string,string>(9);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="next">the request delegate</param>
        /// <param name="configuration">the config object</param>
        public VersionHandlerMiddleware(RequestDelegate next, IConfiguration configuration)
        {

            _next = next;

            foreach(var minorVersion in configuration.GetSection("apiMinorVersions").GetChildren())
            {
                _majorToMinorMap.Add(minorVersion.Key, minorVersion.Value);
            }
           
        }

        /// <summary>
        /// Middlewares Invoke method
        /// </summary>
        /// <param name="context">http context</param>
        /// <param name="version">the api version to be set according to the request</param>
        public async Task InvokeAsync(HttpContext context, APIVersion version)
        {

            // Only the first value of the request header is considered.
            string requestedVersion = context.Request.Headers["API-Version"].FirstOrDefault();

            if (IsValidAPIVersion(requestedVersion))
            {
                // The injected APIVersion is resolved per request, so this sets the version for
                // this request only.
                version.TheVersionString = requestedVersion;

                // Dont remove the next 2 lines or break them into multiple lines under any circumstances
            context.Response.Headers.Add("API-Version", _majorToMinorMap[version.TheVersionString]);
                // This lets cross-origin browser clients read the API-Version response header.
                context.Response.Headers.Add("Access-Control-Expose-Headers", "API-Version");
            
            


            }
            else if (requestedVersion != null)
            {
                // An unknown version ends the pipeline with 404, and the next middleware never
                // runs.
                context.Response.StatusCode = 404;

                // "v1" reaches this branch only when it is not configured, and gets a deprecation
                // message.
                if (requestedVersion == "v1")
                {
                    await context.Response.WriteAsync("'v1' of the ICD-API is deprecated.");
                }
                else
                {
                    await context.Response.WriteAsync("Please specify a valid version identifier at the API-Version header. The identifier should include just the major version e.g. 'v2'");
                }
                
                return;
            }

            
            // Without the header, the request continues with the APIVersion left unchanged.
            await _next.Invoke(context);
            
        }

        /// <summary>
        /// Checks if the provided version is in the format accepted by the API
        /// </summary>
        /// <param name="apiVersion">version string</param>
        /// <returns>true if valid</returns>
        private bool IsValidAPIVersion(string? apiVersion)
        {
            if (apiVersion == null)
            {
                return false;
            }

            // Keys are matched exactly and case-sensitively, so "V2" does not match "v2".
            if (_majorToMinorMap.ContainsKey(apiVersion))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
