/*
 * Loads and holds the classification data the API serves, built from application configuration.
 * The constructor picks a cache folder, then Initialize reads the language resource, loads ICD-10
 * and then ICD-11; this order matters because the ICD-11 step merges ICD-10 version identifiers
 * into MinorVersionsArray. ICD-11 releases come either from an explicit versions list or from an
 * include string. The include string is resolved against a built-in release table, a cached
 * version file and, at most once, a downloaded copy. Dictionaries keyed by ontology record each
 * object's configuration, cached properties and version id, and RefreshICD11 re-registers
 * daily-updated releases in them.
 */
using Microsoft.Extensions.Configuration;
using OCT.Base;
using OCT.ClaML;
using OCT.InMemory;
using OCT.LinearizationsNS;
using Serilog;
using System.Globalization;
using System.Runtime;
using System.Web;
using OCT.ICD11;
using OCT.StringStreamNS;
using OCT.Utilities;
using AnalyticsCore.UtilityClasses;


namespace ICDAPI;

public class ServiceConfig
{
    private InMemoryOntology _icd11Foundation;
    /// <summary>
    /// One multi-version ontology per lowercase linearization id, collecting that linearization
    /// across every loaded release.
    /// </summary>
    private Dictionary<string, InMemoryMultiVersionOntology> _icd11Linearizations = new Dictionary<string, InMemoryMultiVersionOntology>();
    /// <summary>
    /// Keyed by release identifier such as 2024-01; the default release is stored here as well.
    /// </summary>
    private Dictionary<string, InMemoryOntology> _historicalFoundations = new Dictionary<string, InMemoryOntology>();
    private InMemoryMultiVersionOntology _icd10Versions;
    private string _applicationBaseFolder;
    private string _applicationDataFolder;
    private string _applicationCacheFolder;
    private ILanguageResource _theLanguageResource;
    private Microsoft.Extensions.Configuration.IConfiguration _appConfig;
    /// <summary>
    /// Maps each loaded foundation and each of its linearizations to the ICD11Version entry it came
    /// from.
    /// </summary>
    private Dictionary<IOntology, ICD11Version> _ontConfiguration = new Dictionary<IOntology, ICD11Version>();

    private Dictionary<ILinearization, LinearizationConf> _linConfiguration = new Dictionary<ILinearization, LinearizationConf>();

    private Dictionary<ClaMLClassification, ICD10Version> _icd10VersionsDict = new Dictionary<ClaMLClassification, ICD10Version>();
    private string _include = null;
    private ICD11Version _defaultICD11Version;
    private ICD11Conf _icd11Conf;
    private ICD10Conf _icd10Conf;
    private string _searchServiceUrl;

    public ICD11Conf ICD11Conf
    {
        get
        {
            return _icd11Conf;
        }
    }

    public ICD10Conf ICD10Conf
    {
        get
        {
            return _icd10Conf;
        }
    }

    public Dictionary<IOntology, ICD11Version> OntConfiguration
    {
        get
        {
            return _ontConfiguration;
        }
    }

    public Dictionary<ILinearization, LinearizationConf> LinConfiguration
    {
        get
        {
            return _linConfiguration;
        }
    }

    public Dictionary<ClaMLClassification, ICD10Version> ICD10VersionsDict
    {
        get
        {
            return _icd10VersionsDict;
        }
    }

    public Dictionary<string, InMemoryOntology> HistoricalFoundations { get => _historicalFoundations; }

    public Dictionary<string, InMemoryMultiVersionOntology> Icd11Linearizations { get => _icd11Linearizations; }

    public ICD11Version DefaultICD11Version { get => _defaultICD11Version; }

    public bool RunningInContainer { get; set; }

    public string ContainerId { get; set; }

    public string CT11FilenameCSS { get; set; }

    public string CT11FilenameJS { get; set; }

    /// <summary>
    /// Built-in release table. The key is the release identifier, the first item is the full
    /// version used in cloud source keys, and the second is the dash-joined default linearization
    /// ids. It is consulted before any version file.
    /// </summary>
    Dictionary<string, (String, String)> _defaultVersions = new Dictionary<string, (string, string)>
        {
            { "2024-01", ("2024-01-21", "ICF-MMS") },
            { "2023-01", ("2023-01-23", "MMS") },
            { "2022-02", ("2022-02-07", "MMS") },
            { "2021-05", ("2021-05-11", "MMS") },
            { "2020-09", ("2020-09-15", "MMS") },
            { "2019-04", ("2019-04-06", "MMS") },
            { "2018", ("2018-06-05", "MMS") }
        };

