/*
 * Controller hidden from the API explorer, with two GET routes: one reloads the injected
 * ServiceConfig and shows a message view, the other lists files in a configured folder.
 */
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace ICDAPI.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class RefreshController : Controller
    {
        private ServiceConfig _serviceConfig;
        private readonly IConfiguration _configuration;
        public RefreshController(ServiceConfig serviceConfig, IConfiguration configuration) {
            _serviceConfig = serviceConfig;
            _configuration = configuration;
        }
        
        [HttpGet("refresh")]
        public ActionResult Refresh()
        {
            _serviceConfig.RefreshICD11();
            // Passes the string as the model of the Message view.
            return View("Message", "Refresh Completed");
        }
        
        [HttpGet("adisk")]
        public ActionResult adisk()
        {
            // Lists only top-level files; a missing config key or folder makes EnumerateFiles
            // throw.
            var files = Directory.EnumerateFiles(_configuration.GetValue<string>("analyticsFolderName"));
            // Joins paths with CRLF, giving empty content when none exist.
            return Content(string.Join("\r\n", files));
        }
    }
}
