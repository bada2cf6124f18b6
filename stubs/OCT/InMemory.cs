// Stand-in for WHO's OCT ontology library (not WHO's code): releases held in memory.
using System.Text.Json;
using OCT.Base;
using OCT.LinearizationsNS;
using OCT.StringStreamNS;
using OCT.Versioning;

namespace OCT.InMemory
{
    public class InMemoryOntology : ILinearizableOntology
    {
        public const string EntityBase = "http://id.who.int/icd/entity/";

        protected static readonly string[] TextProperties = { "Title", "Definition", "LongDefinition", "FullySpecifiedName", "DiagnosticCriteria" };
        protected static readonly string[] TermProperties = { "Synonym", "NarrowerTerm", "Inclusion", "Exclusion", "RelatedImpairment" };

        internal readonly Dictionary<string, IConcept> Concepts = new Dictionary<string, IConcept>();
        internal readonly List<IConcept> Top = new List<IConcept>();
        internal readonly Dictionary<Language, string> LongNames = new Dictionary<Language, string>();
        internal readonly List<Language> Languages = new List<Language>();
        private readonly Dictionary<string, InMemoryLinearization> _linearizations = new Dictionary<string, InMemoryLinearization>(StringComparer.OrdinalIgnoreCase);
        protected List<IProperty> _properties;

        public string OntologyID { get; protected set; } = "http://id.who.int/icd/entity";

        public DateTime Date { get; set; }

        public IEnumerable<Language> SupportedLanguages => Languages;

        public virtual IEnumerable<IProperty> Properties => _properties ??= TextProperties.Concat(TermProperties).Select(p => (IProperty)new Property(p)).ToList();

        public IEnumerable<IConcept> TopConcepts => Top;

        public IEnumerable<ILinearization> Linearizations => _linearizations.Values;

        public IConcept GetConcept(string id) => id != null && Concepts.TryGetValue(id, out var c) ? c : null;

        public string GetLocalizedLongName(Language lang) => lang != null && LongNames.TryGetValue(lang, out var n) ? n : null;

        public ILinearization GetLinearization(string linearizationId) => linearizationId != null && _linearizations.TryGetValue(linearizationId, out var l) ? l : null;

        /// <summary>Loads a release file (the stand-in's own JSON format) with all its languages</summary>
        public static InMemoryOntology ProtoCreateFromSerialization(string path) => Load(path, null);

        /// <summary>Loads a release file, keeping only the given languages (all when null)</summary>
        public static InMemoryOntology Load(string path, IEnumerable<string> languageCodes)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            var fileLangs = root.GetProperty("languages").EnumerateArray().Select(l => Language.GetLanguage(l.GetString())).ToList();
            var ont = new InMemoryOntology { Date = DateTime.Parse(root.GetProperty("date").GetString(), System.Globalization.CultureInfo.InvariantCulture) };
            foreach (var code in languageCodes ?? fileLangs.Select(l => l.LanguageCode))
            {
                var lang = Language.GetLanguage(code);
                if (lang == null || !fileLangs.Contains(lang))
                {
                    throw new OCTException("Couldn't find the language " + code + " in the release " + path);
                }
                ont.Languages.Add(lang);
            }
            ReadTexts(root.GetProperty("title"), ont.Languages, ont.LongNames);

            foreach (var e in root.GetProperty("entities").EnumerateArray())
            {
                var c = new InMemoryConcept(EntityBase + e.GetProperty("id").GetString(), ont);
                ReadValues(e, ont.Languages, c.Values, TextProperties, TermProperties);
                ont.Concepts.Add(c.ConceptID, c);
            }
            foreach (var e in root.GetProperty("entities").EnumerateArray())
            {
                var c = (InMemoryConcept)ont.Concepts[EntityBase + e.GetProperty("id").GetString()];
                if (e.TryGetProperty("parents", out var parents) && parents.GetArrayLength() > 0)
                {
                    foreach (var p in parents.EnumerateArray())
                    {
                        var parent = (InMemoryConcept)ont.Concepts[EntityBase + p.GetString()];
                        c.ParentList.Add(parent);
                        parent.ChildList.Add(c);
                    }
                }
                else
                {
                    ont.Top.Add(c);
                }
            }

