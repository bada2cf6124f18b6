/*
 * Serves the ICD-11 foundation over HTTP: the top-level ontology, single entities by id, full-text
 * search and auto-coding. Each action first picks an ontology. With no release id it uses the
 * current foundation held by the service config. Otherwise it looks up a historical version by
 * release id, and a failed lookup answers 404. Search and auto-coding then ask the injected index
 * accessor for an index built for that ontology, release id and language. Search also times the
 * query and, when an analytics processor was injected, passes it a server-side record that shares
 * a fresh id with the returned result.
 */
using AnalyticsCore;
using ICDAPI.Formatters;
using ICDAPI.Models;
using ICDAPI.Searching;
using ICDAPI.Swagger;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.OpenApi.Extensions;
using OCT.Base;
using OCT.InMemory;
using OCT.NewIndex;
using OCT.PostCoordination;
using OCT.Search;
using OCT.Versioning;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace ICDAPI.Controllers
{
    /// <summary>  
    /// The controller class for the ICD-11 API Endpoint for Foundation Component
    /// </summary>  
    public class FoundationController : ICDAPIController
    {

        /// <summary>
        /// Index accessor that hands out the search index and the auto-coding index for a given
        /// ontology, release id and language.
        /// </summary>
        NewIndexAccessor _ixRep;
        /// <summary>
        /// Properties searched when the caller gives no propertiesToBeSearched list.
        /// </summary>
        private static string[] searchProperties4Foundation = new string[] { "Title", "Synonym", "NarrowerTerm" };
        /// <summary>
        /// Null when no processor was supplied to the constructor; search then builds no analytics
        /// record.
        /// </summary>
        AnalyticsCore.IAnalyticsProcessor? _analyticsProcessor = null;
        IConfiguration _theConf = null;

        /// <summary>
        /// The constructor for this Controller
        /// </summary>
        /// <param name="serviceConfig">An object that contains the ICD-11 content and the logic that returns the desired concepts from its content.</param>
        /// <param name="serializer">An object that serializes the above logic to a string object.</param>
        /// <param name="apiVersion">the requested api version</param>
        /// <param name="ixRep">the index accessor</param>
        /// <param name="theConf">the configuration</param>
        /// <param name="analyticsProcessor">the optional analytics processor</param>
        public FoundationController(ServiceConfig serviceConfig, ICDServiceSerializer serializer, APIVersion apiVersion , NewIndexAccessor ixRep, IConfiguration theConf, AnalyticsCore.IAnalyticsProcessor? analyticsProcessor = null) : base(serviceConfig, serializer, apiVersion)
        {
            _ixRep = ixRep;
            _analyticsProcessor = analyticsProcessor;
            _theConf = theConf;
        }

        /// <summary>
        /// Returns the top level information of the foundation
        /// </summary>
        /// <param name="releaseId">the release id</param>
        [Produces("application/json", "application/ld+json")]
        [ProducesResponseType(typeof(TopLevel), 200)]
        [ProducesResponseType(401)]
        [HttpGet("icd/entity", Name = "GetFoundation")]
        public IActionResult GetFoundation( string? releaseId = null)
        {

            // Only null counts as "no release" here; any other value, the empty string included,
            // is looked up as a historical version.
            if(releaseId == null)
            {
                return Result(_serviceConfig.ICD11Foundation);
            }
            else
            {
                // A null from GetHistoricalVersion means the release id is unknown, reported as
                // 404.
                var ont = _serviceConfig.GetHistoricalVersion(releaseId);
                if(ont == null)
                {
                    return NotFound();
                }

                 return Result(ont);
            }

             
        }

        /// <summary>
        /// Returns one foundation entity from the current foundation or from the named historical
        /// release. An unknown release or entity gives 404. An include value is checked against the
        /// accepted list, and an invalid one gives 400 naming the accepted values.
        /// </summary>
        [Produces("application/json", "application/ld+json")]
        [ProducesResponseType(typeof(FoundationEntity), 200)]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [HttpGet("icd/entity/{id}", Order = 2, Name = "GetFoundationEntity")]
        public IActionResult GetFoundationEntity(string id, string releaseId = null, string include = null)
        {

            

            IOntology ont;
            if(releaseId == null)
            {

                ont = _serviceConfig.ICD11Foundation;
            }
            else
            {
                ont = _serviceConfig.GetHistoricalVersion(releaseId);
                if (ont == null)
                {
                    return NotFound();
                }
            }

            // The lookup key is the full entity URI, so the route carries only the trailing id
            // segment; id 12345 is looked up as the fixed foundation prefix followed by 12345.
            var c = ont.GetConcept("http://id.who.int/icd/entity/" + id);


            if (c == null)
            {
                return NotFound();
            }


            // With no include value, Result gets the entity alone and no content configuration.
            if (string.IsNullOrEmpty(include))
            {
                return Result(c);
            }


            // GetValidValues returns a pair: Item1 is the validity flag and Item2 the parsed
            // values, which become the Include list.
            var retVal = PropertyValueValidityHelper.GetValidValues(include, PropertyValueValidityHelper.PropertyTypeEnumForValidity.IncludeProperty);
            if (retVal.Item1)
            {
                return Result(c, new EntityContentConfiguration() { Include = retVal.Item2 });
            }
            else
            {
                return BadRequest($"value of the include paramater is incorrect. Accepted values are {String.Join(',', PropertyValueValidityHelper.ValidValuesForIncludeProperty)}");
            }
        }

        /// <summary>
        /// Implements a search operation from the foundation of ICD-11 content.
        /// </summary>
        /// <param name="q">The search phrase.</param>
        /// <param name="subtreesFilter">An optional parameter to return only entities that match the given filter. The parameter should contain comma-separated URIs of entities in ICD-11.</param>
        /// <param name="chapterFilter">An optional chapter filter</param>
        /// <param name="useFlexisearch">An atrificial flag for using FlexiSearchTM.</param>
        /// <param name="flatResults">An optional parameter indicating whether children should be included in the results, before applying their limit and offset parameters</param>
        /// <param name="propertiesToBeSearched">An optional comma separated string value for the properties that should be searched. Values are checked against the supported property list</param>
        /// <param name="releaseId">the release id</param>
        /// <param name="highlightingEnabled">whether matches are highlighted in the results</param>
        [Produces("application/json")]
        [ProducesResponseType(typeof(ISearchResult), 200)]
        [ProducesResponseType(401)]
        [HttpGet("icd/entity/search", Name = "SearchFoundation")]
        [HttpPost("icd/entity/search", Name = "SearchFoundation")]
        [ResponseCache(CacheProfileName = "SearchCaching")]
        public async ValueTask<IActionResult> SearchFoundation(string q, string? subtreesFilter = null, string? chapterFilter =  null, bool useFlexisearch = false, bool flatResults = true, string? propertiesToBeSearched = null, string releaseId = null, bool highlightingEnabled = true)
        {

            // AND search is never requested from this endpoint; the flag stays false.
            bool useAndSearch = false;

             IOntology ont;
             // Unlike GetFoundation and GetFoundationEntity, an empty release id also selects the
             // current foundation.
             if(string.IsNullOrEmpty(releaseId))
             {
                 ont = _serviceConfig.ICD11Foundation;

             }
             else
             {
                 ont = _serviceConfig.GetHistoricalVersion(releaseId);
                 if(ont == null)
                 {
                     return NotFound();
                 }
             }

         



             IEnumerable<string> subtreeFilters = null;
             if (subtreesFilter != null)
             {
                 // Each comma-separated URI is trimmed, so "a, b" yields "a" and "b"; empty pieces
                 // are kept, so "a,,b" yields three entries including an empty one.
                 subtreeFilters = subtreesFilter.Split(',').Select(s => s.Trim()).ToArray();

             }


             IEnumerable<string> searchProperties;
             // Without an explicit list, the three default foundation properties are searched.
             if (propertiesToBeSearched == null )
             {
                 searchProperties = searchProperties4Foundation;
             }
             else
             {
                 // Names the caller gives are first checked against the accepted foundation list;
                 // any rejection returns 400 with that list.
                 var retVal = PropertyValueValidityHelper.GetValidValues(propertiesToBeSearched, PropertyValueValidityHelper.PropertyTypeEnumForValidity.PropertiesToBeSearchedFoundation);
                 if (retVal.Item1)
                 {
                     searchProperties = retVal.Item2;
                 }
                 else
                 {
                     return BadRequest($"value of the propertiesToBeSearched paramater is incorrect. Accepted values are {String.Join(',', PropertyValueValidityHelper.ValidValuesForPropertiesToBeSearchedFoundation)}");
                 }

                 // The accepted names are narrowed again to the property ids the chosen ontology
                 // has, and Intersect also drops duplicates. For example, asking for Title twice
                 // plus a property the release lacks searches only Title.
                 searchProperties = _serviceConfig.GetProperties(ont).Select(p => p.PropertyID).Intersect(searchProperties);


                 // When nothing is left, the response is still 200 and carries an error result
                 // instead of an HTTP error status.
                 if (!searchProperties.Any())
                 {
                     ErrorSearchResult esr = new ErrorSearchResult();
                     esr.Error = true;
                     esr.ErrorMessage = "Incorrect property list for searching";
                     return Ok(esr);
                 }

             }


             ISearchResult sr;
             Language? language2Use;

             // A null language from GetLanguageToBeUsed, chosen against the ontology's supported
             // languages, is answered with 404 before any index is requested.
             language2Use = GetLanguageToBeUsed(ont.SupportedLanguages);

             if (language2Use == null)
             {
                 return this.NotFound($"Not available in the requested language");
             }

             // The index is keyed by the ontology, the release id exactly as received (possibly
             // null or empty) and the language; no index gives a bare 400.
             var ix = _ixRep.GetSingleIndex(ont, releaseId, language2Use);
             if (ix == null)
             {
                 return new StatusCodeResult(400);
             }

         // Wall-clock times taken around the search call give TimeTookInMs in the analytics
         // record.
         DateTime start = DateTime.Now;
             // The same useFlexisearch value fills two positional arguments, while the leading
             // null and the two false flags are fixed for this endpoint.
             sr = ix.Search(q, null, useAndSearch, searchProperties, chapterFilter, subtreeFilters, false,
             false,
             useFlexisearch,
             useFlexisearch,
             flatResults,
             theHighlightingEnabled: highlightingEnabled
             );


         DateTime end = DateTime.Now;

         if (!sr.Error)
         {
             // The id is set only on successful results, so the analytics record and the returned
             // result carry the same id.
             sr.UniqueSearchId = Guid.NewGuid();


             if(_analyticsProcessor != null)
             {
                 ICDAPISearchAnalyticsServerSide searchAnalytics = new ICDAPISearchAnalyticsServerSide();

                 searchAnalytics.UniqueSearchId = sr.UniqueSearchId;
                 searchAnalytics.CreationDateTime = DateTime.UtcNow;
                 searchAnalytics.ClientIp = "";
                 searchAnalytics.ContainerId = _serviceConfig.ContainerId;
                 // Value of the client_id claim of the current user, or null when the claim is
                 // absent.
                 searchAnalytics.ICDAPIClientId = User.Claims.Where(c => c.Type == "client_id").FirstOrDefault()?.Value;
                 // A null release id is recorded as "beta"; an empty one is recorded unchanged.
                 searchAnalytics.ICD11ReleaseId = releaseId != null ? releaseId : "beta";
                 searchAnalytics.ICD11ReleaseDate = ont.Date;
                 searchAnalytics.APIVersion = APIVersion.MajorVersion;
                 searchAnalytics.SearchText = q;
                 searchAnalytics.ChapterFiler = chapterFilter;

                 if (subtreeFilters != null)
                 {
                     searchAnalytics.SubtreeFilter = String.Join(",", subtreeFilters);
                 }

                 searchAnalytics.FlexiSearchUsed = useFlexisearch;
                 searchAnalytics.LanguageCode = language2Use.LanguageCode;
                 searchAnalytics.TimeTookInMs = (end - start).TotalMilliseconds;
                 // Found is true when the result holds at least one destination entity.
                 searchAnalytics.Found = sr.DestinationEntities.Any();

                 // Each processor states whether it is asynchronous; the async method is awaited,
                 // otherwise the synchronous one runs on the request thread.
                 if (_analyticsProcessor.AsyncImplementation)
                 {
                     await _analyticsProcessor.ProcessServersideAnalyticsAsync(searchAnalytics);
                 }
                 else
                 {
                     _analyticsProcessor.ProcessServersideAnalytics(searchAnalytics);
                 }
             }

             return Ok(sr);
         }
         else
         {

             // An index error whose message starts with "BadRequest:" becomes a 400 with that
             // 11-character prefix cut off, so "BadRequest:bad filter" returns "bad filter". Any
             // other error returns 500 with the whole result.
             if(sr.ErrorMessage.StartsWith("BadRequest:"))
             {
                 return BadRequest(sr.ErrorMessage.Substring(11));
             }

             return StatusCode(500, sr);
         }
        }


        /// <summary>
        /// Returns the best single match for free text from the auto-coding index of the chosen
        /// release. A null searchText gives 400, an unknown release gives 404, and a subtree filter
        /// rejected by IndexingHelper.IsValidSubtreeFilter gives 400.
        /// </summary>
        [Produces("application/json")]
        [ProducesResponseType(typeof(AutoCodingSearchResult), 200)]
        [ProducesResponseType(401)]
        [HttpGet("icd/entity/autocode", Name = "AutoCodeFoundation")]
        [ResponseCache(CacheProfileName = "SearchCaching")]
        public IActionResult AutoCode(string searchText, string? releaseId = null, string? subtreesFilter = null, double? matchThreshold = null )
        {
            if(searchText == null)
            {
                return BadRequest("searchText parameter should contain a value");
            }


            IOntology ont;
            // As in search, null or empty selects the current foundation.
            if (String.IsNullOrEmpty(releaseId))
            {
                ont = _serviceConfig.ICD11Foundation;
            }
            else
            {
                ont =  _serviceConfig.GetHistoricalVersion(releaseId);
                if (ont == null)
                { 
                    return NotFound();
                }
            }

            IEnumerable<string> subtreeFilters = null; 
            if (subtreesFilter != null)
            {
                // Empty entries are removed, so "a,,b" gives two filters; unlike search, entries
                // are not trimmed.
                subtreeFilters = subtreesFilter.Split(',', StringSplitOptions.RemoveEmptyEntries);
                if (IndexingHelper.IsValidSubtreeFilter(subtreeFilters, ont) == false)
                {
                    return BadRequest("Invalid subtree filter");
                }
            }

            // The auto-coding index is chosen by ontology, raw release id and the language
            // GetLanguageToBeUsed picks from the supported languages.
            var indexAutoCoding = _ixRep.GetAutoCoding(ont, releaseId, GetLanguageToBeUsed(ont.SupportedLanguages));
            // matchThreshold is passed through unchanged, null included.
            var result = indexAutoCoding.GetBestMatch(searchText, subtreeFilters, matchThreshold);

            return Ok(result);
        }

        
    }
}