    /// <summary>
    /// Set once a download of the version file has been attempted without throwing, so
    /// GetVersionInfo goes online at most once.
    /// </summary>
    private bool _onlineVersionsChecked = false;
    public Dictionary<IOntology, String> OntToVersionId = new Dictionary<IOntology, string>();
    /// <summary>
    /// Properties exposed per ontology, filtered by the included property lists from configuration;
    /// GetProperties reads from here.
    /// </summary>
    private Dictionary<IOntology, IEnumerable<IProperty>> _cachedProperties = new Dictionary<IOntology, IEnumerable<IProperty>>();
    /// <summary>
    /// Identifiers of every configured ICD-11 release plus the configured ICD-10 versions, filled
    /// at the end of ICD-11 loading.
    /// </summary>
    private string[] _minorVersionsArray;

    /// <summary>
    /// Leaves folders and configuration unset and loads nothing.
    /// </summary>
    public ServiceConfig()
    {
    }

    public ServiceConfig(string applicationBaseFolder, string environmentName, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _applicationBaseFolder = applicationBaseFolder;
        _appConfig = config;
        // A missing search service URL is only logged; construction continues.
        _searchServiceUrl = _appConfig.GetValue<string>("searchServiceUrl");
        _include = _appConfig.GetValue<string>("include");
        if (string.IsNullOrWhiteSpace(_searchServiceUrl))
        {
            Serilog.Log.Error("Searchservice url is not specified ");
        }
        // Any environment name beginning with "container", in any letter case, sets
        // RunningInContainer.
        RunningInContainer = environmentName.ToLower().StartsWith("container");
        // ContainerId stays null when the setting equals the literal compared here.
        if (config.GetValue<string>("containerId") != "##CONTAINER_ID##")
        {
            ContainerId = config.GetValue<string>("containerId");
        }

        // When WEBSITE_INSTANCE_ID is set on Linux, the cache goes under /home/data/ plus the
        // instance id, created if missing, so each instance gets its own folder. In every other
        // case the system temp folder is used.
        bool runningInAzure = System.Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID") != null;
        _applicationDataFolder = _applicationBaseFolder + "/Data/";
        if (runningInAzure)
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                var wsiid = System.Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID");
                if (!System.IO.Directory.Exists("/home/data/" + wsiid))
                {
                    System.IO.Directory.CreateDirectory("/home/data/" + wsiid);
                }

                _applicationCacheFolder = "/home/data/" + wsiid + "/";
            }
            else
            {
                _applicationCacheFolder = System.IO.Path.GetTempPath();
            }
        }
        else
        {
            _applicationCacheFolder = System.IO.Path.GetTempPath();
        }
        Serilog.Log.Information("application cache folder:" + _applicationCacheFolder);
        // Must run after the cache folder is chosen, because cloud loads download into it, and
        // before the coding tool check, which reads _icd11Conf.
        Initialize();

        if (_icd11Conf.EnableCodingTool)
        {

            // Only the first .css and .js files found in the coding tool folder are used, and only
            // their file names are kept. If none is found, an error is logged and the property
            // stays null.
            var fileNameCSS = System.IO.Directory.GetFiles(_applicationBaseFolder + "/wwwroot/ct11/ect/", "*.css").FirstOrDefault();
            if (fileNameCSS == null)
            {
                Serilog.Log.Error("Error in getting CSS file for the Coding Tool");
            }
            else
            {
                CT11FilenameCSS= Path.GetFileName(fileNameCSS);
            }
                
            var fileNameJS = System.IO.Directory.GetFiles(_applicationBaseFolder + "/wwwroot/ct11/ect/", "*.js").FirstOrDefault();
            if (fileNameJS == null)
            {
                Serilog.Log.Error("Error in getting JS file for the Coding Tool");
            }
            else
            {
                CT11FilenameJS = Path.GetFileName(fileNameJS);
            }
            
            
        }
    }


    /// <summary>
    /// ICD-10 is loaded first because InitializeICD11 reads _icd10Conf to build MinorVersionsArray.
    /// </summary>
    public void Initialize()
    {
        _theLanguageResource = new LanguageResourceNS.LanguageResource(ApplicationBaseFolder + "/Data/languageResources.txt");

        InitializeICD10();
        InitializeICD11();
    }

    private void InitializeICD11()
    {
        // An explicit versions list in icd11Conf takes precedence; the include string is used only
        // when that list is absent.
        _icd11Conf = _appConfig.GetSection("icd11Conf").Get<ICD11Conf>();

        if (_icd11Conf.versions != null)
        {

            InitializeICD11(_icd11Conf.versions);
            return;
        }

        if (_include == null)
        {
            // With no include setting, the first key enumerated from _defaultVersions is used with
            // English only.
            _include = _defaultVersions.First().Key + "_en";
        }

        _icd11Conf.versions = [];
        // Each comma-separated entry has the form release_languages or
        // release_languages_linearizations, with languages and linearizations dash-separated. For
        // example, 2024-01-pre_en-ar_MMS gives prerelease 2024-01 in en and ar with MMS only.
        // Entries with any other number of parts are skipped with a console message.
        foreach (string vers in _include.Split(",").Select(v => v.Trim()))
        {
            var parts = vers.Split("_");
            if (parts.Length != 2 && parts.Length != 3)
            {
                Console.WriteLine("Error in include version " + vers);
                continue;
            }

            bool isPrerelease = false;
            string clVer;
            // A trailing -pre marks a prerelease, and its four characters are cut off before the
            // release is looked up.
            if (parts[0].EndsWith("-pre"))
            {
                isPrerelease = true;
                clVer = parts[0].Substring(0, parts[0].Length - 4);
            }
            else
            {
                clVer = parts[0];
            }

            // An unknown release or an unknown language code stops startup with an OCTException
            // rather than skipping the entry.
            var versionInfo = GetVersionInfo(clVer);
            if (!versionInfo.Item1)
            {
                Console.WriteLine(clVer + " is not a valid ICD-11 release");
                throw new OCTException("Invalid classification version provided in the include " + clVer);
            }

            var langs = parts[1].Split("-");

            ICD11Version icdVer = new ICD11Version();


            icdVer.fullVersion = versionInfo.Item2;
            icdVer.isPrerelease = isPrerelease;
            icdVer.languages = langs.ToList();

            icdVer.versionIdentifier = clVer;

            icdVer.languages = langs.ToList();
            // The {lang} token stays in browser URLs and is replaced per request by GetBrowserUrl.
            icdVer.browserUrl = "https://icd.who.int/browse/" + clVer + "/foundation" + "/{lang}";

            foreach (var l in icdVer.languages)
            {
                if (Language.GetLanguage(l) == null)
                {
                    Console.WriteLine(l + " is not a valid language code for the release " + clVer);
                    throw new OCTException(l + " is not a valid language code for the release " + clVer);
                }
            }

            icdVer.dailyUpdates = false;
            icdVer.linearizations = new List<LinearizationConf>();
            string linearizations;
            // Without a third part, the linearizations come from the release table, e.g. ICF-MMS
            // for 2024-01 yields ICF and MMS.
            if (parts.Length == 2)
            {
                linearizations = versionInfo.Item3;
            }
            else
            {
                linearizations = parts[2];
            }

            foreach (var v in linearizations.Split("-"))
            {
                icdVer.linearizations.Add(new LinearizationConf { linearizationId = v, browserUrl = "https://icd.who.int/browse/" + clVer + "/" + v.ToLower() + "/" + "{lang}" });
            }

            _icd11Conf.versions.Add(icdVer);

        }

        // The first include entry becomes the default. If every entry was skipped, the list is
        // empty and InitializeICD11 throws for lack of a default.
        if (_icd11Conf.versions.Any())
        {
            _icd11Conf.versions[0].defaultVersion = true;
        }

        InitializeICD11(_icd11Conf.versions);
    }

    /// <summary>
    /// Returns a map from release key to (full version, linearizations). Offline it reads the
    /// cached versions-v2.txt; online it first downloads that file, blocking on the task. Any
    /// exception, including a duplicate key in the file, falls back to the built-in table.
    /// </summary>
    public Dictionary<string, (String, String)> GetVersions(bool checkOnline)
    {
        var versionFN = "versions-v2.txt";
        try
        {


            if (!checkOnline)
            {
                return ReadVersionFile();
            }


            // The customVersionsUrl setting overrides the default download location.
            var r = HttpHelper.GetWebFileToLocalFolderAsync(_appConfig.GetValue("customVersionsUrl", "https://icdcdn.who.int/customversions/"), ApplicationCacheFolder, versionFN).Result;
            _onlineVersionsChecked = true;
            if (r == HttpHelper.GetWebFileResult.FileDownloaded)
            {
                return ReadVersionFile();
            }

            // Reached when the download result is anything other than FileDownloaded; the cached
            // file is not read in that case.
            return _defaultVersions;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Exception occurred at reading versions");
            return _defaultVersions;
        }

        // Each line is key|fullVersion|linearizations. Lines with fewer than three fields are
        // ignored, and a missing file or one with no valid lines yields the built-in table.
        Dictionary<string, (String, String)> ReadVersionFile()
        {
            if (File.Exists(ApplicationCacheFolder + "/" + versionFN))
            {
                var arr = File.ReadAllLines(ApplicationCacheFolder + "/" + versionFN);
                Dictionary<string, (string, string)> versions = new Dictionary<string, (string, string)>();
                foreach (var line in arr)
                {
                    var parts = line.Split('|');
                    if (parts.Length >= 3)
                    {
                        versions.Add(parts[0].Trim(), (parts[1].Trim(), parts[2].Trim()));
                    }
                }

                if (versions.Count() < 1)
                {
                    versions = _defaultVersions;
                }


                return versions;
            }


            return _defaultVersions;

        }
    }

    /// <summary>
    /// Returns (found, full version, linearizations). It looks in the built-in table, then the
    /// cached file, then downloads the file once per instance. After a download has been attempted,
    /// an unknown release fails without another request.
    /// </summary>
    private (bool, string, string) GetVersionInfo(string clVer)
    {
        if (_defaultVersions.ContainsKey(clVer))
        {
            return (true, _defaultVersions[clVer].Item1, _defaultVersions[clVer].Item2);
        }

        var vers = GetVersions(false);

        if (vers.ContainsKey(clVer))
        {
            return (true, vers[clVer].Item1, vers[clVer].Item2);
        }

        if (_onlineVersionsChecked)
        {
            return (false, "", "");
        }

        vers = GetVersions(true);

        if (vers.ContainsKey(clVer))
        {
            return (true, vers[clVer].Item1, vers[clVer].Item2);
        }
        
        return (false, "", "");
    }

    private void InitializeICD11(List<ICD11Version> icd11Versions)
    {
        // Shared string mode is switched on before any release is loaded and closed with
        // EditingFinished after all are loaded, so every load happens between the two calls.
        SharedStringHolder<ArrayStringHolder>.Instance.EnableSharedMode(new ArrayStringHolder());

        var theVrs = icd11Versions.Where(c => c.defaultVersion);

        // Exactly one version must be flagged default; zero or several throw.
        if (theVrs.Count() != 1)
        {
            throw new ConfigurationFileException("A default foundation must be specified in the configuration and there cannot be more than one");
        }

        this._defaultICD11Version = theVrs.Single();

       
        var icd11pbfsSasToken = _appConfig.GetValue<string>("icd11pbfsSasToken");

        //Read the default 
        try
        {
            Console.WriteLine("Loading " + _defaultICD11Version.TheSource);
            // Sources starting with cloud are fetched into the cache folder using the token
            // setting; any other source is read as a local serialized file.
            if (_defaultICD11Version.TheSource.StartsWith("cloud"))
            {
                _icd11Foundation = ICD11RelatedExtensions.CreateFromCloudUsingVersionText(_defaultICD11Version.TheSource, ApplicationCacheFolder , icd11pbfsSasToken);
            }
            else
            {
                _icd11Foundation = InMemoryOntology.ProtoCreateFromSerialization(_defaultICD11Version.TheSource);
            }

            OntToVersionId.Add(_icd11Foundation, _defaultICD11Version.versionIdentifier);
            _historicalFoundations.Add(_defaultICD11Version.versionIdentifier, _icd11Foundation);


            
        }
        catch (Exception ex)
        {
            // Failures are reported on the console, logged as fatal and rethrown, so the service
            // does not start without its default release.
            if (ex.Message.StartsWith("Couldn't find"))
            {
                Console.WriteLine("Couldn't find the classification " + _defaultICD11Version.TheSource);
            }
            else
            {
                Console.WriteLine("Error occurred loading the classification " + _defaultICD11Version.TheSource);
            }

            Log.Fatal("Could not load ICD-11 " + _defaultICD11Version.TheSource);
            throw;
        }

        // Compacts the large object heap once after the default release is loaded; each further
        // release is followed by another forced collection.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Aggressive, true, true);
        GC.Collect();
        if (_icd11Foundation == null)
        {
            throw new OCTException("Could not load ICD-11 from the cloud");
        }

        // The default release is reused from _icd11Foundation instead of being loaded twice. Every
        // release, the default included, gets cached properties, a configuration entry and its
        // linearizations. A duplicate version identifier makes a dictionary Add throw.
        foreach (var icd11Version in icd11Versions)
        {
            var langList = new List<Language>();
            InMemoryOntology tempFoundation;
            if (!icd11Version.defaultVersion)
            {

                Console.WriteLine("Loading " + icd11Version.TheSource);
                if (icd11Version.TheSource.StartsWith("cloud"))
                {
                    tempFoundation = ICD11RelatedExtensions.CreateFromCloudUsingVersionText(icd11Version.TheSource, ApplicationCacheFolder, icd11pbfsSasToken);
                }
                else
                {
                    tempFoundation = InMemoryOntology.ProtoCreateFromSerialization(icd11Version.TheSource);
                }

                GC.Collect(2, GCCollectionMode.Aggressive, true, true);
                GC.Collect();
                _historicalFoundations.Add(icd11Version.versionIdentifier, tempFoundation);
                OntToVersionId.Add(tempFoundation, icd11Version.versionIdentifier);
            }
            else
            {
                tempFoundation = _icd11Foundation;
            }

            _cachedProperties.Add(tempFoundation, tempFoundation.Properties.Where(p => this.ICD11Conf.includedFoundationProperties.Contains(p.PropertyID)).ToList());
            _ontConfiguration.Add(tempFoundation, icd11Version);

            foreach (var lang in icd11Version.languages)
            {
                var lng = Language.GetLanguage(lang);
                if (lng == null)
                {
                    Serilog.Log.Error("Configuration uses an unknown language code " + lang);
                    continue;
                }

                langList.Add(lng);
            }
            
        

            ConfigureLinearizations(icd11Version, tempFoundation);
        }

        SharedStringHolder<ArrayStringHolder>.Instance.TheStringHolder.EditingFinished();


        // Union drops an ICD-10 identifier equal to an ICD-11 one, so each identifier appears
        // once.
        var versionStrings = this.ICD11Conf.versions?.Select(v => v.versionIdentifier) ?? Enumerable.Empty<string>();

        if (_icd10Conf?.versions == null)
        {
            _minorVersionsArray = versionStrings.ToArray();
        }
        else
        {
            var icd10Enum = this.ICD10Conf.versions?.Select(v => v.versionIdentifier) ?? Enumerable.Empty<string>();
            var versions = versionStrings.Union(icd10Enum);
            _minorVersionsArray = versions.ToArray();
        }
    }

    public string SearchServiceURL { get => _searchServiceUrl; }

    /// <summary>
    /// Chooses the URL template by ontology kind: linearization, ICD-10 classification or
    /// foundation. A template not starting with http yields NA; otherwise {lang} is replaced by the
    /// language code. An ontology missing from the matching dictionary throws KeyNotFoundException.
    /// </summary>
    public string GetBrowserUrl(Language lang, IOntology ont)
    {
        string url;
        if (ont is ILinearization)
        {
            url = LinConfiguration[ont as ILinearization].browserUrl;
        }
        else if (ont is ClaMLClassification)
        {
            url = ICD10VersionsDict[ont as ClaMLClassification].browserUrl;
        }
        else
        {
            url = OntConfiguration[ont].browserUrl;
        }

        if (!url.StartsWith("http"))
        {
            return "NA";
        }

        return url.Replace("{lang}", lang.LanguageCode);

    }

    /// <summary>
    /// Like the ontology overload, but appends a concept fragment. ICD-10 items get #/ plus the
    /// URL-encoded concept id, returned before the http check. Other concepts have the fixed entity
    /// URI prefix removed from their id, e.g. an id ending in entity/12345 gives #12345.
    /// </summary>
    public string GetBrowserUrl(Language lang, IConcept con)
    {
        string url;
        if (con is ILinearizationConcept)
        {
            url = LinConfiguration[((con as ILinearizationConcept).TheLinearization)].browserUrl;
        }
        else if (con is ClaMLClassItem)
        {
            url = ICD10VersionsDict[((con as ClaMLClassItem).TheClassification)].browserUrl;
            string cid = HttpUtility.UrlEncode(con.ConceptID);
            return url.Replace("{lang}", lang.LanguageCode) + "#/" + cid;
        }
        else
        {
            url = OntConfiguration[con.TheOntology].browserUrl;
        }

        if (!url.StartsWith("http"))
        {
            return "NA";
        }

        if (con == null)
        {
            return url;
        }
        var id = con.ConceptID;
        string cid2 = id.Substring("http://id.who.int/icd/entity/".Length, id.Length - "http://id.who.int/icd/entity/".Length);

        return url.Replace("{lang}", lang.LanguageCode) + "#" + cid2;
    }

    /// <summary>
    /// Registers every configured linearization of a release: the configuration maps, the filtered
    /// property cache, the minor version, the shared multi-version entry and the index term
    /// function. The result of GetLinearization is cast to InMemoryLinearization. Registering a
    /// linearization twice makes a dictionary Add throw.
    /// </summary>
    private void ConfigureLinearizations(ICD11Version icd11Version, InMemoryOntology foundation)
    {
        foreach (var linConf in icd11Version.linearizations)
        {
            var lin = (InMemoryLinearization)(foundation.GetLinearization(linConf.linearizationId));

            _linConfiguration.Add(lin, linConf);
            _ontConfiguration.Add(lin, icd11Version);

            // A property is kept when its id is listed. It is also kept when it is
            // linearization-specific, its plain id is listed, and it belongs to this
            // linearization. The filter is not materialized, so it is re-evaluated each time the
            // cached sequence is enumerated.
            var p = lin.Properties.Where(p => this.ICD11Conf.includedLinearizationProperties.Contains(p.PropertyID) || (this.ICD11Conf.includedLinearizationProperties.Contains(p.PropertyID.GetPlainLinerizationSpecificPropertyId()) && lin.LinearizationID == p.PropertyID.GetLinIdForLinearizationSpecificProperty()));


            _cachedProperties.Add(lin, p);


            lin.MinorVersion = icd11Version.versionIdentifier;

            InMemoryMultiVersionOntology multiVer;
            // Lowercase ids let the same linearization from different releases share one
            // multi-version entry.
            var lLinId = linConf.linearizationId.ToLower();
            if (_icd11Linearizations.ContainsKey(lLinId))
            {
                multiVer = _icd11Linearizations[lLinId];
            }
            else
            {
                multiVer
                    = new InMemoryMultiVersionOntology("11", lLinId);
                _icd11Linearizations.Add(lLinId, multiVer);
            }

            foreach (var l in icd11Version.languages)
            {
                var lang = Language.GetLanguage(l);
                if (lang == null)
                {
                    throw new ConfigurationFileException("Unsupported language code " + l);
                }
                // Localized titles and the latest version come only from the default release, but
                // an unknown language code throws for every release.
                if (icd11Version.defaultVersion)
                {
                    multiVer.SetLocalizedTitle(lang, lin.GetLocalizedLongName(lang));
                }
            }

            multiVer.AddOntology(icd11Version.versionIdentifier, lin);

            if (icd11Version.defaultVersion)
            {
                multiVer.SetLatestVersion(icd11Version.versionIdentifier);
            }

            lin.IndexPropertyValues = IndexAndRelatedExtensions.GetAllIndexTerms;

        }

    }

    /// <summary>
    /// Reloads only releases with dailyUpdates. For each one, the old foundation and its
    /// linearizations are removed from the configuration, property and version-id maps. The new
    /// foundation is then registered the same way as at startup. If the release is the default,
    /// ICD11Foundation switches to the new one.
    /// </summary>
    public void RefreshICD11()
    {
        var icd11pbfsSasToken = _appConfig.GetValue<string>("icd11pbfsSasToken");

        foreach (var icd11Version in _icd11Conf.versions.Where(v => v.dailyUpdates))
        {
            Console.WriteLine("Refreshing " + icd11Version.TheSource);
            InMemoryOntology newFoundation;
            if (icd11Version.TheSource.StartsWith("cloud"))
            {
                newFoundation = ICD11RelatedExtensions.CreateFromCloudUsingVersionText(icd11Version.TheSource, ApplicationCacheFolder, icd11pbfsSasToken);
            }
            else
            {
                newFoundation = InMemoryOntology.ProtoCreateFromSerialization(icd11Version.TheSource);
            }

            var oldFoundation = _historicalFoundations[icd11Version.versionIdentifier];
            foreach (var oldLin in oldFoundation.Linearizations)
            {
                _linConfiguration.Remove(oldLin);
                _ontConfiguration.Remove(oldLin);
                _cachedProperties.Remove(oldLin);
            }
            _ontConfiguration.Remove(oldFoundation);
            _cachedProperties.Remove(oldFoundation);
            OntToVersionId.Remove(oldFoundation);

            _historicalFoundations[icd11Version.versionIdentifier] = newFoundation;
            OntToVersionId.Add(newFoundation, icd11Version.versionIdentifier);
            if (icd11Version.defaultVersion)
            {
                _icd11Foundation = newFoundation;
            }

            _cachedProperties.Add(newFoundation, newFoundation.Properties.Where(p => this.ICD11Conf.includedFoundationProperties.Contains(p.PropertyID)).ToList());
            _ontConfiguration.Add(newFoundation, icd11Version);
            ConfigureLinearizations(icd11Version, newFoundation);
        }
    }



    /// <summary>
    /// Without icd10Conf versions, ICD-10 stays an empty multi-version ontology and no latest check
    /// is made. Otherwise exactly one version must be marked latest.
    /// </summary>
    private void InitializeICD10()
    {
        _icd10Versions = new InMemoryMultiVersionOntology("10" ,null);
        _icd10Conf = _appConfig.GetSection("icd10Conf").Get<ICD10Conf>();

        if (_icd10Conf?.versions == null)
        {
            return;
        }

        // Top-level language entries only set localized titles; unknown codes are logged and
        // skipped.
        foreach (var languageInfo in _icd10Conf.languageSpecificInfo)
        {
            var lang = Language.GetLanguage(languageInfo.language);
            if (lang == null)
            {
                Serilog.Log.Error("Configuration uses an unknown language code " + languageInfo.language);            
                continue;
            }
            _icd10Versions.SetLocalizedTitle(lang, languageInfo.longName);
        }

        string latestIcd10Ver = null;

        foreach (var icd10Version in _icd10Conf.versions)
        {
            if (icd10Version.latest)
            {
                if (latestIcd10Ver == null)
                {
                    latestIcd10Ver = icd10Version.versionIdentifier;
                }
                else
                {
                    throw new ConfigurationFileException("More than one latest icd10 is configured!");
                }
            }


            // The first language entry of a version is the fallback language that loads the
            // classification; the remaining entries are added to it as other languages.
            var langSpecInfo = icd10Version.languageSpecificInfo.First();

            ClaMLClassification classificationForFallBackLanguage;
            // Sources starting with cloud_ load through the cache folder; other sources are paths
            // relative to the Data folder.
            if (langSpecInfo.source.StartsWith("cloud_"))
            {
                classificationForFallBackLanguage = new ClaMLClassification(langSpecInfo.source, langSpecInfo.shortName, langSpecInfo.shortName, "10", icd10Version.versionIdentifier, 0, ProcessModifiersEnum.Process, ApplicationCacheFolder);
            }
            else
            {
                classificationForFallBackLanguage = new ClaMLClassification(this.ApplicationDataFolder + langSpecInfo.source, langSpecInfo.shortName, langSpecInfo.shortName, "10", icd10Version.versionIdentifier, 0);
            }


            // If the date is not in yyyy-MM-dd form, January 1 of the version identifier is used,
            // e.g. 2019 gives 2019-01-01. A non-numeric identifier gives year 1.
            if (DateTime.TryParseExact(icd10Version.date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime parsedDate))
            {
                classificationForFallBackLanguage.Date = parsedDate;
            }
            else
            {
                Log.Error("Error parsing date:" + icd10Version.date);
                try
                {
                    classificationForFallBackLanguage.Date = new DateTime(Convert.ToInt32(icd10Version.versionIdentifier), 1, 1);
                }
                catch
                {
                    classificationForFallBackLanguage.Date = new DateTime(1, 1, 1);
                }
            }


            var fbl = Language.GetLanguage(langSpecInfo.language);
            // With an unknown fallback language the version is logged but never registered,
            // although its latest flag still counts.
            if (fbl == null)
            {
                Serilog.Log.Error("Configuration uses an unknown language code " + langSpecInfo.language);
            }
            else 
            {
                
                classificationForFallBackLanguage.SetLocalizedLongName(fbl, langSpecInfo.longName);
                classificationForFallBackLanguage.SetLocalizedShortName(fbl, langSpecInfo.shortName);

            

                foreach (var langSpecInfo2 in icd10Version.languageSpecificInfo.Skip(1))
                {
                    if (langSpecInfo2.source.StartsWith("cloud"))
                    {
                        classificationForFallBackLanguage.LoadOtherLanguageVersionFromFile(langSpecInfo2.source, langSpecInfo2.shortName, langSpecInfo2.longName, ApplicationCacheFolder);
                    }
                    else
                    {
                        classificationForFallBackLanguage.LoadOtherLanguageVersionFromFile(this.ApplicationDataFolder + langSpecInfo2.source, langSpecInfo2.shortName, langSpecInfo2.longName);
                    }
                }

                _icd10Versions.AddOntology(icd10Version.versionIdentifier, classificationForFallBackLanguage);

                _icd10VersionsDict.Add(classificationForFallBackLanguage, icd10Version);
            }
        }

        // A configuration with no version marked latest also fails startup.
        if (latestIcd10Ver != null)
        {
            _icd10Versions.SetLatestVersion(latestIcd10Ver);
        }
        else
        {
            throw new ConfigurationFileException("No latest icd10 is configured!");
        }

    }



    public string ApplicationBaseFolder { get => _applicationBaseFolder; }

    public string ApplicationDataFolder { get => _applicationDataFolder; }

    public string ApplicationCacheFolder { get => _applicationCacheFolder; set => _applicationCacheFolder = value; }

    public IOntology ICD11Foundation { get => _icd11Foundation; }

    /// <summary>
    /// Case-insensitive lookup; returns null for unknown names.
    /// </summary>
    public InMemoryMultiVersionOntology GetMultiVersionICD11Linearization(string linearizationName)
    {
        linearizationName = linearizationName.ToLower();
        if (_icd11Linearizations.ContainsKey(linearizationName))
        {
            return _icd11Linearizations[linearizationName];
        }

        return null;
    }

    /// <summary>
    /// Exact identifier match, e.g. 2024-01; returns null when no release with that identifier was
    /// loaded.
    /// </summary>
    internal InMemoryOntology? GetHistoricalVersion(string version)
    {
        if (_historicalFoundations.ContainsKey(version))
        {
            return _historicalFoundations[version];
        }

        return null;
    }

    public InMemoryMultiVersionOntology ICD10Versions { get => _icd10Versions; }

    public ILanguageResource TheLanguageResource { get => _theLanguageResource; }

    public string[] MinorVersionsArray { get => _minorVersionsArray; }

    /// <summary>
    /// Returns the filtered cache for ICD-11 objects and all properties for registered ICD-10
    /// classifications. Any other ontology throws OCTException, including a foundation that
    /// RefreshICD11 has replaced.
    /// </summary>
    public IEnumerable<IProperty> GetProperties(IOntology ont)
    {
        if (_cachedProperties.ContainsKey(ont))
        {
            return _cachedProperties[ont];
        }

        if (ont is ClaMLClassification && _icd10VersionsDict.ContainsKey((ont as ClaMLClassification)))
        {
            return ont.Properties;
        }

        throw new OCTException("Could not get properties");

    }


}
