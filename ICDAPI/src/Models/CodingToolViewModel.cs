/*
 * Holds what a coding tool view is built from: the linearization, release, language, API base
 * address and ontology, plus a static check that picks right-to-left display from a language's
 * code.
 */
using System;
using System.Linq;
using ICDAPI.Swagger;
using OCT.Base;
using OCT.InMemory;
using static ICDAPI.Controllers.CT11Controller;

namespace ICDAPI.Models
{
    public class CodingToolViewModel
    {
        public const string Beta = "beta";

        public string LinearizationName { get; set; }

        public string ReleaseId { get; set; }

        public Language TheLanguage { get; set; }

        public string ApiBaseUrl { get; set; }
        public IOntology TheOntology { get; set; }

        /// <summary>
        /// isRTL needs a non-null language and matches its code exactly against this list, so a
        /// code with a region suffix such as "ar-EG" does not count as right-to-left.
        /// </summary>
        private static string[] RTLLanguages = { "ar", "he" };
        public static bool isRTL(Language language)
            {
            return RTLLanguages.Contains(language.LanguageCode);
        }
	}
}
