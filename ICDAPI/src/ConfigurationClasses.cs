/*
 * Plain classes that configuration sections bind into. ICD11Conf holds a list of ICD11Version
 * entries, and each entry has its own LinearizationConf list and language codes. ICD10Conf holds
 * ICD10Version entries, each with per-language source details. ICD11Version also derives the
 * source string used to load a release when none is given. APIVersion parses a major number out of
 * its version string each time that string is set.
 */
using System.Collections.Generic;
using System;
using Microsoft.Extensions.Configuration;
using System.Linq;

namespace ICDAPI
{
    public class APIVersion
    {
        private string _theVersionString;
        private byte _majorVersion;

        public string TheVersionString
        {
            get { return _theVersionString; }
            // Assigning the string recomputes the major number at once, so MajorVersion always
            // matches the last string assigned; MajorVersion has no setter of its own.
            set { _theVersionString = value; ReCalc(); }
        }

        public byte MajorVersion
        {
            get { return _majorVersion; }

        }

        private void ReCalc()
        {
            // Drops the first character and converts the rest, e.g. "v2" gives 2. A remainder that
            // is not a whole number from 0 to 255 makes Convert.ToByte throw.
            _majorVersion =  System.Convert.ToByte(_theVersionString.Substring(1));
        }
    }

    public class ConfigurationFileException : Exception
    {
        public ConfigurationFileException(string message) : base(message) { }
    }

    public class LinearizationConf
    {
        public string linearizationId { get; set; }
        public string browserUrl { get; set; }
    }

    public class ICD11Conf
    {
        public List<string> includedFoundationProperties { get; set; }

        public List<string> includedLinearizationProperties { get; set; }

        public bool EnableCodingTool { get; set; }

        public List<ICD11Version> versions { get; set; }
    }

    public class ICD11Version
    {
        public string source { get; set; }

        public bool isPrerelease { get; set; }

        public string customReleaseString { get; set; }

        public bool defaultVersion { get; set; }

        public string versionIdentifier { get; set; }

        public string fullVersion { get; set; }

        public bool dailyUpdates { get; set; }

        public List<LinearizationConf> linearizations { get; set; }

        public List<string> languages { get; set; }

        public string browserUrl { get; set; }

        public Dictionary<string,string> languageSpecificIndexVariants { get; set; }

        /// <summary>
        /// An explicit source wins. Otherwise a cloud key is built from the full version, the
        /// release string, the sorted linearization ids and the sorted languages. For example,
        /// fullVersion 2024-01-21, not prerelease, linearizations MMS and ICF, and languages en and
        /// ar give cloud_2024-01-21_release-icf-mms_ar-en.
        /// </summary>
        public string TheSource
        {
            get {
                if (source != null)
                {
                    return source;
                }
                else
                {
                    return $"cloud_{fullVersion}_{GetReleaseString()}-{GetLinearizationsListString()}_{GetLanguagesListString()}";
                }
            }
        }

        /// <summary>
        /// Sorting by id makes the key independent of the order used in the configuration; ids are
        /// lowercased only after sorting.
        /// </summary>
        public string GetLinearizationsListString()
        {
            return string.Join("-", linearizations.OrderBy(l => l.linearizationId).Select(l => l.linearizationId.ToLower()));
        }

        public string GetLanguagesListString()
        {
            // Languages are sorted too, so en,ar and ar,en produce the same key.
            return string.Join("-", languages.OrderBy(l => l));
        }

        /// <summary>
        /// A custom release string overrides the prerelease flag entirely.
        /// </summary>
        public string GetReleaseString()
        {
            if (customReleaseString != null)
            {
                return customReleaseString;
            }
            else
            {
                if (isPrerelease)
                {
                    return "prerelease";
                }
                else
                {
                    return "release";
                }
            }
        }

    }

    public class LanguageSpecificInfo
    {
        public string language { get; set; }

        public string shortName { get; set; }

        public string longName { get; set; }

        public string source { get; set; }
    }

    public class ICD10Version
    {
        public string versionIdentifier { get; set; }

        public bool latest { get; set; }
        
        public string date { get; set; }
        
        public List<LanguageSpecificInfo> languageSpecificInfo { get; set; }

        public string browserUrl { get; set; }

    }

    public class ICD10Conf
    {
        public List<LanguageSpecificInfo> languageSpecificInfo { get; set; }

        public List<ICD10Version> versions { get; set; }
    }
}
