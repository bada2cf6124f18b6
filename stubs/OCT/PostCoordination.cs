// Stand-in for WHO's OCT ontology library (not WHO's code): postcoordinated code sets (ICD-11 cluster syntax).
using System.Text.RegularExpressions;
using OCT.Base;
using OCT.LinearizationsNS;

namespace OCT.PostCoordination
{
    public class PostcoordinationCodeSetResult
    {
        public bool Error { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>The stems of the cluster in order, each with the extension values joined to it</summary>
        public List<PostcoordinationStem> Stems { get; } = new List<PostcoordinationStem>();
    }

    public class PostcoordinationStem
    {
        public ILinearizationConcept Stem { get; set; }

        public List<PostcoordinationValue> Values { get; } = new List<PostcoordinationValue>();
    }

    public class PostcoordinationValue
    {
        public string Axis { get; set; }

        public ILinearizationConcept Value { get; set; }
    }

    public static class PostcoordinationCodeSet
    {
        /// <summary>Reads a cluster like "2C61.0&amp;XK8G/1A00&amp;XS25": stems joined by '/', extension codes joined to the stem before them by '&amp;'.
        /// In flexible mode '/' and '&amp;' may stand in each other's place: each code's role comes from the code itself.</summary>
        public static PostcoordinationCodeSetResult CreateFromCode(ILinearization linearization, string code, bool flexibleMode)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return Fail("The code is empty");
            }
            var result = new PostcoordinationCodeSetResult();
            // each part but the first starts with the separator before it
            foreach (var part in Regex.Split(code.Trim(), "(?=[/&])"))
            {
                var sep = part.Length > 0 && (part[0] == '/' || part[0] == '&') ? part[0] : '/';
                var c = (sep == part.FirstOrDefault() ? part.Substring(1) : part).Trim();
                if (c.Length == 0)
                {
                    return Fail($"The code '{code}' has an empty part");
                }
                var concept = linearization.GetLinearizationConceptByCode(c)
                    ?? linearization.GetLinearizationConceptByCode(c.ToUpperInvariant())
                    ?? linearization.GetLinearizationConceptByCode(c.ToLowerInvariant());
                if (concept == null)
                {
                    return Fail($"The code '{c}' is not found in the {linearization.LinearizationID} linearization"
                        + (linearization.MinorVersion == null ? "" : " of release " + linearization.MinorVersion));
                }
                var self = new[] { (IConcept)concept }.Concat(concept.GetAncestors()).ToList();
                var isExtension = self.Any(a => !a.Parents.Any() && (a as ILinearizationConcept)?.Code == "X");
                var role = flexibleMode ? (isExtension ? '&' : '/') : sep;
                if (role == '/')
                {
                    if (isExtension)
                    {
                        return Fail($"The code '{c}' is an extension code and cannot be used as a stem code");
                    }
                    result.Stems.Add(new PostcoordinationStem { Stem = concept });
                    continue;
                }
                if (!isExtension)
                {
                    return Fail($"The code '{c}' is not an extension code and cannot follow '&'");
                }
                var stem = result.Stems.LastOrDefault();
                if (stem == null)
                {
                    return Fail($"The extension code '{c}' has no stem code before it");
                }
                var ids = new HashSet<string>(self.Select(a => a.ConceptID));
                var scale = stem.Stem.PostcoordinationScales.FirstOrDefault(s => s.ScaleEntities.Any(e => e != null && ids.Contains(e.ConceptID)));
                if (scale == null)
                {
                    return Fail($"The code '{c}' cannot be used to postcoordinate '{stem.Stem.Code}'");
                }
                stem.Values.Add(new PostcoordinationValue { Axis = scale.AxisName, Value = concept });
            }
            return result;
        }

        private static PostcoordinationCodeSetResult Fail(string message) => new PostcoordinationCodeSetResult { Error = true, ErrorMessage = message };
    }
}
