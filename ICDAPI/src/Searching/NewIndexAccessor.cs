/*
 * Loads and serves search indexes, one shared repository per language. The constructor reads the
 * historical foundations in the service configuration and records, per language, which ontologies
 * and linearizations are served and which index identifiers they need. Initialize must run next:
 * it loads each language's repository from those lists and initializes it with the in-memory
 * ontologies. Only then can GetSingleIndex and GetAutoCoding be used, since both read the
 * repository dictionary by language. GetAutoCoding also caches one AutoCoding per ontology,
 * release and language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OCT.Base;
using OCT.InMemory;
using OCT.LinearizationsNS;
using OCT.NewIndex;
using OCT.ICD11;

namespace ICDAPI.Searching
{
    public class NewIndexAccessor
    {
        private ServiceConfig _serviceConfig;
        /// <summary>
        /// Filled only by Initialize, with one entry per key of _indexIdentifiersPerLanguage;
        /// calling Initialize twice would throw on the duplicate key.
        /// </summary>
        private Dictionary<Language, SharedIndexRepository> _indexRepos = new Dictionary<Language, SharedIndexRepository>();
        /// <summary>
        /// Foundations and their configured linearizations served in each language; each object
        /// appears at most once per list.
        /// </summary>
        private Dictionary<Language, List<IOntology>> _versionsPerLanguage = new Dictionary<Language, List<IOntology>>();
        /// <summary>
        /// Index identifiers per language, added without a duplicate check; LoadIndex builds the
        /// index file name from them.
        /// </summary>
        private Dictionary<Language, List<string>> _indexIdentifiersPerLanguage = new Dictionary<Language, List<string>>();

        private Dictionary<string, AutoCoding> _autoCodingByKey = new Dictionary<string, AutoCoding>();

        public NewIndexAccessor(ServiceConfig serviceConfig)

        {
            _serviceConfig = serviceConfig;

            //Go over historical foundations and linearizations, if there are variants that have different index variants,
            //add them to the list of index variants
            foreach (var hf in serviceConfig.HistoricalFoundations)
            {
                // A release missing from the ICD-11 version list is only logged; its foundation is
                // still processed.
                if (serviceConfig.ICD11Conf.versions.Where(v=>v.versionIdentifier==hf.Key).FirstOrDefault() == null)
                {
                    Serilog.Log.Error("Could not find the historical version:" + hf.Key);
                }
                ILinearizableOntology currentOnt = hf.Value;
                var verConf = serviceConfig.OntConfiguration[currentOnt];
                foreach (var l in verConf.languages)
                {
                    Language lang = Language.GetLanguage(l);
                    List<string> langIndexList;
                    if (_indexIdentifiersPerLanguage.ContainsKey(lang))
                    {
                        langIndexList = _indexIdentifiersPerLanguage[lang];
                    }
                    else
                    {
                        langIndexList = new List<string>();
                        _indexIdentifiersPerLanguage.Add(lang, langIndexList);
                    }

                    List<IOntology> versionList;
                    if (_versionsPerLanguage.ContainsKey(lang))
                    {
                        versionList = _versionsPerLanguage[lang];
                    }                        
                    else
                    {
                        versionList = new List<IOntology>();
                        _versionsPerLanguage.Add(lang, versionList);
                    }

                    if (!_versionsPerLanguage[lang].Contains(currentOnt))
                    {
                        _versionsPerLanguage[lang].Add(currentOnt);
                    }


                    if (lang == null)
                    {
                        Serilog.Log.Error("Unknown language code:" + l);
                        continue;
                    }
                    else
                    {
                        // A language-specific index variant replaces the version's fullVersion
                        // identifier for that language only. For example, if the variants map one
                        // language code to its own identifier, that language records it and every
                        // other language records fullVersion.
                        if (verConf.languageSpecificIndexVariants!=null && verConf.languageSpecificIndexVariants.ContainsKey(l))
                        {
                            langIndexList.Add(verConf.languageSpecificIndexVariants[l]);
                        }
                        else
                        {
                            langIndexList.Add(verConf.fullVersion);
                        }
                        // Linearizations the ontology cannot return are skipped without logging.
                        foreach (LinearizationConf linConf in verConf.linearizations)
                        {
                            var linObj=currentOnt.GetLinearization(linConf.linearizationId);
                            if (linObj != null)
                            {
                                if (!_versionsPerLanguage[lang].Contains(linObj))
                                {
                                    _versionsPerLanguage[lang].Add(linObj);
                                }
                            }

                        }
                    }




                }
            }
        }

        /// <summary>
        /// lang must be a language registered by the constructor. If any of its identifiers is
        /// "current", the latest cloud index is loaded and the other identifiers are ignored.
        /// Otherwise a file name is built, and .Result blocks until the load finishes, with
        /// failures raised as an AggregateException.
        /// </summary>
        public SharedIndexRepository LoadIndex(Language lang)
        {
            SharedIndexRepository ind;
            if (_indexIdentifiersPerLanguage[lang].Contains("current"))
            {
                ind = ICD11RelatedExtensions.CreateIndexFromLatestCloudVersionAsync().Result;
            }
            else
            {
                var indFileNamePart = "ix_";
                // Sorting makes the name independent of configuration order: identifiers B and A
                // both give "ix_(A)(B)".
                foreach (var ver in _indexIdentifiersPerLanguage[lang].OrderBy(e => e).ToList())
                {
                    indFileNamePart += "(" + ver + ")";
                }

                // Distinct linearization ids, sorted, joined by hyphens, then lower-cased. With
                // ids mms and icf and English, the full name is ix_(A)(B)_foundation-icf-mms_en_
                // followed by the format version, ".pbf" and the extension.
                var codeString = string.Join("-", _versionsPerLanguage[lang].OfType<ILinearization>().Select(x => x.LinearizationID).Distinct().OrderBy(x => x).ToList()).ToLower();
                var extension = ".zip";
                if (SingleIndex.SerializationFormatVersion.Contains("3.")||SingleIndex.SerializationFormatVersion.Contains("4."))
                {
                    extension = ".gz";
                }

                var fullyQualifiedFile = $"{indFileNamePart}_foundation-{codeString}_{lang.LanguageCode}_{SingleIndex.SerializationFormatVersion}.pbf{extension}";
                Serilog.Log.Information("loading "+fullyQualifiedFile);
                ind = ICD11RelatedExtensions.CreateIndexFromCloudUsingFileNameAsync(fullyQualifiedFile, _serviceConfig.ApplicationCacheFolder).Result;
            }
            return ind;
        }

        /// <summary>
        /// Loads one language at a time. After each load it forces a blocking, compacting full
        /// collection before the next language's index is loaded.
        /// </summary>
        public void Initialize()
        {
            foreach (var lang in _indexIdentifiersPerLanguage.Keys)
            {
                var ind = LoadIndex(lang);
                GC.Collect(2, GCCollectionMode.Aggressive, true, true);
                GC.Collect();
                _indexRepos.Add(lang, ind);
                // Every repository is initialized with the distinct in-memory ontologies of all
                // languages, not only its own; forceDeleteCache is always set.
                ind.Initialize(_versionsPerLanguage.SelectMany(e=>e.Value).OfType<InMemoryOntology>().Distinct(), forceDeleteCache:true);
            }
        }

        /// <summary>
        /// A null releaseId means the configured default ICD-11 version. A linearization is looked
        /// up by its own id, and any other ontology by "foundation". lang must have a loaded
        /// repository.
        /// </summary>
        public SingleIndex GetSingleIndex(IOntology ont, string releaseId, Language lang)
        {
            if (releaseId == null)
            {
                releaseId = _serviceConfig.DefaultICD11Version.versionIdentifier;
            }
            var ind = _indexRepos[lang];
            ILinearization lin = ont as ILinearization;
            if (lin != null)
            {                
                return ind.GetIndexByVersionAndLinId(releaseId, lin.LinearizationID);
            }
            else
            {                
                return ind.GetIndexByVersionAndLinId(releaseId, "foundation");
            }
        }

        /// <summary>
        /// Creates an AutoCoding over the matching single index on the first request and returns
        /// that same instance for later requests with the same key.
        /// </summary>
        public AutoCoding GetAutoCoding(IOntology ont, string releaseId, Language lang)
        {
            string key = GetAutoCodingKey(ont, releaseId, lang);
            if (_autoCodingByKey.ContainsKey(key))
            {
                return _autoCodingByKey[key];
            }
            else
            {
                AutoCoding ac = new AutoCoding(this.GetSingleIndex(ont, releaseId, lang));
                _autoCodingByKey.Add(key, ac);
                return ac;
            }
        }

        /// <summary>
        /// An ontology id "X", release "r1" and English give "X_r1_en". A null release gives
        /// "X__en", a different cache entry from the default release spelled out, although
        /// GetSingleIndex resolves both to the same index.
        /// </summary>
        private string GetAutoCodingKey(IOntology ont, string releaseId, Language lang)
        {
            return ont.OntologyID + "_" + releaseId + "_" + lang.LanguageCode;
        }
    }
}
