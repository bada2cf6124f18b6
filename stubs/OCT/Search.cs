// Stand-in for WHO's OCT ontology library (not WHO's code): a plain in-memory word index for search and autocoding.
// includePostcoordination is left without effect (no postcoordinated results) and wordList is ignored; nothing is downloaded or cached.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using OCT.Base;
using OCT.InMemory;
using OCT.LinearizationsNS;

namespace OCT.Search
{
    public interface ISearchResult
    {
        bool Error { get; set; }

        string ErrorMessage { get; set; }

        Guid UniqueSearchId { get; set; }

        List<SearchResultEntity> DestinationEntities { get; }

        /// <summary>Index words completing the last word of the query (includeKeywordResult)</summary>
        List<SearchWord> Words { get; }
    }

    public class SearchResult : ISearchResult
    {
        public bool Error { get; set; }

        public string ErrorMessage { get; set; }

        public Guid UniqueSearchId { get; set; }

        public List<SearchResultEntity> DestinationEntities { get; } = new List<SearchResultEntity>();

        public List<SearchWord> Words { get; } = new List<SearchWord>();
    }

    public class ErrorSearchResult : SearchResult
    {
    }

    public class SearchWord
    {
        public string Label { get; set; }
    }

    public class SearchResultEntity
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string TheCode { get; set; }

        public double Score { get; set; }

        public string Chapter { get; set; }

        public List<MatchingPV> MatchingPVs { get; } = new List<MatchingPV>();

        public List<SearchResultEntity> Descendants { get; } = new List<SearchResultEntity>();
    }

    public class MatchingPV
    {
        public string PropertyId { get; set; }

        public string Label { get; set; }

        public double Score { get; set; }
    }
}

namespace OCT.NewIndex
{
    using OCT.Search;

    /// <summary>The word indexes of one language, one per release and linearization (or "foundation")</summary>
    public class SharedIndexRepository
    {
        private readonly Dictionary<string, SingleIndex> _indexes = new Dictionary<string, SingleIndex>();

        public SharedIndexRepository() : this(Language.EN) { }

        public SharedIndexRepository(Language lang) { Language = lang; }

        public Language Language { get; }

        /// <summary>Indexes the texts of the given foundations and linearizations in this language (nothing is cached)</summary>
        public void Initialize(IEnumerable<InMemoryOntology> ontologies, bool forceDeleteCache)
        {
            _indexes.Clear();
            foreach (var ont in ontologies.Where(o => o.SupportedLanguages.Contains(Language)))
            {
                var lin = ont as InMemoryLinearization;
                var release = lin != null ? lin.MinorVersion : ont.Linearizations.Select(l => l.MinorVersion).FirstOrDefault(v => v != null);
                if (release != null)
                {
                    _indexes[Key(release, lin?.LinearizationID ?? "foundation")] = new SingleIndex(ont, Language);
                }
            }
        }

        public SingleIndex GetIndexByVersionAndLinId(string releaseId, string linearizationId) => _indexes.GetValueOrDefault(Key(releaseId, linearizationId));

        private static string Key(string releaseId, string linId) => releaseId + "|" + linId?.ToLowerInvariant();
    }

    public class SingleIndex
    {
        private static readonly string[] IndexedProperties = { "Title", "Synonym", "NarrowerTerm", "IndexTerm", "FullySpecifiedName", "Definition", "Exclusion", "RelatedImpairment", "CodingNote" };

        private readonly List<Entry> _entries = new List<Entry>();
        private readonly Dictionary<string, List<int>> _postings = new Dictionary<string, List<int>>();
        private readonly ILinearization _lin;

        public SingleIndex(IOntology ontology, Language lang)
        {
            _lin = ontology as ILinearization;
            var lins = (ontology as ILinearizableOntology)?.Linearizations.OrderBy(l => l.LinearizationID == "mms" ? 0 : 1).ToList();
            var seen = new HashSet<IConcept>();
            var todo = new Stack<IConcept>(ontology.TopConcepts.Reverse());
            while (todo.Count > 0)
            {
                var c = todo.Pop();
                if (!seen.Add(c))
                {
                    continue;
                }
                foreach (var ch in c.Children.Reverse())
                {
                    todo.Push(ch);
                }
                var lc = c as ILinearizationConcept;
                // a foundation entity's chapter is that of the entity it falls into in a linearization (MMS first)
                var chapter = lc ?? lins?.Select(l => (c as ILinearizableConcept)?.GetCodableLinearizationProjectionEntity(l.LinearizationID)).FirstOrDefault(x => x != null);
                while (chapter != null && chapter.Parents.Any())
                {
                    chapter = (ILinearizationConcept)chapter.Parents.First();
                }
                var e = new Entry { Concept = c, Lc = lc, Title = c.GetTitle(lang), Chapter = chapter?.Code };
                foreach (var p in IndexedProperties)
                {
                    foreach (var v in c.GetPropertyValues(p))
                    {
                        var text = v.GetText(lang);
                        var words = text == null ? null : Tokenize(text).Select(t => t.Word).ToArray();
                        if (words?.Length > 0)
                        {
                            e.Values.Add(new Val(p, text, v.Reference, words));
                        }
                    }
                }
                foreach (var w in e.Values.SelectMany(v => v.Words).Distinct())
                {
                    if (!_postings.TryGetValue(w, out var list))
                    {
                        _postings[w] = list = new List<int>();
                    }
                    list.Add(_entries.Count);
                }
                _entries.Add(e);
            }
        }

