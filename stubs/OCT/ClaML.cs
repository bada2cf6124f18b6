// Stand-in for WHO's OCT ontology library (not WHO's code): ICD-10 classifications read from ClaML (ISO 13120) files.
// ProcessModifiersEnum is accepted but has no effect: ClaML modifiers are not expanded into extra categories.
using System.Globalization;
using System.Xml.Linq;
using OCT.Base;

namespace OCT.ClaML
{
    public enum ProcessModifiersEnum
    {
        DontProcess,
        Process
    }

    public class ClaMLClassification : IOntology
    {
        /// <summary>ClaML rubric kinds and the property ids they are given as</summary>
        private static readonly Dictionary<string, string> RubricProperties = new Dictionary<string, string>
        {
            ["preferred"] = "Title",
            ["inclusion"] = "Inclusion",
            ["exclusion"] = "Exclusion",
            ["note"] = "Note",
            ["coding-hint"] = "CodingHint",
            ["definition"] = "Definition"
        };

        private readonly Dictionary<string, ClaMLClassItem> _items = new Dictionary<string, ClaMLClassItem>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ClaMLClassItem> _top = new List<ClaMLClassItem>();
        private readonly List<Language> _languages = new List<Language>();
        private readonly Dictionary<Language, string> _longNames = new Dictionary<Language, string>();
        private readonly Dictionary<Language, string> _shortNames = new Dictionary<Language, string>();
        private readonly List<IProperty> _properties = RubricProperties.Values.Select(p => (IProperty)new Property(p)).ToList();

        /// <summary>Reads the ClaML file at the path</summary>
        public ClaMLClassification(string fileName, string shortName, string longName, string majorVersion, string versionIdentifier, int dummy)
        {
            OntologyID = "http://id.who.int/icd/release/" + majorVersion + "/" + versionIdentifier;
            Load(XDocument.Load(fileName).Root, shortName, longName);
        }

        /// <summary>Fetches the ClaML file named by the source ("cloud_icd10_2019_en" → icd10_2019_en.xml) into the cache folder and reads it</summary>
        public ClaMLClassification(string source, string shortName, string longName, string majorVersion, string versionIdentifier, int dummy, ProcessModifiersEnum processModifiers, string cacheFolder)
            : this(FetchFromCloud(source, cacheFolder), shortName, longName, majorVersion, versionIdentifier, dummy)
        {
        }

        public string OntologyID { get; }

        public DateTime Date { get; set; }

        public IEnumerable<Language> SupportedLanguages => _languages;

        public IEnumerable<IProperty> Properties => _properties;

        public IEnumerable<IConcept> TopConcepts => _top;

        public IConcept GetConcept(string id) => id != null && _items.TryGetValue(id, out var c) ? c : null;

        public string GetLocalizedLongName(Language lang) => lang != null && _longNames.TryGetValue(lang, out var n) ? n : null;

        public string GetLocalizedShortName(Language lang) => lang != null && _shortNames.TryGetValue(lang, out var n) ? n : null;

        public void SetLocalizedLongName(Language lang, string name) => _longNames[lang] = name;

        public void SetLocalizedShortName(Language lang, string name) => _shortNames[lang] = name;

        /// <summary>Adds the labels of a ClaML file in another language to the classes with the same codes</summary>
        public void LoadOtherLanguageVersionFromFile(string fileName, string shortName, string longName)
        {
            var root = XDocument.Load(fileName).Root;
            var lang = FileLanguage(root) ?? throw new OCTException("No known label language in " + fileName);
            foreach (var cls in root.Elements("Class"))
            {
                if (!_items.TryGetValue((string)cls.Attribute("code") ?? "", out var item))
                {
                    continue;
                }
                // rubrics of a kind are matched to this classification's rubrics of that kind by position
                foreach (var kind in ReadRubrics(cls).GroupBy(r => r.Property))
                {
                    var values = item.Values.TryGetValue(kind.Key, out var v) ? v : item.Values[kind.Key] = new List<TextValue>();
                    var i = 0;
                    foreach (var (_, texts) in kind)
                    {
                        if (i == values.Count)
                        {
                            values.Add(new TextValue());
                        }
                        foreach (var t in texts)
                        {
                            values[i].Texts[t.Key] = t.Value;
                        }
                        i++;
                    }
                }
            }
            AddLanguage(lang, shortName, longName);
        }

        /// <summary>As <see cref="LoadOtherLanguageVersionFromFile(string, string, string)"/>, fetching the file named by the source from the cloud</summary>
        public void LoadOtherLanguageVersionFromFile(string source, string shortName, string longName, string cacheFolder)
        {
            LoadOtherLanguageVersionFromFile(FetchFromCloud(source, cacheFolder), shortName, longName);
        }

