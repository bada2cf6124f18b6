/*
 * Serves read-only ICD-10 release data on HTTP GET routes. Each action queries the ICD-10 version
 * store held in the shared service config and answers 404 when the lookup finds nothing. Otherwise
 * it passes the found object to the base Result method, which picks a language from the
 * Accept-Language header and serializes the object. Routes carrying a releaseId must match the
 * minorversion constraint, and the release route (Order 1) is tried before the single-code route
 * (Order 2).
 */
using ICDAPI.Filters;
using ICDAPI.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using OCT.Base;
using OCT.PostCoordination;
using OCT.Versioning;
using Swashbuckle.AspNetCore.Swagger;
using System;
using System.Linq;
using TopLevel = ICDAPI.Swagger.TopLevel;

namespace ICDAPI.Controllers
{
	/// <summary>
	/// Adds ICD-10 routes to the shared base controller, which also applies its version check and
	/// caching profile.
	/// </summary>
	public class ICD10Controller : ICDAPIController
	{


		/// <summary>
		/// All dependencies are stored by the base constructor, so this body has nothing to add.
		/// </summary>
		public ICD10Controller(ServiceConfig serviceConfig, ICDServiceSerializer serializer, APIVersion apiVersion) : base(serviceConfig, serializer, apiVersion)
		{

		}

		/// <summary>
		/// Implements versioning of the ICD-10
        /// </summary>
        [ProducesResponseType(200, Type = typeof(ICDAPI.Swagger.MultiVersion))]
        [ProducesResponseType(401)]
        [Produces("application/json")]
        [HttpGet("icd/release/10", Name = "GetICD10Releases")]
        public IActionResult GetICD10Releases()
        {
			// A missing store or one holding no versions gives 404, not an empty list.
			if (_serviceConfig.ICD10Versions != null && _serviceConfig.ICD10Versions.Versions.Any())
				return Result(_serviceConfig.ICD10Versions);
			else
				return NotFound();
        }

        /// <summary>
        /// Access to the ICD-10 resource subsidiary a public 'id' 
        /// </summary>
        [ProducesResponseType(200, Type = typeof(ICDAPI.Swagger.TopLevel))]
        [ProducesResponseType(401)]
		[ProducesResponseType(404)]
		[Produces("application/json")]
        [HttpGet("icd/release/10/{releaseId:minorversion}", Order = 1, Name = "GetICD10Release")]
        public IActionResult GetICD10Release(string releaseId)
        {
			IOntology ont = _serviceConfig.ICD10Versions.GetVersion(releaseId);
            // A null from GetVersion means no release matches that id.
            if (ont != null)
                return Result(ont);
            return NotFound();
        }

        /// <summary>
        /// Access to a list of ICD-10 editions of a concept 
        /// </summary>
        [ProducesResponseType(200, Type=typeof(ICDAPI.Swagger.MultiVersion))]
		[ProducesResponseType(401)]
		[ProducesResponseType(404)]
		[Produces("application/json")]
		[HttpGet("icd/release/10/{code}", Order = 2, Name = "GetAvailableReleasesForICD10Entity")]
		public IActionResult GetAvailableReleasesForICD10Entity(string code)
		{
			//no versioned node. look for ICD-10 editions of the same node
			IMultiVersionConcept node = _serviceConfig.ICD10Versions.GetMultiVersionConcept(code);
			// A null means no ICD-10 edition holds this code.
			if (node != null)
                return Result(node);
            return NotFound();
        }

        /// <summary>
        /// Access to an ICD-10 entity 
        /// </summary>
        [ProducesResponseType(200, Type=typeof(ICDAPI.Swagger.ICD10Entity))]
		[ProducesResponseType(401)]
		[ProducesResponseType(404)]
		[Produces("application/json")]
		[HttpGet("icd/release/10/{releaseId:minorversion}/{code}", Name = "GetICD10Entity")]
		public IActionResult GetICD10Entity(string releaseId, string code)
		{
			IOntology ont = _serviceConfig.ICD10Versions.GetVersion(releaseId);
			// An unknown release and an unknown code both give 404, so the caller cannot tell the
			// two cases apart.
			if (ont == null)
				return NotFound();
			if (ont.GetConcept(code) == null)
				return NotFound();
			else
				return Result(ont.GetConcept(code));
		}

		private static string[] searchProperties4ICD10 = { "Title", "Inclusion", "Index" };
    }
}