        public static string SerializationFormatVersion => "4.0";

        /// <summary>
        /// Finds the entities whose searched property values hold all words of q (the last one as a prefix). Empty or null
        /// searchProperties search the index terms and titles (linearization) or titles, synonyms and narrower terms (foundation).
        /// </summary>
        public ISearchResult Search(string q, string wordList, bool includeKeywordResult, IEnumerable<string> searchProperties, string chapterFilter, IEnumerable<string> subtreeFilters,
            bool subtreeFilterUsesFoundationDescendants, bool includePostcoordination, bool useFlexisearch, bool keepPartialMatches, bool flatResults,
            bool theIncludeResiduals = false, bool theHighlightingEnabled = true, bool medicalCodingMode = false)
        {
            if (string.IsNullOrWhiteSpace(q))
            {
                return new ErrorSearchResult { Error = true, ErrorMessage = "BadRequest: q parameter should contain a value" };
            }
            var words = Tokenize(q).Select(t => t.Word).ToList();
            int n = words.Count;
            if (n == 0)
            {
                return new ErrorSearchResult { Error = true, ErrorMessage = "BadRequest: q parameter should contain at least one word" };
            }
            double Q(string token, int i) => Quality(token, words[i], i == n - 1, useFlexisearch);
            var props = (searchProperties ?? Enumerable.Empty<string>()).Select(p => p.GetPlainLinerizationSpecificPropertyId()).ToHashSet();
            if (props.Count == 0)
            {
                props = (_lin != null ? new[] { "IndexTerm", "Title" } : new[] { "Title", "Synonym", "NarrowerTerm" }).ToHashSet();
            }
            var chapters = (chapterFilter ?? "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var subtrees = ToSet(subtreeFilters);

            // how many query words each entity holds in some property
            var counts = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                foreach (var ix in _postings.Where(p => Q(p.Key, i) > 0).SelectMany(p => p.Value).Distinct())
                {
                    counts[ix] = counts.GetValueOrDefault(ix) + 1;
                }
            }

            var hits = new List<(int Ix, Entry E, SearchResultEntity R)>();
            foreach (var (ix, count) in counts)
            {
                var e = _entries[ix];
                if ((count < n && !keepPartialMatches) || (!theIncludeResiduals && e.Lc?.Residual != null) || (medicalCodingMode && string.IsNullOrEmpty(e.Lc?.Code))
                    || (chapters.Count > 0 && !chapters.Contains(e.Chapter ?? "")) || !InSubtrees(e, subtrees, subtreeFilterUsesFoundationDescendants))
                {
                    continue;
                }
                var r = new SearchResultEntity { Id = e.Concept.ConceptID, TheCode = e.Lc?.Code, Chapter = e.Chapter, Title = theHighlightingEnabled ? Highlight(e.Title, words, useFlexisearch) : e.Title };
                foreach (var v in e.Values.Where(v => props.Contains(v.Prop)))
                {
                    var quals = Enumerable.Range(0, n).Select(i => v.Words.Max(t => Q(t, i))).ToArray();
                    int matched = quals.Count(x => x > 0);
                    if (matched == 0 || (matched < n && !keepPartialMatches))
                    {
                        continue;
                    }
                    // exact words beat prefixes and substrings, titles beat other properties, labels with fewer other words come first
                    double cover = v.Words.Count(t => Enumerable.Range(0, n).Any(i => Q(t, i) > 0)) / (double)v.Words.Length;
                    double s = (quals.Sum() / n * (v.Prop == "Title" ? 1 : 0.9) + 0.1 * cover) / 1.1;
                    r.MatchingPVs.Add(new MatchingPV
                    {
                        PropertyId = v.Prop,
                        Label = theHighlightingEnabled ? Highlight(v.Label, words, useFlexisearch) : v.Label,
                        Score = Math.Round(matched == n ? 0.5 + s / 2 : s / 2, 4)
                    });
                }
                if (r.MatchingPVs.Count > 0)
                {
                    r.MatchingPVs.Sort((a, b) => b.Score.CompareTo(a.Score));
                    r.Score = r.MatchingPVs[0].Score;
                    hits.Add((ix, e, r));
                }
            }

            var result = new SearchResult();
            hits = hits.OrderByDescending(h => h.R.Score).ThenBy(h => h.Ix).ToList();
            var byConcept = hits.ToDictionary(h => h.E.Concept, h => h.R);
            foreach (var (_, e, r) in hits)
            {
                // nested under the nearest ancestor that is a hit too
                SearchResultEntity parent = null;
                var level = flatResults ? new List<IConcept>() : e.Concept.Parents.ToList();
                var seen = new HashSet<IConcept>();
                while (parent == null && level.Count > 0)
                {
                    parent = level.Select(p => byConcept.GetValueOrDefault(p)).FirstOrDefault(x => x != null);
                    level = level.SelectMany(p => p.Parents).Where(seen.Add).ToList();
                }
                (parent?.Descendants ?? result.DestinationEntities).Add(r);
            }
            if (includeKeywordResult)
            {
                result.Words.AddRange(_postings.Where(p => p.Key.StartsWith(words[n - 1], StringComparison.Ordinal))
                    .OrderByDescending(p => p.Value.Count).ThenBy(p => p.Key, StringComparer.Ordinal).Take(10).Select(p => new SearchWord { Label = p.Key }));
            }
            return result;
        }