        private static string FetchFromCloud(string source, string cacheFolder)
        {
            var name = source.StartsWith("cloud_") ? source.Substring("cloud_".Length) : source;
            return ICD11.ICD11RelatedExtensions.FetchFromCloud(name.EndsWith(".xml") ? name : name + ".xml", cacheFolder);
        }

        private void Load(XElement root, string shortName, string longName)
        {
            if (DateTime.TryParse((string)root.Element("Title")?.Attribute("date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                Date = date;
            }
            var classes = root.Elements("Class").ToList();
            foreach (var cls in classes)
            {
                var item = new ClaMLClassItem(this, (string)cls.Attribute("code"), (string)cls.Attribute("kind"));
                foreach (var (property, texts) in ReadRubrics(cls))
                {
                    var value = new TextValue();
                    foreach (var t in texts)
                    {
                        value.Texts[t.Key] = t.Value;
                        if (!_languages.Contains(t.Key))
                        {
                            _languages.Add(t.Key);
                        }
                    }
                    (item.Values.TryGetValue(property, out var v) ? v : item.Values[property] = new List<TextValue>()).Add(value);
                }
                _items[item.Code] = item;
            }
            foreach (var cls in classes)
            {
                var item = _items[(string)cls.Attribute("code")];
                var parent = GetConcept((string)cls.Element("SuperClass")?.Attribute("code")) as ClaMLClassItem;
                if (parent == null)
                {
                    _top.Add(item);
                    continue;
                }
                item.Parent = parent;
                // the parent's SubClass elements give the children's order; a child it does not list goes at the end
                if (!parent.ChildList.Contains(item))
                {
                    parent.ChildList.Add(item);
                }
            }
            foreach (var cls in classes)
            {
                var item = _items[(string)cls.Attribute("code")];
                var listed = cls.Elements("SubClass").Select(s => GetConcept((string)s.Attribute("code")) as ClaMLClassItem).Where(c => c != null && c.Parent == item).ToList();
                var ordered = item.ChildList.OrderBy(c => Order(listed, c)).ToList();
                item.ChildList.Clear();
                item.ChildList.AddRange(ordered);
            }
            AddLanguage(FileLanguage(root) ?? Language.EN, shortName, longName);
        }

        private static int Order(List<ClaMLClassItem> listed, ClaMLClassItem item)
        {
            var i = listed.IndexOf(item);
            return i < 0 ? int.MaxValue : i;
        }

        private void AddLanguage(Language lang, string shortName, string longName)
        {
            if (!_languages.Contains(lang))
            {
                _languages.Add(lang);
            }
            _shortNames[lang] = shortName;
            _longNames[lang] = longName;
        }

        /// <summary>The language of the first label of the file</summary>
        private static Language FileLanguage(XElement root)
        {
            return root.Descendants("Label").Select(l => Language.GetLanguage((string)l.Attribute(XNamespace.Xml + "lang"))).FirstOrDefault(l => l != null);
        }

        /// <summary>The rubrics of a class with a known kind, in document order: their property id and texts by language</summary>
        private static IEnumerable<(string Property, Dictionary<Language, string> Texts)> ReadRubrics(XElement cls)
        {
            foreach (var rubric in cls.Elements("Rubric"))
            {
                if (!RubricProperties.TryGetValue((string)rubric.Attribute("kind") ?? "", out var property))
                {
                    continue;
                }
                var texts = new Dictionary<Language, string>();
                foreach (var label in rubric.Elements("Label"))
                {
                    var lang = Language.GetLanguage((string)label.Attribute(XNamespace.Xml + "lang"));
                    if (lang != null)
                    {
                        texts[lang] = string.Join(" ", label.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                    }
                }
                yield return (property, texts);
            }
        }
    }

    /// <summary>A class (chapter, block or category) of a ClaML classification; its concept id is its code</summary>
    public class ClaMLClassItem : IConcept
    {
        internal readonly Dictionary<string, List<TextValue>> Values = new Dictionary<string, List<TextValue>>();
        internal readonly List<ClaMLClassItem> ChildList = new List<ClaMLClassItem>();

        internal ClaMLClassItem(ClaMLClassification classification, string code, string kind)
        {
            TheClassification = classification;
            ConceptID = code;
            ClassKind = kind;
        }

        public string ConceptID { get; }
        public IOntology TheOntology => TheClassification;
        public ClaMLClassification TheClassification { get; }
        public string Code => ConceptID;
        public string ClassKind { get; }
        internal ClaMLClassItem Parent { get; set; }
        public IEnumerable<IConcept> Parents => Parent == null ? Enumerable.Empty<IConcept>() : new IConcept[] { Parent };
        public IEnumerable<IConcept> Children => ChildList;

        public IEnumerable<IPropertyValue> GetPropertyValues(string propertyId)
        {
            return propertyId != null && Values.TryGetValue(propertyId, out var v) ? v : Enumerable.Empty<IPropertyValue>();
        }
    }
}
