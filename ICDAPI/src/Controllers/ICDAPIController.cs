using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Configuration;
using ICDAPI.Filters;
using ICDAPI.Models;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Hosting;
using Swashbuckle.AspNetCore.Swagger;
using OCT.Versioning;
using OCT.Base;
using OCT.PostCoordination;
using System.Security.Claims;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Primitives;

namespace ICDAPI.Controllers
{
    /// <summary>
    /// This is the base class for all versioned ICD API controllers. Hold configuration and serializers.
    /// </summary>
    [ICDAPI.Filters.CheckVersion]
    [ResponseCache(CacheProfileName = "DefaultCaching")]
    public class ICDAPIController : Controller
    {
        protected ServiceConfig _serviceConfig;
        protected ICDServiceSerializer _theServiceSerializer;
        private StringSegment _acceptLanguageHeader;
		private StringSegment _acceptHeader;

		/// <summary>
		/// Read from the request on first use and cached for the rest of this controller instance.
		/// </summary>
		private StringSegment AcceptLanguageHeader
        {
            get {
                    if (_acceptLanguageHeader == null)
                        _acceptLanguageHeader = new StringSegment(HttpContext.Request.Headers[HeaderNames.AcceptLanguage]);
                return _acceptLanguageHeader;
            }
        }

		private StringSegment AcceptHeader
		{
			get
			{
				if (_acceptHeader == null)
					_acceptHeader = new StringSegment(HttpContext.Request.Headers[HeaderNames.Accept]);
				return _acceptHeader;
			}
		}
		protected APIVersion APIVersion { get; set; }

        public ICDAPIController(ServiceConfig serviceConfig, ICDServiceSerializer serializer, APIVersion apiVersion)
        {
            _serviceConfig = serviceConfig;
            _theServiceSerializer = serializer;
            APIVersion = apiVersion;
        }

        /// <summary>
        ///  Serializes the output and returns OKObject.  Handels instances of ICD11Node, ICD10Node, Node (OCT), Version node (OCT), ICD10 Version Node, Node from post coordination
        /// </summary>
        /// <param name="obj">The object to serialized. Supports: ICD11Node, ICD10Node, Node (OCT), Version node (OCT), ICD10 Version Node, Node from post coordination </param>
        /// <param name="conf">Serialization configuration options- i.e. excludes the children element</param>
        /// <returns>OKObject with the serialized content</returns>
        public IActionResult Result(Object obj, ContentConfiguration conf = null)
        {
            (NodeResultStatus status, string title, SimpleNode sn) = GetNode(obj, conf);

            // Maps GetNode statuses to HTTP results. An unsupported type gives 400. A missing
            // language or a postcoordination error gives 404 with the message.
            if (status == NodeResultStatus.UnsupportedType)
                return StatusCode(StatusCodes.Status400BadRequest);
            else if (status == NodeResultStatus.LanguageVersionNotAvailable)
                return NotFound(title);
            else if (status == NodeResultStatus.UnexpectedCode)
                return NotFound(title);

            // A request with no Accept header gets 412, even though the node was already built.
            if (AcceptHeader.HasValue)
                return Ok(sn);
            else
                return StatusCode(412,"Please provide an Accept header. This api supports application/json, application/xml");
        }

        /// <summary>
        /// Each concept or ontology form picks its language from its own supported list, and a null
        /// language ends with LanguageVersionNotAvailable. For IConcept, conf must be an
        /// EntityContentConfiguration or null, or the cast throws.
        /// </summary>
        private (NodeResultStatus, string, SimpleNode) GetNode(object obj, ContentConfiguration conf)
        {
            SimpleNode serializedNode;
            Language lang;
            switch (obj)
            {
                case IConcept concept:
                    lang = GetLanguageToBeUsed(concept.TheOntology);
                    if (lang == null)
                        return (NodeResultStatus.LanguageVersionNotAvailable, "Not available in the requested language", null);
                    serializedNode = _theServiceSerializer.GetNode(concept, lang, (EntityContentConfiguration)conf);
                    break;
                case IMultiVersionConcept mvconcept:
                    lang = GetLanguageToBeUsed(mvconcept.MultiVersionOntology);
                    if (lang == null)
                        return (NodeResultStatus.LanguageVersionNotAvailable, "Not available in the requested language", null);
                    serializedNode = _theServiceSerializer.GetNode(mvconcept, lang);
                    break;
                case IOntology ont:
                    lang = GetLanguageToBeUsed(ont);
                    if (lang == null)
                        return (NodeResultStatus.LanguageVersionNotAvailable, "Not available in the requested language", null);
                    serializedNode = _theServiceSerializer.GetNode(ont, lang);
                    break;
                case IMultiVersionOntology mvont:
                    lang = GetLanguageToBeUsed(mvont);
                    if (lang == null)
                        return (NodeResultStatus.LanguageVersionNotAvailable, "Not available in the requested language", null);
                    serializedNode = _theServiceSerializer.GetNode(mvont, lang);
                    break;
                // Postcoordination results arrive as a tuple. An error flag in Item1 is reported
                // as UnexpectedCode with its message.
                case ValueTuple<PostcoordinationCodeSetResult, bool> psr:

                    if ( psr.Item1.Error )
                    {
                        return (NodeResultStatus.UnexpectedCode, psr.Item1.ErrorMessage, null);
                    }
                    serializedNode = _theServiceSerializer.GetNode(psr);
                    break;
                default:
                    return (NodeResultStatus.UnsupportedType, null, null);
            }
            return (NodeResultStatus.OK, "", serializedNode);
        }