        /// <summary>The title or term sharing most words with the text (|common words| / |words of the longer one|)</summary>
        internal AutoCodingSearchResult BestMatch(string text, IEnumerable<string> subtreeFilters, double threshold)
        {
            var result = new AutoCodingSearchResult { SearchText = text };
            var words = Tokenize(text ?? "").Select(t => t.Word).ToHashSet();
            var props = _lin != null ? new[] { "IndexTerm", "Title" } : new[] { "Title", "Synonym", "NarrowerTerm" };
            var subtrees = ToSet(subtreeFilters);
            double best = 0;
            Entry be = null;
            Val bv = null;
            foreach (var ix in words.Where(_postings.ContainsKey).SelectMany(w => _postings[w]).Distinct().OrderBy(i => i))
            {
                var e = _entries[ix];
                if ((_lin != null && string.IsNullOrEmpty(e.Lc?.Code)) || !InSubtrees(e, subtrees, false))
                {
                    continue;
                }
                foreach (var v in e.Values.Where(v => props.Contains(v.Prop)))
                {
                    var termWords = v.Words.ToHashSet();
                    double s = termWords.Count(words.Contains) / (double)Math.Max(words.Count, termWords.Count);
                    if (s > best)
                    {
                        (best, be, bv) = (s, e, v);
                    }
                }
            }
            if (be == null || best < threshold)
            {
                return result;
            }
            result.MatchText = bv.Label;
            result.MatchScore = Math.Round(best, 4);
            result.FoundationURI = (bv.Prop == "IndexTerm" ? bv.Reference : null) ?? (be.Lc?.FoundationConcept ?? be.Concept).ConceptID;
            if (be.Lc != null)
            {
                var fid = be.Lc.FoundationConcept.ConceptID;
                result.TheCode = be.Lc.Code;
                result.LinearizationURI = $"http://id.who.int/icd/release/11/{_lin.MinorVersion}/{_lin.LinearizationID}/{fid.Substring(fid.LastIndexOf('/') + 1)}"
                    + (be.Lc.Residual == null ? "" : "/" + be.Lc.Residual);
            }
            return result;
        }

