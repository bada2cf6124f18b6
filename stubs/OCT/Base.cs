// Stand-in for WHO's OCT ontology library (not WHO's code): the content model the ICD-API calls.
namespace OCT.Base
{
    public class Language
    {
        private static readonly Dictionary<string, Language> _all = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);

        public static readonly Language EN = Add("en", "English");

        static Language()
        {
            foreach (var (code, name) in new[] { ("es", "Español"), ("fr", "Français"), ("ar", "العربية"), ("zh", "中文"), ("ru", "Русский"), ("pt", "Português"), ("cs", "Čeština"), ("tr", "Türkçe"), ("uz", "Oʻzbekcha"), ("de", "Deutsch"), ("it", "Italiano"), ("ja", "日本語"), ("ko", "한국어"), ("nl", "Nederlands"), ("kk", "Қазақ"), ("sv", "Svenska") })
            {
                Add(code, name);
            }
        }

        private Language(string code, string name)
        {
            LanguageCode = code;
            Name = name;
        }

        private static Language Add(string code, string name)
        {
            var l = new Language(code, name);
            _all[code] = l;
            return l;
        }

        public string LanguageCode { get; }

        public string Name { get; }

        /// <summary>The language with the given code, or null when the code is not known</summary>
        public static Language GetLanguage(string code)
        {
            return code != null && _all.TryGetValue(code.Trim(), out var l) ? l : null;
        }

        public override string ToString() => LanguageCode;
    }

    public enum PropertyCardinalities
    {
        Single,
        ManyAsList
    }

    public interface IProperty
    {
        string PropertyID { get; }
    }

    public class Property : IProperty
    {
        public Property(string id) { PropertyID = id; }

        public string PropertyID { get; }
    }

    /// <summary>A value of a property: a text in one or more languages, possibly pointing at another entity</summary>
    public interface IPropertyValue
    {
        string GetText(Language lang);

        /// <summary>URI of the entity the value refers to, or null</summary>
        string Reference { get; }
    }

    public class TextValue : IPropertyValue
    {
        public Dictionary<Language, string> Texts { get; } = new Dictionary<Language, string>();

        public string Reference { get; set; }

        public string GetText(Language lang) => lang != null && Texts.TryGetValue(lang, out var t) ? t : null;
    }

    public interface IConcept
    {
        string ConceptID { get; }

        IOntology TheOntology { get; }

        IEnumerable<IConcept> Parents { get; }

        IEnumerable<IConcept> Children { get; }

        IEnumerable<IPropertyValue> GetPropertyValues(string propertyId);
    }

    public interface IOntology
    {
        string OntologyID { get; }

        DateTime Date { get; }

        IEnumerable<Language> SupportedLanguages { get; }

        IEnumerable<IProperty> Properties { get; }

        IEnumerable<IConcept> TopConcepts { get; }

        IConcept GetConcept(string id);

        string GetLocalizedLongName(Language lang);
    }

    public interface ILanguageResource
    {
        string GetText(string key, Language lang);
    }

    public class OCTException : Exception
    {
        public OCTException(string message) : base(message) { }
    }

    public static class ConceptExtensions
    {
        public static string GetTitle(this IConcept c, Language lang) => c.GetPropertyValues("Title").FirstOrDefault()?.GetText(lang);

        public static IEnumerable<IConcept> GetAncestors(this IConcept c) => Reach(c, x => x.Parents);

        public static IEnumerable<IConcept> GetDescendants(this IConcept c) => Reach(c, x => x.Children);

        /// <summary>The concepts reached from c by following next, breadth first, each once</summary>
        private static IEnumerable<IConcept> Reach(IConcept c, Func<IConcept, IEnumerable<IConcept>> next)
        {
            var seen = new HashSet<IConcept>();
            var todo = new Queue<IConcept>(next(c));
            while (todo.Count > 0)
            {
                var n = todo.Dequeue();
                if (seen.Add(n))
                {
                    foreach (var m in next(n)) todo.Enqueue(m);
                }
            }
            return seen;
        }
    }
}

namespace OCT.Versioning
{
    using OCT.Base;

    public interface IMultiVersionOntology
    {
        string OntologyID { get; }

        IEnumerable<Language> Languages { get; }

        string LatestVersion { get; }

        IOntology LatestOntology { get; }

        IReadOnlyDictionary<string, IOntology> Versions { get; }

        IOntology GetVersion(string versionId);

        string GetLocalizedTitle(Language lang);
    }

    public interface IMultiVersionConcept
    {
        string ConceptID { get; }

        IMultiVersionOntology MultiVersionOntology { get; }

        /// <summary>The concept in each version that holds it, by version id</summary>
        IReadOnlyDictionary<string, IConcept> Versions { get; }
    }
}