        /// <summary>
        /// Returns the first language in the Accepted-Language header that is in the supported languages, or null if there is none
        /// </summary>
        /// <param name="supportedLanguages">The languages that can be used</param>
        public Language GetLanguageToBeUsed(IEnumerable<Language> supportedLanguages)
        {
            // Tags are tried in header order. For each tag, the exact code is tried first, then
            // the first two letters, but only for 5-character tags. For "ar-SA,en;q=0.8" the order
            // is ar-SA, ar, en; a 7-character tag such as "zh-Hant" gets no fallback. Any
            // exception gives null, the same as no match.
            try
            {
                var acceptedLanguages = GetAcceptedLanguages(AcceptLanguageHeader);
                foreach ( var lanHeader in acceptedLanguages)
                {
                    var lang = GetLanguage(lanHeader);
                    //0. Language contains country code: e.g. ar-SA so first test the exact code
                    if (lang != null)
                        if (supportedLanguages.Contains(lang))
                            return lang;

                    //1. If not present, then look for subcode because for all intents and purposes this must be first tag
                    //ar is the same as ar-EG. Zh-tw must be the same as "Chinese (Traditional)" whatever that is
                    if (lanHeader.Length == 5)
                    {
                        lang = GetLanguage(lanHeader.Subsegment(0, 2));
                        if (lang != null)
                            if (supportedLanguages.Contains(lang))
                                return lang;
                    }
                }
            }catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Returns the first known language in the Accepted-Language header, or null if there is none
        /// </summary>
        public Language GetLanguageToBeUsed()
        {
            // Same walk as above, but it returns the first language Language.GetLanguage
            // recognises, without checking support.
            try
            {
                var acceptedLanguages = GetAcceptedLanguages(AcceptLanguageHeader);
                foreach (var lanHeader in acceptedLanguages)
                {
                    var lang = GetLanguage(lanHeader);
                    //0. Language contains country code: e.g. ar-SA so first test the exact code
                    if (lang != null)
                        return lang;

                    //1. If not present, then look for subcode because for all intents and purposes this must be first tag
                    //ar is the same as ar-EG. Zh-tw must be the same as "Chinese (Traditional)" whatever that is
                    if (lanHeader.Length == 5)
                    {
                        lang = GetLanguage(lanHeader.Subsegment(0, 2));
                        if (lang != null)
                            return lang;
                    }
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        public Language GetLanguageToBeUsed(IOntology ont)
        {
            return GetLanguageToBeUsed(ont.SupportedLanguages);
        }

        public Language GetLanguageToBeUsed(IMultiVersionOntology mvont)
        {
            return GetLanguageToBeUsed(mvont.Languages);
        }
        /// <summary>
        ///  Get OCT language for language code
        /// </summary>
        public static Language GetLanguage(StringSegment lcode)
        {
            return Language.GetLanguage(lcode.ToString());
        }

        /// <summary>
        /// Splits the accept language header into it's language codes
        /// </summary>
        public static IEnumerable<StringSegment> GetAcceptedLanguages(StringSegment acceptLanguage)
        {
            // Buffer is indexed from 0, so the segment must start at offset 0, as the one built
            // from the whole header does. An empty header yields nothing.
            int offset = 0;
            for (int i = 0; i < acceptLanguage.Length; i++)
            {
                // ',' and ';' end a tag. After '=', the quality value is skipped up to the next
                // ',' or ';'. Quality values never reorder tags: "fr;q=0.5,en;q=0.9" yields "fr"
                // then "en".
                if (acceptLanguage.Buffer[i] == ',' || acceptLanguage.Buffer[i] == ';' || acceptLanguage.Buffer[i] == '=')
                {
                    if (acceptLanguage.Buffer[i] == '=')
                    {
                        //scan to the next , it is just a quality rating
                        while (i < acceptLanguage.Length)
                        {
                            if (acceptLanguage.Buffer[i] != ',' && acceptLanguage.Buffer[i] != ';')
                                i++;
                            else
                            {
                                offset = i + 1;
                                break;
                            }
                        }
                    }
                    else
                    {
                        var subSegment = new StringSegment(acceptLanguage.Buffer, offset, i - offset);
                        offset = i + 1;
                        yield return subSegment.Trim();

                    }
                }
                else if (i == acceptLanguage.Length - 1)
                {
                    // The last tag has no trailing delimiter and is yielded when the final
                    // character is reached. A trailing ";q=..." ends the scan inside the skip
                    // loop, so it yields nothing.
                    var subSegment = new StringSegment(acceptLanguage.Buffer, offset, i + 1 - offset);
                    yield return subSegment.Trim();
                }
            }
        }

    }
}