        private static HashSet<string> ToSet(IEnumerable<string> uris)
        {
            var set = uris?.Select(s => s?.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToHashSet();
            return set?.Count > 0 ? set : null;
        }

        private static bool InSubtrees(Entry e, HashSet<string> subtrees, bool useFoundation)
        {
            var c = useFoundation && e.Lc != null ? e.Lc.FoundationConcept : e.Concept;
            return subtrees == null || subtrees.Contains(c.ConceptID) || c.GetAncestors().Any(a => subtrees.Contains(a.ConceptID));
        }

        // 1: same word, 0.8: starts with the last query word, 0.6: holds the query word (flexisearch)
        private static double Quality(string token, string word, bool last, bool flexi)
        {
            return token == word ? 1 : last && token.StartsWith(word, StringComparison.Ordinal) ? 0.8 : flexi && token.Contains(word, StringComparison.Ordinal) ? 0.6 : 0;
        }

        private static string Highlight(string label, List<string> words, bool flexi)
        {
            if (label == null)
            {
                return null;
            }
            var sb = new StringBuilder();
            int pos = 0, n = words.Count;
            foreach (var (word, map) in Tokenize(label))
            {
                var w = Enumerable.Range(0, n).Select(i => (W: words[i], S: Quality(word, words[i], i == n - 1, flexi))).Where(x => x.S > 0).OrderByDescending(x => x.S).FirstOrDefault().W;
                if (w == null)
                {
                    continue;
                }
                int off = word.IndexOf(w, StringComparison.Ordinal), start = map[off], end = map[off + w.Length - 1] + 1;
                while (end < label.Length && CharUnicodeInfo.GetUnicodeCategory(label[end]) == UnicodeCategory.NonSpacingMark)
                {
                    end++;
                }
                sb.Append(label, pos, start - pos).Append("<em class='found'>").Append(label, start, end - start).Append("</em>");
                pos = end;
            }
            return sb.Append(label, pos, label.Length - pos).ToString();
        }

        internal static List<(string Word, int[] Map)> Tokenize(string text)
        {
            var list = new List<(string, int[])>();
            var sb = new StringBuilder();
            var map = new List<int>();
            for (int i = 0; i <= text.Length; i++)
            {
                char ch = i < text.Length ? text[i] : ' ';
                if (char.IsLetterOrDigit(ch) || (sb.Length > 0 && CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark))
                {
                    foreach (var d in ch.ToString().Normalize(NormalizationForm.FormD).Where(d => CharUnicodeInfo.GetUnicodeCategory(d) != UnicodeCategory.NonSpacingMark))
                    {
                        sb.Append(char.ToLowerInvariant(d));
                        map.Add(i);
                    }
                }
                else if (sb.Length > 0)
                {
                    list.Add((sb.ToString(), map.ToArray()));
                    sb.Clear();
                    map.Clear();
                }
            }
            return list;
        }

        private class Entry
        {
            public IConcept Concept;
            public ILinearizationConcept Lc;
            public string Title;
            public string Chapter;
            public readonly List<Val> Values = new List<Val>();
        }

        private record Val(string Prop, string Label, string Reference, string[] Words);
    }

    public class AutoCodingSearchResult
    {
        public string SearchText { get; set; }

        public string MatchText { get; set; }

        public string TheCode { get; set; }

        public string FoundationURI { get; set; }

        public string LinearizationURI { get; set; }

        public double MatchScore { get; set; }
    }

    public class AutoCoding
    {
        private readonly SingleIndex _index;

        public AutoCoding(SingleIndex index) { _index = index; }

        /// <summary>No match (null texts, score 0) below the threshold (0.75 when null)</summary>
        public AutoCodingSearchResult GetBestMatch(string searchText, IEnumerable<string> subtreeFilters, double? matchThreshold)
        {
            return _index?.BestMatch(searchText, subtreeFilters, matchThreshold ?? 0.75) ?? new AutoCodingSearchResult { SearchText = searchText };
        }
    }

    public static class IndexingHelper
    {
        public static bool IsValidSubtreeFilter(IEnumerable<string> uris, IOntology ontology)
        {
            return uris == null || uris.All(u => (ontology is ILinearization lin ? lin.GetLinearizationConcept(u?.Trim()) : ontology.GetConcept(u?.Trim())) != null);
        }
    }
}

namespace OCT.ICD11
{
    using OCT.NewIndex;

    public static partial class ICD11RelatedExtensions
    {
        /// <summary>An empty repository for the language named in the index file name (ix_(…)_foundation-{lins}_{lang}_{format}.pbf.gz)</summary>
        public static Task<SharedIndexRepository> CreateIndexFromCloudUsingFileNameAsync(string fileName, string cacheFolder)
        {
            var m = Regex.Match(fileName ?? "", @"_foundation[^_]*_([^_]+)_[^_]*\.pbf");
            var lang = m.Success ? Language.GetLanguage(m.Groups[1].Value) : null;
            if (lang == null)
            {
                throw new OCTException("Couldn't find the index " + fileName + " in the cloud");
            }
            return Task.FromResult(new SharedIndexRepository(lang));
        }

        public static Task<SharedIndexRepository> CreateIndexFromLatestCloudVersionAsync() => Task.FromResult(new SharedIndexRepository(Language.EN));
    }
}
