using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;


namespace ICDAPI.Middleware
{
    /// <summary>
    /// Helper class with hooks for additional telemetry services and middleware
    /// </summary>
    public class ApplicationInsightsInitializer
    {
        /// <summary>
        /// Hook for adding telemetry services; currently adds none
        /// </summary>
        /// <param name="services">Service Collection</param>
        public static void ApplicationInsightsAddMiddleware(IServiceCollection services)
        {
        }

        /// <summary>
        /// Hook for adding telemetry middleware; currently adds none
        /// </summary>
        /// <param name="app">the application builder</param>
        public static void ApplicationInsightsUseMiddleware(IApplicationBuilder app)
        {
        }
    }
}
