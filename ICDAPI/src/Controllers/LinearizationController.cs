/*
 * Serves the ICD-11 linearization endpoints of the API: release listings, entities, code info,
 * foundation lookup, search, autocoding and underlying-cause-of-death detection. Nearly every
 * action takes the same path. It resolves the linearization by name through the shared service
 * config, picks the requested release, and then queries that release's ontology or its search
 * index. Requests for the "morbidity" linearization are redirected permanently to the matching
 * "mms" route before any lookup happens. Search and autocoding use the injected index accessor.
 * Death-certificate requests go to a per-release Doris engine taken from the injected dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using AnalyticsCore;
using DorisRuleEngine.DeathCertificate.Standard;
using ICDAPI.Models;
using ICDAPI.Searching;
using ICDAPI.Swagger;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using OCT;
using OCT.Base;
using OCT.InMemory;
using OCT.LinearizationsNS;
using OCT.NewIndex;
using OCT.PostCoordination;
using OCT.Search;
using OCT.Versioning;
using Serilog;
using DorisEngine = DorisRuleEngine.DorisEngine;

namespace ICDAPI.Controllers
{
    /// <summary>
    /// Controller for linearization routes. The base class provides the service config, the
    /// serializer, the API version and the Result and language helpers used below.
    /// </summary>
    public class LinearizationController : ICDAPIController
    {

        /// <summary>
        /// Gives access to the search and autocoding indexes for a release and language.
        /// SearchLinearization and AutoCode use it.
        /// </summary>
        private NewIndexAccessor _ixRep;
        /// <summary>
        /// Optional. It stays null when no processor is registered, and search then skips analytics
        /// entirely.
        /// </summary>
        private IAnalyticsProcessor _analyticsProcessor;
        private IConfiguration _theConf;
        /// <summary>
        /// Doris engines keyed by release id. An empty dictionary makes both Doris actions answer
        /// 501. A missing key makes them answer 400 for that release.
        /// </summary>
        private readonly Dictionary<string, DorisEngine> _dorisEngines;

        /// <summary>
        /// analyticsProcessor defaults to null, so the controller still works when no analytics
        /// service is registered.
        /// </summary>
        public LinearizationController(ServiceConfig serviceConfig, ICDServiceSerializer serializer, NewIndexAccessor ixRep, APIVersion apiVersion, IConfiguration theConf, Dictionary<string, DorisEngine> dorisEngines, IAnalyticsProcessor analyticsProcessor = null)
            : base(serviceConfig, serializer, apiVersion)
        {
            _ixRep = ixRep;
            _analyticsProcessor = analyticsProcessor;
            _theConf = theConf;
            _dorisEngines = dorisEngines;
        }


        /// <summary>
        /// Lists every release of a linearization. "morbidity" in any letter case is sent by a
        /// permanent redirect to the mms releases route. Any other unknown name gives 404.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(MultiVersion))][ProducesResponseType(401)][ProducesResponseType(404)][Produces("application/json", "application/ld+json")]
        [HttpGet("icd/release/11/{linearizationname}", Name = "GetReleasesForLinerization")]
        public IActionResult GetReleasesForLinerization(string linearizationname)
        {
            // ToLower makes the alias check case-insensitive, so "Morbidity" and "MORBIDITY" both
            // redirect.
            if (linearizationname.ToLower() == "morbidity")
            {
                string path = "~/icd/release/11/mms";
                return LocalRedirectPermanent(path); 
            }
            var lin = _serviceConfig.GetMultiVersionICD11Linearization(linearizationname);
            if (lin == null)
            {
                return NotFound();
            }

            return Result(lin);
        }

        /// <summary>
        /// Default property list for linearization search. The index term property is the only
        /// entry.
        /// </summary>
        static string[] searchProperties4Lins = new string[] { "IndexTerm" };
        /// <summary>
        /// Default chapter filter for medical coding mode. It lists chapters 01 through 25, each
        /// followed by a semicolon. Search applies it only when the caller sets neither a chapter
        /// filter nor a subtree filter.
        /// </summary>
        static string defaultChapterFilter = "01;02;03;04;05;06;07;08;09;10;11;12;13;14;15;16;17;18;19;20;21;22;23;24;25;";
        /// <summary>
        /// Returns one release of a linearization. "morbidity" redirects to the same release under
        /// mms. The route returns 404 when either the linearization or the release is unknown.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(TopLevel))][ProducesResponseType(401)][ProducesResponseType(404)][Produces("application/json", "application/ld+json")]
        [HttpGet("icd/release/11/{releaseId:minorversion}/{linearizationname}", Order = 1, Name = "GetLinearization")]
        public IActionResult GetLinearization(string linearizationname, string releaseId)
        {
            if (linearizationname.ToLower() == "morbidity")
            {
                string path = "~/icd/release/11/" + releaseId + "/mms" ;
                return LocalRedirectPermanent(path); 
            }
            var lin = _serviceConfig.GetMultiVersionICD11Linearization(linearizationname);
            if (lin == null)
            {
                return NotFound();
            }
            // Release ids come from the minorversion route constraint. GetVersion returns null for
            // a release this linearization does not have.
            var rel = lin.GetVersion(releaseId);

            if (rel == null)
            {
                return NotFound();
            }

            return Result(rel);
        }

        /// <summary>
        /// Lists the releases in which an entity appears. The entity is resolved in the latest
        /// ontology, not in a chosen release.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(MultiVersion))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [Produces("application/json", "application/ld+json")]
        [HttpGet("icd/release/11/{linearizationname}/{id}", Order = 2, Name = "GetAvailableReleasesForLinearizationEntity")]
        public IActionResult GetAvailableReleasesForLinearizationEntity(string linearizationname, string id)
        {
            return GetLinearizationEntityWORIdInternal(linearizationname, id);
        }

        /// <summary>
        /// Residual variant of the listing above. The residual segment must satisfy the residual
        /// route constraint.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(MultiVersion))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [Produces("application/json", "application/ld+json")]
        [HttpGet("icd/release/11/{linearizationname}/{id}/{residual:residual}", Order = 2, Name = "GetAvailableReleasesForLinearizationResidualEntity")]
        public IActionResult GetAvailableReleasesForLinearizationResidualEntity(string linearizationname, string id, string residual)
        {
            return GetLinearizationEntityWORIdInternal(linearizationname, id, residual);
        }
        /// <summary>
        /// Shared body of the two release-less entity routes. It redirects morbidity to mms and
        /// keeps the id and residual segments. Otherwise it finds the concept in the latest
        /// ontology and returns the multi-version view keyed by its ConceptID. A missing
        /// linearization, entity or multi-version entry each give 404.
        /// </summary>
        private IActionResult GetLinearizationEntityWORIdInternal(string linearizationname, string id, string residual = null)
        {
            if (linearizationname.ToLower() == "morbidity")
            {
                string path;
                if (residual==null)
                {
                    path = "~/icd/release/11/mms/" + id; 
                }
                else
                {
                    path = "~/icd/release/11/mms/" + id + "/" + residual; 
                }
                return LocalRedirectPermanent(path); 
            }

            var lin = _serviceConfig.GetMultiVersionICD11Linearization(linearizationname);
            if (lin == null)
            {
                return NotFound();
            }
            var ent = GetCon(lin.LatestOntology, id, linearizationname, residual);

            if (ent == null)
            {
                return NotFound();
            }

            // The lookup uses ent.ConceptID, not the request id, so the multi-version key is the
            // concept's own identifier.
            var multiVersionEntity = lin.GetMultiVersionConcept(ent.ConceptID);
            if (multiVersionEntity == null)
            {
                return NotFound();
            }

            return Result(multiVersionEntity);
        }

        /// <summary>
        /// Builds the full entity URI and fetches the concept from the given ontology. Without a
        /// residual the URI is the entity base plus the id. With a residual the id, linearization
        /// name and residual are joined by slashes. For example, id X, linearization L and residual
        /// R give base + "X/L/R". The method returns null when the ontology has no such concept.
        /// </summary>
        private IConcept GetCon(IOntology ont, string idPart, string linearizationname, string residual)
        {
            string entityId;
            if (residual==null)
            {
                entityId = "http://id.who.int/icd/entity/" + idPart; 
            }
            else
            {
                entityId = "http://id.who.int/icd/entity/" + idPart + "/" + linearizationname + "/" + residual; 
            }
            var ent = ont.GetConcept(entityId);
            return ent;
        }


        /// <summary>
        /// Returns one entity of a given release. The optional include parameter asks for extra
        /// content.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(LinearizationEntity))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [Produces("application/json", "application/ld+json")]
        [HttpGet("icd/release/11/{releaseId:minorversion}/{linearizationname}/{id}", Order = 2, Name = "GetLinearizationEntity")]
        public IActionResult GetLinearizationEntity(string linearizationname, string releaseId, string id, string include=null)
        {
            return GetLinearizationEntityInternal(linearizationname, releaseId, id, null, include);
        }

        /// <summary>
        /// Residual variant of the entity route. It uses the same include handling.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(LinearizationEntity))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [Produces("application/json", "application/ld+json")]
        [HttpGet("icd/release/11/{releaseId:minorversion}/{linearizationname}/{id}/{residual:residual}", Order = 2, Name = "GetLinearizationResidualEntity")]
        public IActionResult GetLinearizationResidualEntity(string linearizationname, string releaseId, string id, string residual, string include=null)
        {
            return GetLinearizationEntityInternal(linearizationname, releaseId, id, residual, include);
        }

        /// <summary>
        /// Shared body of the release entity routes. It redirects morbidity to mms and keeps the
        /// release, id and residual. Otherwise it resolves the linearization, release and concept,
        /// answering 404 at the first one that is missing. The include value is validated before
        /// any extra content is added.
        /// </summary>
        private IActionResult GetLinearizationEntityInternal(string linearizationname, string releaseId, string id, string residual = null,
            string include = null)
        {
            if (linearizationname.ToLower() == "morbidity")
            {
                string path;
                if (residual == null)
                {
                    path = "~/icd/release/11/" + releaseId + "/mms/" + id; 
                }
                else
                {
                    path = $"~/icd/release/11/{releaseId}/mms/{id}/{residual}"; 
                }
                return LocalRedirectPermanent(path); 
            }
            var lin = _serviceConfig.GetMultiVersionICD11Linearization(linearizationname);
            if (lin == null)
            {
                return NotFound();
            }
            var rel = lin.GetVersion(releaseId);

            if (rel == null)
            {
                return NotFound();
            }
            var ent = GetCon(rel, id, linearizationname, residual);

            if (ent == null)
            {
                return NotFound();
            }

            // A null or empty include returns the entity with its default content, so the
            // validator never sees an empty value.
            if (string.IsNullOrEmpty(include))
            {
                return Result(ent);
            }

            // The validator returns a flag and the processed include items. A false flag means at
            // least one value was not accepted, and the response is 400 listing the accepted
            // values.
            var includeChecker = PropertyValueValidityHelper.GetValidValues(include,
                PropertyValueValidityHelper.PropertyTypeEnumForValidity.IncludeProperty);
            if (includeChecker.flag)
            {
                return Result(ent,new EntityContentConfiguration(){Include = includeChecker.processedItems});
            }
            else
            {
                return BadRequest("value of the include paramater is incorrect. Accepted values are " + string.Join(',', PropertyValueValidityHelper.ValidValuesForIncludeProperty));
            }

        }

        /// <summary>
        /// Decodes a code, which may be postcoordinated, against one release and returns its code
        /// info.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(CodeInfo))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [Produces("application/json", "application/ld+json")]

        [HttpGet("icd/release/11/{releaseId:minorversion}/{linearizationname}/codeinfo/{code}", Order = 1, Name = "GetCodeInfo")]
        public IActionResult GetCodeInfo(string linearizationname, string releaseId, string code, bool flexiblemode = false, bool convertToTerminalCodes =false )
        {
            var lin = _serviceConfig.GetMultiVersionICD11Linearization(linearizationname);
            if (lin == null)
            {
                return NotFound();
            }
            var rel = lin.GetVersion(releaseId);

            if (rel == null)
            {
                return NotFound();
            }
            // A null code gives 404 rather than 400, the same as an unknown linearization or
            // release.
            if (code==null)
            {
                return NotFound();
            }
            // A slash encoded as %2f (either case) is turned back into "/". The whole code is
            // lowercased while doing so, but CorrectCase below sets the final case anyway.
            if (code.ToLower().Contains("%2f"))
            {
                code = code.ToLower().Replace("%2f", "/");
            }

            // The case must be normalised before parsing. For example, "1a00" becomes "1A00" in
            // most linearizations, while ICF codes stay lowercase.
            code = CorrectCase(code, linearizationname);
            // flexiblemode is passed through to the code-set parser unchanged. The result is
            // paired with convertToTerminalCodes, so the serializer receives both values.
            var r = PostcoordinationCodeSet.CreateFromCode((ILinearization)rel, code, flexiblemode);
            return Result((r,convertToTerminalCodes));
        }

        /// <summary>
        /// ICF codes are lowercased and codes of every other linearization are uppercased. The name
        /// check ignores case.
        /// </summary>
        private string CorrectCase (string code, string linearizationname)
        {
            if (linearizationname.ToLower() == "icf")
            {
                return code.ToLower();
            }
            return code.ToUpper();

        }

        /// <summary>
        /// Hidden route for codes that contain one slash. Routing splits such a code into two
        /// segments, and this action joins them again, so A and B become "A/B" before GetCodeInfo
        /// runs.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("icd/release/11/{releaseId:minorversion}/{linearizationname}/codeinfo/{code}/{code2}")]
        public IActionResult GetCodeInfo2(string linearizationname, string releaseId, string code, 
            string code2, bool flexiblemode = false, bool convertToTerminalCodes = false)
        {
            return GetCodeInfo(linearizationname, releaseId, code + "/" + code2, flexiblemode, convertToTerminalCodes);
        }
        /// <summary>
        /// Hidden route for a code split into three segments. The pieces are rejoined with slashes
        /// in order.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("icd/release/11/{releaseId:minorversion}/{linearizationname}/codeinfo/{code}/{code2}/{code3}")]
        public IActionResult GetCodeInfo2(string linearizationname, string releaseId, string code, 
            string code2, string code3, bool flexiblemode = false, bool convertToTerminalCodes = false)
        {
            return GetCodeInfo(linearizationname, releaseId, code + "/" + code2 + "/" + code3, flexiblemode, convertToTerminalCodes);
        }
        /// <summary>
        /// Hidden route for a code split into four segments. This is the longest split form that is
        /// routed.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet("icd/release/11/{releaseId:minorversion}/{linearizationname}/codeinfo/{code}/{code2}/{code3}/{code4}")]
        public IActionResult GetCodeInfo2(string linearizationname, string releaseId, string code, 
            string code2, string code3, string code4, bool flexiblemode = false, bool convertToTerminalCodes = false)
        {
            return GetCodeInfo(linearizationname, releaseId, 
                code + "/" + code2 + "/" + code3 + "/" + code4, flexiblemode, convertToTerminalCodes);
        }


        /// <summary>
        /// Maps a foundation entity URI to its codable entity in the chosen release. The route
        /// returns 404 in any of these cases: the linearization or release is missing, the URI is
        /// null, the concept is not linearizable, or no codable projection exists.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(LinearizationEntity))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [Produces("application/json", "application/ld+json")]
        [HttpGet("icd/release/11/{releaseId:minorversion}/{linearizationname}/lookup", Order = 1, Name = "Lookup")]
        public IActionResult Lookup(string linearizationname, string releaseId, string foundationUri)
        {
            var lin = _serviceConfig.GetMultiVersionICD11Linearization(linearizationname);
            if (lin == null)
            {
                return NotFound();
            }
            var rel = (ILinearization)lin.GetVersion(releaseId);

            if (rel == null)
            {
                return NotFound();
            }
            if (foundationUri == null)
            {
                return NotFound();
            }
            // The "as" cast makes foundation concepts that are not ILinearizableConcept fall
            // through to 404 instead of throwing.
            var projent = (rel.TheOntology.GetConcept(foundationUri)) as ILinearizableConcept;

            if (projent == null)
            {
                return NotFound();
            }

            // The projection is looked up by the release's LinearizationID. The same foundation
            // concept can therefore give a different entity in another linearization.
            var linEnt = projent.GetCodableLinearizationProjectionEntity(rel.LinearizationID);

            if (linEnt == null)
            {
                return NotFound();
            }


            return Result(linEnt);
        }

        /// <summary>
        /// Full-text search in one release of a linearization, available through both GET and POST.
        /// It validates parameters, picks the index for the release and request language, runs the
        /// search, and records analytics when a processor exists. Search errors are mapped to 400
        /// or 500.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(ISearchResult))][ProducesResponseType(401)][Produces("application/json")]
        [HttpGet("icd/release/11/{releaseId:minorversion}/{linearizationname}/search", Name = "SearchLinearization")]
        [HttpPost("icd/release/11/{releaseId:minorversion}/{linearizationname}/search", Name = "SearchLinearization")]
        [ResponseCache(CacheProfileName = "SearchCaching")]
        public async ValueTask<IActionResult> SearchLinearization(string linearizationname, string releaseId, string q, string subtreesFilter = null,
            bool subtreeFilterUsesFoundationDescendants = false, bool includeKeywordResult = false, string chapterFilter = null, 
            bool includePostcoordination = true, bool useFlexisearch = false, bool flatResults = true, bool highlightingEnabled=true,
            bool medicalCodingMode = true, string propertiesToBeSearched = null )
        {
            // q is the only required parameter. An empty string passes this check; only null is
            // rejected.
            if (q==null)
            {
                return BadRequest("q parameter should contain a value");
            }
            var lin = _serviceConfig.GetMultiVersionICD11Linearization(linearizationname);
            if (lin == null)
            {
                return NotFound();
            }
            var rel = (ILinearization)lin.GetVersion(releaseId);

            if (rel == null)
            {
                return NotFound();
            }

            // Holds the resolved property ids handed to the index. Entries are added only in the
            // branch where the caller gives propertiesToBeSearched.
            List<string> searchProperties = new List<string>();
            IEnumerable<string> propertyValues;
            
            
            if (propertiesToBeSearched == null)
            {
                propertyValues = searchProperties4Lins;
            }
            else
            {
                // The caller's names are validated against the accepted list first. One unknown
                // name makes the whole request fail with 400.
                var propertiesChecker = PropertyValueValidityHelper.GetValidValues(propertiesToBeSearched,
                    PropertyValueValidityHelper.PropertyTypeEnumForValidity.PropertiesToBeSearchedLinearization);
                if (propertiesChecker.flag)
                {
                    propertyValues = propertiesChecker.processedItems;
                }
                else
                {
                    return BadRequest("value of the propertiesToBeSearched paramater is incorrect. Accepted values are " +
                                      string.Join(',', PropertyValueValidityHelper.ValidValuesForPropertiesToBeSearchedLinearization));
                }

                // Property ids known for this release. This is a lazy sequence, and each Contains
                // call below enumerates it again.
                var propertyIds = _serviceConfig.GetProperties(rel).Select(p => p.PropertyID);

                // Each name resolves either as a plain property id or as the
                // linearization-specific form. For example, name "Title" in linearization "mms"
                // also matches "_L_mms_Title". If neither matches, the action returns 200 with an
                // error result, not a 400.
                foreach (string s in propertyValues)
                {
                    if (propertyIds.Contains(s))
                    {
                        searchProperties.Add(s);
                    }
                    else if (propertyIds.Contains("_L_" + rel.LinearizationID + "_" + s))
                    {
                        searchProperties.Add("_L_" + rel.LinearizationID + "_" + s);
                    }
                    else
                    {
                        return Ok(new ErrorSearchResult()
                        {
                            Error = true,
                            ErrorMessage = "Incorrect property list for searching"
                        });
                    }

                }
            }

            // The subtree filter is split on commas and each part is trimmed, so "a, b" becomes
            // ["a","b"]. It is null when the parameter is not given.
            IEnumerable<string> subtreeValues = subtreesFilter == null ? null : subtreesFilter.Split(',').Select(s=>s.Trim()).ToArray();


            // The default chapter list applies only when no chapter filter is given, no subtree
            // filter (or an empty one) is given, and medical coding mode is on. If any of these
            // fails, chapterFilter stays as passed, possibly null.
            if (chapterFilter == null && (subtreesFilter == null || !subtreesFilter.Any()))
            {
                if (medicalCodingMode)
                {
                    chapterFilter = defaultChapterFilter;
                }
            }

            // The language is chosen from those the release supports. If none fits the request,
            // the response is 404 with a message.
            Language l = GetLanguageToBeUsed(rel.SupportedLanguages);
            if (l == null)
            {
                return NotFound("Not available in the requested language");
            }
            // One index per release and language. The release id is passed together with the
            // release object.
            var ix = _ixRep.GetSingleIndex(rel,releaseId,l);

            if (ix == null)
            {
                return StatusCode(400); //Should not happen. 
            }

            // With flexisearch on, trailing percent signs are removed, so "diab%%" becomes "diab".
            // Without flexisearch the query is left as it is.
            if (q.EndsWith("%") & useFlexisearch)
            {
                q = q.TrimEnd('%');
            }

            // Wall-clock times around the search. Their difference in milliseconds is stored as
            // TimeTookInMs in the analytics record.
            var searchPerformanceStart = DateTime.Now;
            var sr = ix.Search(q, null, includeKeywordResult,searchProperties , chapterFilter, subtreeValues, 
                subtreeFilterUsesFoundationDescendants, includePostcoordination, useFlexisearch, useFlexisearch, flatResults,
                true, highlightingEnabled, medicalCodingMode);
            var searchPerformanceEnds = DateTime.Now;
            if (!sr.Error)
            {
                // A new id is given to each successful result. The analytics record copies it, so
                // the response and the analytics entry can be matched.
                sr.UniqueSearchId = Guid.NewGuid();
                if (_analyticsProcessor!=null)
                {
                    ICDAPISearchAnalyticsServerSide searchAnalytics = new ICDAPISearchAnalyticsServerSide();
                    searchAnalytics.UniqueSearchId = sr.UniqueSearchId;
                    searchAnalytics.CreationDateTime = DateTime.UtcNow;
                    searchAnalytics.ClientIp = "";
                    searchAnalytics.ContainerId = _serviceConfig.ContainerId;
                    // The client id comes from the first "client_id" claim and is null when the
                    // caller has no such claim.
                    searchAnalytics.ICDAPIClientId = User.Claims.Where(c => c.Type == "client_id")
                        .FirstOrDefault()?.Value; 
                    searchAnalytics.ICD11ReleaseId = releaseId;
                    searchAnalytics.ICD11ReleaseDate = rel.Date;
                    searchAnalytics.APIVersion = APIVersion.MajorVersion;
                    searchAnalytics.SearchText = q;
                    searchAnalytics.ChapterFiler = chapterFilter;
                    searchAnalytics.FlexiSearchUsed = useFlexisearch;
                    searchAnalytics.LanguageCode = l.LanguageCode;
                    searchAnalytics.TimeTookInMs = (searchPerformanceEnds - searchPerformanceStart).TotalMilliseconds;
                    // Found is true when the search returned at least one destination entity.
                    searchAnalytics.Found = sr.DestinationEntities.Any();
                    // The processor states whether it is async. Either way, the record is
                    // processed before the response is returned.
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
                // Errors prefixed "BadRequest:" become 400 responses with the prefix removed. The
                // prefix is 11 characters, which is why Substring(11) is used. Any other error
                // returns 500 with the whole result object.
                if (sr.ErrorMessage.StartsWith("BadRequest:"))
                {
                    return BadRequest(sr.ErrorMessage.Substring(11));
                }
                else
                {
                    return StatusCode(500, sr);
                }

            }
        }

        /// <summary>
        /// Returns the best single match for a free-text phrase, optionally limited to subtrees and
        /// to a minimum match score.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(AutoCodingSearchResult))]
        [ProducesResponseType(401)]
        [Produces("application/json")]
        [HttpGet("icd/release/11/{releaseId:minorversion}/{linearizationname}/autocode", Name = "AutoCode")]
        [ResponseCache(CacheProfileName = "SearchCaching")]
        public IActionResult AutoCode(string linearizationname, string releaseId, string searchText, string subtreesFilter = null,
            double? matchThreshold = null)
        {
            // Like search, only a null searchText is rejected here.
            if (searchText==null)
            {
                return BadRequest("searchText parameter should contain a value");
            }
            var lin = _serviceConfig.GetMultiVersionICD11Linearization(linearizationname);
            if (lin == null)
            {
                return NotFound();
            }
            var rel = (ILinearization)lin.GetVersion(releaseId);

            if (rel == null)
            {
                return NotFound();
            }
            IEnumerable<string> subtreeValues;
            if (subtreesFilter == null)
            {
                subtreeValues = null;
            }
            else
            {
                // Unlike search, parts are split with empty entries removed but are not trimmed.
                // The whole set must pass IndexingHelper's check for this release, or the response
                // is 400.
                subtreeValues = subtreesFilter.Split(',', StringSplitOptions.RemoveEmptyEntries);
                if (!IndexingHelper.IsValidSubtreeFilter(subtreeValues, rel))
                {
                    return BadRequest("Invalid subtree filter");
                }

            }


            // The autocoding index is chosen by release, release id and the language picked from
            // the release's supported languages. matchThreshold is passed unchanged and may be
            // null.
            var searchResult =
                _ixRep.GetAutoCoding(rel, releaseId, GetLanguageToBeUsed(rel.SupportedLanguages))
                    .GetBestMatch(searchText, subtreeValues, matchThreshold);

            return Ok(searchResult);
        }

        /// <summary>
        /// GET form of underlying-cause-of-death detection. It builds a death certificate from
        /// query parameters, compiles it with the release's Doris engine, and returns the computed
        /// cause, codes, URIs, report, errors and warnings.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(UnderlyingCauseOfDeath))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(500)]
        [ProducesResponseType(501)]
        [Produces("application/json")]
        [HttpGet("icd/release/11/{releaseId:minorversion}/doris", Name = "UnderlyingCauseOfDeathDetection1")]
        public IActionResult UnderlyingCauseOfDeathDetection(string releaseId, int sex, string estimatedAge, 
            string dateBirth = "", string dateDeath = "",
            string causeOfDeathCodeA = null, string causeOfDeathCodeB = null, string causeOfDeathCodeC = null, string causeOfDeathCodeD = null, string causeOfDeathCodeE = null,
            string causeOfDeathUriA = null, string causeOfDeathUriB = null, string causeOfDeathUriC = null, string causeOfDeathUriD = null, string causeOfDeathUriE = null,
            string causeOfDeathCodePart2 = null, string causeOfDeathUriPart2 = null, string intervalA = null, string intervalB = null, string intervalC = null, string intervalD = null, string intervalE = null,
            int? surgeryWasPerformed =null, string surgeryDate = null, string surgeryReason = null,
            int? autopsyWasRequested= null, int? autopsyFindings= null, int? mannerOfDeath = null, string mannerOfDeathDateOfExternalCauseOrPoisoning =null, string mannerOfDeathDescriptionExternalCause =null, int? mannerOfDeathPlaceOfOccuranceExternalCause =null,
            int? fetalOrInfantDeathMultiplePregnancy = null, int? fetalOrInfantDeathStillborn = null, int? fetalOrInfantDeathDeathWithin24h = null, int? fetalOrInfantDeathBirthWeight = null, int? fetalOrInfantDeathPregnancyWeeks = null, int? fetalOrInfantDeathAgeMother = null, string fetalOrInfantDeathPerinatalDescription =null,
            int? maternalDeathWasPregnant = null, int? maternalDeathTimeFromPregnancy = null, int? maternalDeathPregnancyContribute = null
            )
        {
            // Deployments without any Doris engine answer 501 before any other check.
            if (!_dorisEngines.Any())
            {
                return StatusCode(501, "DORIS rules are not included in this deployment");
            }

            try
            {
                // The release must be among the historical foundations, or the response is 404.
                // This check runs before the engine lookup, so a release unknown to both gives 404
                // rather than 400.
                if (!_serviceConfig.HistoricalFoundations.TryGetValue(releaseId, out var ont))
                {
                    return NotFound();
                }

                if (!_dorisEngines.ContainsKey(releaseId))
                {
                    return BadRequest($"The release \"{releaseId}\" is not supported for Underlying cause of death detection");
                }

                var doris = _dorisEngines[releaseId];
                var deathCertificate = new DeathCertificateStandard();

                // Sex and estimated age are always set. The two dates default to empty strings
                // when not given.
                deathCertificate.AdministrativeData = new AdministrativeData { Sex = sex, EstimatedAge = estimatedAge, DateBirth = dateBirth,DateDeath = dateDeath };

                deathCertificate.MaternalDeath = new MaternalDeath
                {
                    TimeFromPregnancy = maternalDeathTimeFromPregnancy,
                    WasPregnant = maternalDeathWasPregnant,
                    PregnancyContribute = maternalDeathPregnancyContribute
                };

                deathCertificate.MannerOfDeath = new MannerOfDeathStandard
                {
                    MannerOfDeath = mannerOfDeath,
                    DateOfExternalCauseOrPoisoning = mannerOfDeathDateOfExternalCauseOrPoisoning,
                    DescriptionExternalCause = mannerOfDeathDescriptionExternalCause,
                    PlaceOfOccuranceExternalCause = mannerOfDeathPlaceOfOccuranceExternalCause
                };

                deathCertificate.Surgery = new Surgery
                {
                    WasPerformed = surgeryWasPerformed,
                    Date = surgeryDate,
                    Reason = surgeryReason
                };

                deathCertificate.Autopsy = new Autopsy { WasRequested = autopsyWasRequested, Findings = autopsyFindings };

                deathCertificate.FetalOrInfantDeath = new FetalOrInfantDeath
                {
                    MultiplePregnancy = fetalOrInfantDeathMultiplePregnancy,
                    Stillborn = fetalOrInfantDeathStillborn,
                    DeathWithin24h = fetalOrInfantDeathDeathWithin24h,
                    BirthWeight = fetalOrInfantDeathBirthWeight,
                    PregnancyWeeks = fetalOrInfantDeathPregnancyWeeks,
                    AgeMother = fetalOrInfantDeathAgeMother,
                    PerinatalDescription = fetalOrInfantDeathPerinatalDescription
                };


                // Part 1 lines are added in order A to E, but only when the code or the URI is not
                // blank. Blank lines are skipped, not kept as gaps. For example, if only A and C
                // are given, Part1 holds two lines, A then C.
                deathCertificate.Part1 = new List<Line>();

                if (!string.IsNullOrWhiteSpace(causeOfDeathCodeA) || !string.IsNullOrWhiteSpace(causeOfDeathUriA))
                {
                    var l = new Line(causeOfDeathCodeA, causeOfDeathUriA, null, intervalA);
                    deathCertificate.Part1.Add(l);
                }

                if (!string.IsNullOrWhiteSpace(causeOfDeathCodeB) || !string.IsNullOrWhiteSpace(causeOfDeathUriB))
                {
                    var l = new Line(causeOfDeathCodeB, causeOfDeathUriB, null, intervalB);
                    deathCertificate.Part1.Add(l);
                }

                if (!string.IsNullOrWhiteSpace(causeOfDeathCodeC) || !string.IsNullOrWhiteSpace(causeOfDeathUriC))
                {
                    var l = new Line(causeOfDeathCodeC, causeOfDeathUriC, null, intervalC);
                    deathCertificate.Part1.Add(l);
                }

                if (!string.IsNullOrWhiteSpace(causeOfDeathCodeD) || !string.IsNullOrWhiteSpace(causeOfDeathUriD))
                {
                    var l = new Line(causeOfDeathCodeD, causeOfDeathUriD, null, intervalD);
                    deathCertificate.Part1.Add(l);
                }

                if (!string.IsNullOrWhiteSpace(causeOfDeathCodeE) || !string.IsNullOrWhiteSpace(causeOfDeathUriE))
                {
                    var l = new Line(causeOfDeathCodeE, causeOfDeathUriE, null, intervalE);
                    deathCertificate.Part1.Add(l);
                }

                // Part 2 is created only when its code is non-empty. A Part 2 URI given without a
                // code is not used.
                if (causeOfDeathCodePart2 != null && causeOfDeathCodePart2 != "")
                {
                    deathCertificate.Part2 = new Line();
                    deathCertificate.Part2.AddConditions(causeOfDeathCodePart2, causeOfDeathUriPart2, null);

                }

                // Here the language is picked without a release's language list, unlike search,
                // and the check happens before Compile.
                var lang = GetLanguageToBeUsed();
                if (lang == null)
                {
                    return NotFound("Not available in the requested language");
                }
                // Compile fills UCComputed on the certificate passed in. The result fields below
                // are read from it.
                doris.Compile(deathCertificate, true,false,true,lang.LanguageCode);

                // Stem fields come from UC and full fields from UCComplete. For the code and the
                // URI, both forms are returned.
                var result = new UnderlyingCauseOfDeath()
                {
                    StemCode = deathCertificate.UCComputed.UC.Code,
                    Code = deathCertificate.UCComputed.UCComplete.Code,
                    StemURI = deathCertificate.UCComputed.UC.LinearizationURI,
                    URI = deathCertificate.UCComputed.UCComplete.LinearizationURI,
                    Reject = deathCertificate.UCComputed.Reject.Value,
                    Report = deathCertificate.UCComputed.Report,
                    Error = deathCertificate.UCComputed.Errors,
                    Warning = deathCertificate.UCComputed.Warnings
                };

                return Ok(result);
            }
            catch (Exception e)
            {
                var values =  
                    $"releaseId :{releaseId} - sex :{sex} - estimatedAge :{estimatedAge} - causeOfDeathCodeA:{causeOfDeathCodeA} - causeOfDeathCodeB:{causeOfDeathCodeB} - causeOfDeathCodeC:{causeOfDeathCodeC} - causeOfDeathCodeD:{causeOfDeathCodeD} - causeOfDeathCodeE:{causeOfDeathCodeE} - causeOfDeathCodePart2:{causeOfDeathCodePart2} - intervalA :{intervalA} - intervalB :{intervalB} - intervalC :{intervalC} - intervalD :{intervalD} - intervalE :{intervalE} - dateBirth :{dateBirth} - dateDeath :{dateDeath} - maternalDeathWasPregnant :{maternalDeathWasPregnant} - maternalDeathPregnancyContribute:{maternalDeathPregnancyContribute} - timeFromPregnancy:{maternalDeathTimeFromPregnancy} ";
                Log.Error(e, "An error has occurred during Doris calculation: details:" + values );
                return StatusCode(500, "An error occurred during the process");
            }
        }

        /// <summary>
        /// POST form of detection. The whole death certificate arrives as JSON in the body, and the
        /// same engine call and result mapping are used.
        /// </summary>
        [ProducesResponseType(200, Type = typeof(UnderlyingCauseOfDeath))]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(500)]
        [ProducesResponseType(501)]
        [Produces("application/json")]
        [HttpPost("icd/release/11/{releaseId:minorversion}/doris", Name = "UnderlyingCauseOfDeathDetection")]
        public IActionResult UnderlyingCauseOfDeathDetection(string releaseId, [FromBody] JsonDocument jsonDeathCertificate )
        {
            if (!_dorisEngines.Any())
            {
                return StatusCode(501,"DORIS rules are not included in this deployment");
            }

            DeathCertificateStandard jsonValue;
            try
            {
                // The body is mapped straight onto the certificate model. Its structure must
                // follow the model's property names.
                jsonValue = JsonSerializer.Deserialize<DeathCertificateStandard>(jsonDeathCertificate);
            }
            catch (JsonException)
            {
                return BadRequest("Invalid Death Certificate JSON. Please check if the JSON structure is inline with the Death Certificate JSON format (https://icd.who.int/docs/doris/en/json-format)");
            }
            catch 
            {
                return BadRequest("Invalid Death Certificate JSON");
            }

            // A body holding JSON null converts to null and is rejected here.
            if (jsonValue == null)
            {
                return BadRequest("Invalid Death Certificate JSON. Please check if the JSON structure is inline with the Death Certificate JSON format (https://icd.who.int/docs/doris/en/json-format)");
            }


            try
            {
                // Unlike the GET form, there is no historical-foundation check, so an unknown
                // release here gives 400 and never 404.
                if (!_dorisEngines.ContainsKey(releaseId))
                {
                    return BadRequest($"The release \"{releaseId}\" is not supported for Underlying cause of death detection");
                }

                var doris = _dorisEngines[releaseId];
                var lang = GetLanguageToBeUsed();

                if (lang == null)
                {
                    return NotFound("Not available in the requested language");
                }
                // Compile fills UCComputed on the deserialized certificate, and the response is
                // built from it.
                doris.Compile(jsonValue, true, false, true, lang.LanguageCode);

                var result = new UnderlyingCauseOfDeath()
                {
                    StemCode = jsonValue.UCComputed.UC.Code,
                    Code = jsonValue.UCComputed.UCComplete.Code,
                    StemURI = jsonValue.UCComputed.UC.LinearizationURI,
                    URI = jsonValue.UCComputed.UCComplete.LinearizationURI,
                    Reject = jsonValue.UCComputed.Reject.Value,
                    Report = jsonValue.UCComputed.Report,
                    Error = jsonValue.UCComputed.Errors,
                    Warning = jsonValue.UCComputed.Warnings
                };
                return Ok(result);
                
            }
            catch (Exception e)
            {
                // Any engine failure is logged without the certificate contents and answered with
                // a generic 500 message.
                Log.Error(e, "An error has occurred during Doris calculation (http post method)");
                return StatusCode(500, "An error occurred during the process");
            }
        }
    }
}