            foreach (var l in root.GetProperty("linearizations").EnumerateArray())
            {
                var lin = InMemoryLinearization.Read(l, ont);
                ont._linearizations.Add(lin.LinearizationID, lin);
            }
            return ont;
        }

        internal static void ReadTexts(JsonElement e, IEnumerable<Language> langs, Dictionary<Language, string> into)
        {
            foreach (var lang in langs)
            {
                if (e.TryGetProperty(lang.LanguageCode, out var t))
                {
                    into[lang] = SharedStringHolder<ArrayStringHolder>.Instance.Intern(t.GetString());
                }
            }
        }

        internal static TextValue ReadValue(JsonElement e, IEnumerable<Language> langs)
        {
            var v = new TextValue();
            ReadTexts(e, langs, v.Texts);
            if (e.TryGetProperty("ref", out var r))
            {
                v.Reference = EntityBase + r.GetString();
            }
            return v;
        }

        internal static void ReadValues(JsonElement e, IEnumerable<Language> langs, Dictionary<string, List<IPropertyValue>> into, string[] textProperties, string[] termProperties)
        {
            foreach (var p in textProperties)
            {
                if (e.TryGetProperty(p, out var t))
                {
                    into[p] = new List<IPropertyValue> { ReadValue(t, langs) };
                }
            }
            foreach (var p in termProperties)
            {
                if (e.TryGetProperty(p, out var t))
                {
                    into[p] = t.EnumerateArray().Select(v => (IPropertyValue)ReadValue(v, langs)).ToList();
                }
            }
        }
    }

    public class InMemoryConcept : ILinearizableConcept
    {
        internal readonly List<InMemoryConcept> ParentList = new List<InMemoryConcept>();
        internal readonly List<InMemoryConcept> ChildList = new List<InMemoryConcept>();
        internal readonly Dictionary<string, List<IPropertyValue>> Values = new Dictionary<string, List<IPropertyValue>>();

        public InMemoryConcept(string id, InMemoryOntology ont)
        {
            ConceptID = id;
            TheOntology = ont;
        }

        public string ConceptID { get; }

        public IOntology TheOntology { get; }

        public IEnumerable<IConcept> Parents => ParentList;

        public IEnumerable<IConcept> Children => ChildList;

        public IEnumerable<IPropertyValue> GetPropertyValues(string propertyId) => Values.TryGetValue(propertyId, out var v) ? v : Enumerable.Empty<IPropertyValue>();

        public ILinearizationConcept GetCodableLinearizationProjectionEntity(string linearizationId)
        {
            var lin = ((ILinearizableOntology)TheOntology).GetLinearization(linearizationId);
            if (lin == null)
            {
                return null;
            }
            var level = new List<IConcept> { this };
            var seen = new HashSet<IConcept>();
            while (level.Any())
            {
                var found = level.Select(c => lin.GetLinearizationConcept(c.ConceptID)).FirstOrDefault(c => c != null);
                if (found != null)
                {
                    return found;
                }
                level = level.SelectMany(c => c.Parents).Where(seen.Add).ToList();
            }
            return null;
        }
    }

    public class InMemoryLinearization : InMemoryOntology, ILinearization
    {
        private readonly Dictionary<string, ILinearizationConcept> _byCode = new Dictionary<string, ILinearizationConcept>();

        private InMemoryLinearization(string id, InMemoryOntology foundation)
        {
            LinearizationID = id;
            TheOntology = foundation;
            OntologyID = "http://id.who.int/icd/release/11/" + id;
            Date = foundation.Date;
            Languages.AddRange(foundation.Languages);
        }

        public string LinearizationID { get; }

        public string MinorVersion { get; set; }

        public ILinearizableOntology TheOntology { get; }

        /// <summary>Computes the index terms of an entity of this linearization</summary>
        public Func<ILinearizationConcept, IEnumerable<IPropertyValue>> IndexPropertyValues { get; set; }

        public override IEnumerable<IProperty> Properties => _properties ??= TextProperties
            .Concat(new[] { "Inclusion", "Exclusion", "RelatedImpairment", "IndexTerm", "FoundationChildElsewhere", "PostcoordinationScale", "_L_" + LinearizationID + "_CodingNote" })
            .Select(p => (IProperty)new Property(p)).ToList();

        public ILinearizationConcept GetLinearizationConcept(string uri) => GetConcept(uri) as ILinearizationConcept;

        public ILinearizationConcept GetLinearizationConceptByCode(string code) => code != null && _byCode.TryGetValue(code, out var c) ? c : null;

        internal static InMemoryLinearization Read(JsonElement l, InMemoryOntology foundation)
        {
            var lin = new InMemoryLinearization(l.GetProperty("id").GetString(), foundation);
            ReadTexts(l.GetProperty("title"), lin.Languages, lin.LongNames);
            var entities = l.GetProperty("entities").EnumerateArray().ToList();
            foreach (var e in entities)
            {
                var id = e.GetProperty("id").GetString();
                var parts = id.Split('/');
                var c = new InMemoryLinearizationConcept(lin, (InMemoryConcept)foundation.GetConcept(EntityBase + parts[0]), parts.Length > 1 ? parts[1] : null)
                {
                    Code = e.TryGetProperty("code", out var code) ? code.GetString() : null,
                    ClassKind = e.TryGetProperty("classKind", out var ck) ? ck.GetString() : "category",
                    BlockId = e.TryGetProperty("blockId", out var b) ? b.GetString() : null,
                    CodeRange = e.TryGetProperty("codeRange", out var r) ? r.GetString() : null,
                };
                ReadValues(e, lin.Languages, c.Values, new[] { "Title", "CodingNote" }, Array.Empty<string>());
                lin.Concepts.Add(c.ConceptID, c);
                if (c.Code != null)
                {
                    lin._byCode[c.Code] = c;
                }
            }
            foreach (var e in entities)
            {
                var c = (InMemoryLinearizationConcept)lin.GetConcept(ToUri(e.GetProperty("id").GetString(), lin.LinearizationID));
                if (e.TryGetProperty("children", out var children))
                {
                    foreach (var ch in children.EnumerateArray())
                    {
                        var child = (InMemoryLinearizationConcept)lin.GetConcept(ToUri(ch.GetString(), lin.LinearizationID));
                        child.ParentConcept = c;
                        c.ChildList.Add(child);
                    }
                }
            }
            foreach (var e in entities)
            {
                var c = (InMemoryLinearizationConcept)lin.GetConcept(ToUri(e.GetProperty("id").GetString(), lin.LinearizationID));
                if (c.ParentConcept == null)
                {
                    lin.Top.Add(c);
                }
                if (e.TryGetProperty("scales", out var scales))
                {
                    foreach (var s in scales.EnumerateArray())
                    {
                        var scale = new PostcoordinationScale
                        {
                            AxisName = s.GetProperty("axis").GetString(),
                            RequiredPostcoordination = s.TryGetProperty("required", out var req) && req.GetBoolean(),
                            AllowMultipleValues = s.TryGetProperty("multiple", out var mul) && mul.GetBoolean()
                        };
                        scale.ScaleEntities.AddRange(s.GetProperty("entities").EnumerateArray().Select(x => lin.GetLinearizationConcept(EntityBase + x.GetString())));
                        c.Scales.Add(scale);
                    }
                }
            }
            return lin;
        }

        private static string ToUri(string id, string linId)
        {
            var parts = id.Split('/');
            return parts.Length > 1 ? EntityBase + parts[0] + "/" + linId + "/" + parts[1] : EntityBase + id;
        }
    }

    public class InMemoryLinearizationConcept : ILinearizationConcept
    {
        internal readonly List<InMemoryLinearizationConcept> ChildList = new List<InMemoryLinearizationConcept>();
        internal readonly Dictionary<string, List<IPropertyValue>> Values = new Dictionary<string, List<IPropertyValue>>();
        internal readonly List<PostcoordinationScale> Scales = new List<PostcoordinationScale>();
        internal InMemoryLinearizationConcept ParentConcept;

        public InMemoryLinearizationConcept(InMemoryLinearization lin, InMemoryConcept foundationConcept, string residual)
        {
            TheLinearization = lin;
            FoundationConcept = foundationConcept;
            Residual = residual;
            ConceptID = residual == null ? foundationConcept.ConceptID : foundationConcept.ConceptID + "/" + lin.LinearizationID + "/" + residual;
        }

        public string ConceptID { get; }

        public ILinearization TheLinearization { get; }

        public IOntology TheOntology => TheLinearization;

        public IConcept FoundationConcept { get; }

        public string Code { get; internal set; }

        public string ClassKind { get; internal set; }

        public string BlockId { get; internal set; }

        public string CodeRange { get; internal set; }

        public string Residual { get; }

        public IEnumerable<PostcoordinationScale> PostcoordinationScales => Scales;

        public IEnumerable<IConcept> Parents => ParentConcept == null ? Enumerable.Empty<IConcept>() : new[] { ParentConcept };

        public IEnumerable<IConcept> Children => ChildList;

        public IEnumerable<IPropertyValue> GetPropertyValues(string propertyId)
        {
            var plain = propertyId.GetPlainLinerizationSpecificPropertyId();
            if (Values.TryGetValue(plain, out var own))
            {
                return own;
            }
            if (plain == "IndexTerm")
            {
                return ((InMemoryLinearization)TheLinearization).IndexPropertyValues?.Invoke(this) ?? Enumerable.Empty<IPropertyValue>();
            }
            if (Residual != null || plain == "CodingNote")
            {
                return Enumerable.Empty<IPropertyValue>();
            }
            if (plain == "FoundationChildElsewhere")
            {
                return FoundationConcept.Children
                    .Where(fc => TheLinearization.GetLinearizationConcept(fc.ConceptID) is InMemoryLinearizationConcept lc && lc.ParentConcept != this)
                    .Select(fc => (IPropertyValue)new ReferenceValue(fc)).ToList();
            }
            return FoundationConcept.GetPropertyValues(plain);
        }
    }

    /// <summary>A value that refers to an entity and is labelled with that entity's title</summary>
    public class ReferenceValue : IPropertyValue
    {
        private readonly IConcept _concept;

        public ReferenceValue(IConcept concept) { _concept = concept; }

        public string Reference => _concept.ConceptID;

        public string GetText(Language lang) => _concept.GetTitle(lang);
    }

    public class InMemoryMultiVersionOntology : IMultiVersionOntology
    {
        private readonly Dictionary<string, IOntology> _versions = new Dictionary<string, IOntology>();
        private readonly Dictionary<Language, string> _titles = new Dictionary<Language, string>();

        /// <param name="majorVersion">"11" or "10"</param>
        /// <param name="linearizationId">the linearization (e.g. "mms"), null for ICD-10</param>
        public InMemoryMultiVersionOntology(string majorVersion, string linearizationId)
        {
            OntologyID = "http://id.who.int/icd/release/" + majorVersion + (linearizationId == null ? "" : "/" + linearizationId);
        }

        public string OntologyID { get; }

        public IEnumerable<Language> Languages => _versions.Values.SelectMany(v => v.SupportedLanguages).Concat(_titles.Keys).Distinct();

        public string LatestVersion { get; private set; }

        public IOntology LatestOntology => LatestVersion == null ? null : _versions[LatestVersion];

        public IReadOnlyDictionary<string, IOntology> Versions => _versions;

        public void SetLocalizedTitle(Language lang, string title) => _titles[lang] = title;

        public string GetLocalizedTitle(Language lang) => lang != null && _titles.TryGetValue(lang, out var t) ? t : LatestOntology?.GetLocalizedLongName(lang);

        /// <summary>Adds a version, or puts a reloaded one in the place of the one with the same id</summary>
        public void AddOntology(string versionId, IOntology ont) => _versions[versionId] = ont;

        public void SetLatestVersion(string versionId) => LatestVersion = versionId;

        public IOntology GetVersion(string versionId) => versionId != null && _versions.TryGetValue(versionId, out var v) ? v : null;

        public IMultiVersionConcept GetMultiVersionConcept(string conceptId)
        {
            var found = _versions.Select(v => (v.Key, c: v.Value.GetConcept(conceptId))).Where(v => v.c != null).ToDictionary(v => v.Key, v => v.c);
            return found.Any() ? new MultiVersionConcept(conceptId, this, found) : null;
        }
    }

    public class MultiVersionConcept : IMultiVersionConcept
    {
        public MultiVersionConcept(string conceptId, IMultiVersionOntology ont, IReadOnlyDictionary<string, IConcept> versions)
        {
            ConceptID = conceptId;
            MultiVersionOntology = ont;
            Versions = versions;
        }

        public string ConceptID { get; }

        public IMultiVersionOntology MultiVersionOntology { get; }

        public IReadOnlyDictionary<string, IConcept> Versions { get; }
    }
}
