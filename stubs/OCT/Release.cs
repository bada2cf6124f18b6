// Stand-in for WHO's OCT ontology library (not WHO's code): loading releases from the stand-in's cloud folder,
// string sharing, index terms and language resources.
using OCT.Base;
using OCT.InMemory;
using OCT.LinearizationsNS;

namespace OCT.ICD11
{
    public static partial class ICD11RelatedExtensions
    {
        /// <summary>The stand-in's content CDN: the folder "cloud" shipped beside this assembly</summary>
        public static string CloudFolder => Path.Combine(Path.GetDirectoryName(typeof(ICD11RelatedExtensions).Assembly.Location), "cloud");

        /// <summary>
        /// Fetches the release named in the version text (cloud_{releaseDate}_{release}-{linearizations}_{languages})
        /// into the cache folder and loads it with the languages the text names
        /// </summary>
        public static InMemoryOntology CreateFromCloudUsingVersionText(string versionText, string cacheFolder, string sasToken)
        {
            var parts = versionText.Split('_');
            if (parts.Length != 4)
            {
                throw new OCTException("Couldn't find a release for the version text " + versionText);
            }
            var cached = FetchFromCloud("icd11_" + parts[1] + ".json", cacheFolder);
            return InMemoryOntology.Load(cached, parts[3].Split('-'));
        }

        /// <summary>Copies a file of the stand-in's cloud into the cache folder, as a download would</summary>
        public static string FetchFromCloud(string fileName, string cacheFolder)
        {
            var source = Path.Combine(CloudFolder, fileName);
            if (!File.Exists(source))
            {
                throw new OCTException("Couldn't find " + fileName + " in the cloud");
            }
            Directory.CreateDirectory(cacheFolder);
            var target = Path.Combine(cacheFolder, fileName);
            var download = target + "." + Guid.NewGuid().ToString("N");
            File.Copy(source, download, true);
            File.Move(download, target, true);
            return target;
        }
    }
}

namespace OCT.StringStreamNS
{
    public interface IStringHolder
    {
        string Intern(string s);

        void EditingFinished();
    }

    /// <summary>Keeps one copy of each string read while loading</summary>
    public class ArrayStringHolder : IStringHolder
    {
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
        private bool _finished;

        public string Intern(string s)
        {
            if (s == null)
            {
                return null;
            }
            if (_strings.TryGetValue(s, out var held))
            {
                return held;
            }
            if (!_finished)
            {
                _strings.Add(s, s);
            }
            return s;
        }

        public void EditingFinished() => _finished = true;
    }

    public class SharedStringHolder<T> where T : class, IStringHolder
    {
        public static SharedStringHolder<T> Instance { get; } = new SharedStringHolder<T>();

        public T TheStringHolder { get; private set; }

        public void EnableSharedMode(T holder) => TheStringHolder = holder;

        public string Intern(string s) => TheStringHolder == null ? s : TheStringHolder.Intern(s);
    }
}

namespace OCT.Utilities
{
    public static class IndexAndRelatedExtensions
    {
        /// <summary>
        /// The index terms of a linearization entity: its title, synonyms and narrower terms, and those of the foundation
        /// descendants that the linearization does not hold (they are grouped into this entity)
        /// </summary>
        public static IEnumerable<IPropertyValue> GetAllIndexTerms(ILinearizationConcept c)
        {
            if (c.Residual != null || c.FoundationConcept == null)
            {
                return c.GetPropertyValues("Title").ToList();
            }
            var terms = new List<IPropertyValue>();
            var todo = new Queue<IConcept>(new[] { c.FoundationConcept });
            var seen = new HashSet<IConcept>();
            while (todo.Count > 0)
            {
                var f = todo.Dequeue();
                if (!seen.Add(f))
                {
                    continue;
                }
                foreach (var p in new[] { "Title", "Synonym", "NarrowerTerm" })
                {
                    terms.AddRange(f.GetPropertyValues(p).Select(v => new IndexTermValue(v, f.ConceptID)));
                }
                foreach (var child in f.Children.Where(ch => c.TheLinearization.GetLinearizationConcept(ch.ConceptID) == null))
                {
                    todo.Enqueue(child);
                }
            }
            return terms;
        }

        private class IndexTermValue : IPropertyValue
        {
            private readonly IPropertyValue _value;

            public IndexTermValue(IPropertyValue value, string reference)
            {
                _value = value;
                Reference = reference;
            }

            public string Reference { get; }

            public string GetText(Language lang) => _value.GetText(lang);
        }
    }
}

namespace LanguageResourceNS
{
    /// <summary>Texts of the user interface by key and language, read from a tab separated file: key, language code, text</summary>
    public class LanguageResource : ILanguageResource
    {
        private readonly Dictionary<(string, string), string> _texts = new Dictionary<(string, string), string>();

        public LanguageResource(string fileName)
        {
            foreach (var line in File.ReadAllLines(fileName))
            {
                var parts = line.Split('\t');
                if (parts.Length == 3)
                {
                    _texts[(parts[0].ToLowerInvariant(), parts[1])] = parts[2];
                }
            }
        }

        /// <summary>The text for the key in the language, else in English, else the key itself</summary>
        public string GetText(string key, Language lang)
        {
            return _texts.GetValueOrDefault((key.ToLowerInvariant(), lang?.LanguageCode))
                ?? _texts.GetValueOrDefault((key.ToLowerInvariant(), "en"))
                ?? key;
        }
    }
}
