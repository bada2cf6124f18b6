using AnalyticsCore;
using ICDAPI.Swagger;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using OCT.Base;
using OCT.InMemory;
using OCT.NewIndex;
using OCT.Search;
using OCT.Versioning;
using System;
using System.Linq;
using System.Security.Claims;

namespace ICDAPI.Controllers
{
    /// <summary>
    /// Controller class for ICD-11
    /// Magically maps URLs in the form of Controller/action to this class if they are not already handled by another Controller
    /// Contains the unmarked methods for handling the ICD-11 content
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CT11Controller : Controller
    {
        private ServiceConfig _serviceConfig; 

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceConfig"></param>
        public CT11Controller(ServiceConfig serviceConfig)
        { 
            _serviceConfig = serviceConfig;
            
        }

        /// <summary>
        /// Redirects the Uri to the default version and linearization entity of the coding tool
        /// </summary>
        /// <returns>redirected uri</returns>
        [HttpGet("ct")]
        [HttpGet("ct11")]
            public IActionResult DefaultCT11()
        {

            // Both default routes check the coding tool flag, so turning it off also hides the
            // /browse and /browse11 shortcuts.
            if (!_serviceConfig.ICD11Conf.EnableCodingTool)
                return NotFound();

            // Sends the request to the configured default release with the mms linearization in
            // English; the target route's minorversion and language constraints still apply.
            return RedirectToAction("CT", new { releaseId = _serviceConfig.DefaultICD11Version.versionIdentifier, linearizationname = "mms", language = "en" });
        }

        /// <summary>
        /// Shows the coding tool for the specified version, linearization and language
        /// </summary>
        /// <param name="releaseId">the release id (eg 2v2)</param>
        /// <param name="linearizationname">the linearization entity</param>
        /// <param name="language">the required language</param>
        /// <returns>view</returns>
        [HttpGet("ct11/{releaseId:minorversion}/{linearizationname}/{language:language}")]
        [HttpGet("ct/{releaseId:minorversion}/{linearizationname}/{language:language}")]
        public IActionResult CT(string releaseId, string linearizationname, string language)
        {
            // Lowercased before the lookup and before it goes to the view, so MMS and mms resolve
            // the same way and the view always gets the lowercase form.
            linearizationname = linearizationname.ToLower();

            var multiLinearization = _serviceConfig.GetMultiVersionICD11Linearization(linearizationname);

            if (multiLinearization == null)
                return NotFound();

            
            // Null means this linearization has no such release, which returns 404.
            var ontology = multiLinearization.GetVersion(releaseId);

            if (ontology == null)
                return NotFound();

            var language2Use = Language.GetLanguage(language);

            // An unsupported language returns 404 instead of falling back to another language.
            if (!ontology.SupportedLanguages.Contains(language2Use))
                return NotFound();


            // Built from the incoming scheme and Host header, so API calls from the page go back
            // to the host that served it.
            var apibaseurl = $"{(Request.IsHttps ? "https" : "http")}://{Request.Host}";

            return View("ct", new Models.CodingToolViewModel { LinearizationName = linearizationname, ReleaseId = releaseId, TheLanguage = language2Use, ApiBaseUrl = apibaseurl});
        }

                /// <summary>
        /// Redirects the Uri to the default version and linearization entity of the browser
        /// </summary>
        /// <returns>redirected uri</returns>
        [HttpGet("browse")]
        [HttpGet("browse11")]
            public IActionResult DefaultBrowse11()
        {

            if (!_serviceConfig.ICD11Conf.EnableCodingTool)
                return NotFound();



            return RedirectToAction("Browse", new { releaseId = _serviceConfig.DefaultICD11Version.versionIdentifier, linearizationname = "mms", language = "en" });
        }

        /// <summary>
        /// Shows the browser for the specified version, linearization and language
        /// </summary>
        /// <param name="releaseId">the release id (eg 2v2)</param>
        /// <param name="linearizationname">the linearization entity</param>
        /// <param name="language">the required language</param>
        /// <returns>view</returns>
        [HttpGet("browse/{releaseId:minorversion}/{linearizationname}/{language:language}")]
        [HttpGet("browse11/{releaseId:minorversion}/{linearizationname}/{language:language}")]
        public IActionResult Browse(string releaseId, string linearizationname, string language)
        {
            linearizationname = linearizationname.ToLower();

            var multiLinearization = _serviceConfig.GetMultiVersionICD11Linearization(linearizationname);

            if (multiLinearization == null)
                return NotFound();

            var ontology = multiLinearization.GetVersion(releaseId);

            if (ontology == null)
                return NotFound();

            var language2Use = Language.GetLanguage(language);

            if (!ontology.SupportedLanguages.Contains(language2Use))
                return NotFound();


            var apibaseurl = $"{(Request.IsHttps ? "https" : "http")}://{Request.Host}";
            // Unlike the coding tool view, the browser view also gets the resolved ontology.
            return View("browse", new Models.CodingToolViewModel { LinearizationName = linearizationname, ReleaseId = releaseId, TheLanguage = language2Use, ApiBaseUrl = apibaseurl, TheOntology = ontology });
        }


  
    }
}
