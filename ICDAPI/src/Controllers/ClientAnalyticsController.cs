using AnalyticsCore;
using Microsoft.AspNetCore.Mvc;

namespace ICDAPI.Controllers
{
    /// <summary>
    /// Controller class for client side analytics
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("analytics/[controller]")]
    [ApiController]
    public class ClientAnalyticsController : ControllerBase
    {

        /// <summary>
        /// the analytics instance, injected from startup
        /// </summary>
        IAnalyticsProcessor _analyticsProcessor;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="analyticsProcessor">the analytics processor</param>
        public ClientAnalyticsController(IAnalyticsProcessor analyticsProcessor)
        {
            _analyticsProcessor = analyticsProcessor;

        }

        /// <summary>
        /// POST method accepting client side analytics
        /// </summary>
        /// <param name="ca">the analytics data</param>
        [HttpPost]
        public async Task Post([FromBody] ICDAPISearchAnalyticsClientSide ca)
        {
            // With the dummy processor the body is accepted and dropped, and the request still
            // succeeds.
            if (!(_analyticsProcessor is DummyAnalyticsProcessor))
            {
                // The processor declares whether it is async; on the sync path the request waits
                // until processing finishes.
                if (_analyticsProcessor.AsyncImplementation)
                {
                    await _analyticsProcessor.ProcessClientsideAnalyticsAsync(ca);
                }
                else
                {
                    _analyticsProcessor.ProcessClientsideAnalytics(ca);

                }
            }

        }

    }
}
