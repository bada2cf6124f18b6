// Plain stand-in for WHO's DORIS mortality rule engine (not WHO's rules): applies only the General Principle.
using DorisRuleEngine.DeathCertificate.Standard;
using OCT.Base;
using OCT.InMemory;
using OCT.LinearizationsNS;

namespace DorisRuleEngine
{
    public enum Classification
    {
        ICD11
    }

    public class DorisEngine
    {
        private const string EntityBase = "http://id.who.int/icd/entity/";
        private readonly ILinearization _mms;
        private string _version;

        public DorisEngine(Classification classification, InMemoryOntology foundation, object a, object b, ILanguageResource languageResource)
        {
            _mms = foundation?.GetLinearization("mms");
        }

        /// <summary>Loads the rules of the given version; the stand-in only records it</summary>
        public Task Load(string version, object options)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentException("No DORIS rules version given");
            }
            _version = version;
            return Task.CompletedTask;
        }

        /// <summary>Selects the underlying cause by the General Principle and puts it in certificate.UCComputed</summary>
        public void Compile(DeathCertificateStandard certificate, bool a, bool b, bool c, string languageCode)
        {
            if (_version == null)
            {
                throw new InvalidOperationException("DORIS rules are not loaded");
            }
            var uc = new UCComputed { UC = new CodeAndUri(), UCComplete = new CodeAndUri(), Reject = true };
            certificate.UCComputed = uc;
            var release = "ICD-11 MMS " + _mms?.MinorVersion;

            var onPart1 = certificate.Part1?.LastOrDefault(l => First(l) != null);
            var start = First(onPart1) ?? First(certificate.Part2);
            if (start == null)
            {
                uc.Errors = "The certificate has no coded condition";
                return;
            }

            var code = start.Code?.Trim();
            ILinearizationConcept stem;
            if (!string.IsNullOrEmpty(code))
            {
                var parts = code.Split('&', '/');
                var missing = parts.FirstOrDefault(p => _mms?.GetLinearizationConceptByCode(p.Trim()) == null);
                if (missing != null)
                {
                    uc.Errors = $"Code '{missing}' not found in {release}";
                    return;
                }
                stem = _mms.GetLinearizationConceptByCode(parts[0].Trim());
            }
            else
            {
                stem = _mms?.GetLinearizationConcept(ToEntityUri(start.LinearizationURI.Trim()));
                if (stem == null)
                {
                    uc.Errors = $"URI '{start.LinearizationURI}' not found in {release}";
                    return;
                }
                code = stem.Code;
            }
            if (stem.ClassKind != "category")
            {
                uc.Errors = $"'{stem.Code}' is a {stem.ClassKind}, not a category of {release}";
                return;
            }

            var id = stem.FoundationConcept.ConceptID.Substring(EntityBase.Length);
            var uri = $"http://id.who.int/icd/release/11/{_mms.MinorVersion}/mms/{id}" + (stem.Residual == null ? "" : "/" + stem.Residual);
            var lang = Language.GetLanguage(languageCode) ?? Language.EN;
            var title = stem.GetTitle(lang) ?? stem.GetTitle(Language.EN);
            uc.UC = new CodeAndUri { Code = stem.Code, LinearizationURI = uri };
            uc.UCComplete = new CodeAndUri { Code = code, LinearizationURI = uri };
            uc.Reject = false;
            uc.Report = $"Underlying cause: {code} {title} (General Principle: "
                + (onPart1 != null ? "first condition on the lowest used line of Part 1)" : "Part 1 is empty, first condition of Part 2)");
        }

        private static Condition First(Line line) =>
            line?.Conditions?.FirstOrDefault(x => x != null && (!string.IsNullOrWhiteSpace(x.Code) || !string.IsNullOrWhiteSpace(x.LinearizationURI)));

        /// <summary>".../release/11/{rel}/mms/{id}[/other]" gives ".../entity/{id}[/mms/other]"; entity URIs stay as they are</summary>
        private static string ToEntityUri(string uri)
        {
            var i = uri.IndexOf("/mms/", StringComparison.Ordinal);
            if (!uri.StartsWith("http://id.who.int/icd/release/11/") || i < 0)
            {
                return uri;
            }
            var rest = uri.Substring(i + 5).Split('/');
            return EntityBase + rest[0] + (rest.Length > 1 ? "/mms/" + rest[1] : "");
        }
    }
}

namespace DorisRuleEngine.DeathCertificate.Standard
{
    public class DeathCertificateStandard
    {
        public AdministrativeData AdministrativeData { get; set; }
        public MaternalDeath MaternalDeath { get; set; }
        public MannerOfDeathStandard MannerOfDeath { get; set; }
        public Surgery Surgery { get; set; }
        public Autopsy Autopsy { get; set; }
        public FetalOrInfantDeath FetalOrInfantDeath { get; set; }
        public List<Line> Part1 { get; set; }
        public Line Part2 { get; set; }
        public UCComputed UCComputed { get; set; }
    }

    public class AdministrativeData { public int Sex { get; set; } public string EstimatedAge { get; set; } public string DateBirth { get; set; } public string DateDeath { get; set; } }
    public class MaternalDeath { public int? WasPregnant { get; set; } public int? TimeFromPregnancy { get; set; } public int? PregnancyContribute { get; set; } }
    public class MannerOfDeathStandard { public int? MannerOfDeath { get; set; } public string DateOfExternalCauseOrPoisoning { get; set; } public string DescriptionExternalCause { get; set; } public int? PlaceOfOccuranceExternalCause { get; set; } }
    public class Surgery { public int? WasPerformed { get; set; } public string Date { get; set; } public string Reason { get; set; } }
    public class Autopsy { public int? WasRequested { get; set; } public int? Findings { get; set; } }
    public class FetalOrInfantDeath { public int? MultiplePregnancy { get; set; } public int? Stillborn { get; set; } public int? DeathWithin24h { get; set; } public int? BirthWeight { get; set; } public int? PregnancyWeeks { get; set; } public int? AgeMother { get; set; } public string PerinatalDescription { get; set; } }

    /// <summary>A line of the certificate: {"Conditions":[{"Code":"1A00","LinearizationURI":null,"Text":null}],"Interval":"2 days"}</summary>
    public class Line
    {
        public Line() { }

        public Line(string code, string uri, string text, string interval)
        {
            AddConditions(code, uri, text);
            Interval = interval;
        }

        public List<Condition> Conditions { get; set; } = new List<Condition>();

        public string Interval { get; set; }

        public void AddConditions(string code, string uri, string text) =>
            (Conditions ??= new List<Condition>()).Add(new Condition { Code = code, LinearizationURI = uri, Text = text });
    }

    /// <summary>A condition reported on a line: a code (may be a cluster like "2C61.0&amp;XK8G") or a URI, and the text written</summary>
    public class Condition { public string Code { get; set; } public string LinearizationURI { get; set; } public string Text { get; set; } }

    public class UCComputed
    {
        public CodeAndUri UC { get; set; }
        public CodeAndUri UCComplete { get; set; }
        public bool? Reject { get; set; }
        public string Report { get; set; }
        public string Errors { get; set; }
        public string Warnings { get; set; }
    }

    public class CodeAndUri { public string Code { get; set; } public string LinearizationURI { get; set; } }
}
