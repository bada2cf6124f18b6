/*
 * Builds the response trees of an ICD web service. Each public GetNode overload takes one kind of
 * content object and returns a SimpleNode of property values: an entity of a foundation,
 * linearization or ICD-10 classification; an entity across releases; a release; a set of releases;
 * or a postcoordinated code result. Entity references are written as URIs under IdBase. GetUri and
 * GetLocalId give linearization entities and ICD-10 classes release-specific URIs, while other
 * concepts keep their concept id. The allowed properties per ontology and the browser links come
 * from the shared ServiceConfig, and the API version is handed to every node built. Optional
 * values that are null are left out, not written empty.
 */
using ICDAPI.Models;
using OCT.Base;
using OCT.ClaML;
using OCT.LinearizationsNS;
using OCT.PostCoordination;
using OCT.Versioning;

namespace ICDAPI;

/// <summary>
/// Turns the content objects into SimpleNodes holding the fields of the models in Swagger/ICDApiModel.cs
/// </summary>
public class ICDServiceSerializer
{
    private const string IdBase = "http://id.who.int/icd/";
    /// <summary>
    /// Concept ids of linearization and foundation entities begin with this prefix, and GetLocalId
    /// cuts it off, so EntityBase + "123" gives "123".
    /// </summary>
    private const string EntityBase = IdBase + "entity/";
    private static readonly string[] TextProperties = { "Title", "Definition", "LongDefinition", "FullySpecifiedName", "DiagnosticCriteria" };
    /// <summary>
    /// These may have many values, and each value is written as its own nested node named by the id
    /// with a lowered first letter, so "NarrowerTerm" gives "narrowerTerm".
    /// </summary>
    private static readonly string[] TermProperties = { "Synonym", "NarrowerTerm", "FoundationChildElsewhere", "IndexTerm", "Inclusion", "Exclusion" };

    private readonly ServiceConfig _serviceConfig;
    private readonly APIVersion _apiVersion;

    public ICDServiceSerializer(ServiceConfig serviceConfig, APIVersion apiVersion)
    {
        _serviceConfig = serviceConfig;
        _apiVersion = apiVersion;
    }

    /// <summary>A foundation entity, a linearization entity or an ICD-10 class</summary>
    public SimpleNode GetNode(IConcept concept, Language lang, EntityContentConfiguration conf)
    {
        // A null configuration or a null Include list means no optional parts are added: no
        // ancestors, descendants or diagnostic criteria.
        var include = conf?.Include ?? Array.Empty<string>();
        // When both casts give null the concept is handled as a foundation entity and gets only
        // the common properties. When the first succeeds, the linearization branch is taken.
        var lc = concept as ILinearizationConcept;
        var item = concept as ClaMLClassItem;
        // The ids are mapped through GetPlainLinerizationSpecificPropertyId, and the plain names
        // in TextProperties, TermProperties and the checks below are matched against the results.
        var properties = _serviceConfig.GetProperties(concept.TheOntology).Select(p => p.PropertyID.GetPlainLinerizationSpecificPropertyId()).ToHashSet();
        var uri = GetUri(concept);
        var pvs = new List<IServicePropertyValue> { Simple("id", uri) };

        // Only the first value of each text property is used, in the requested language. AddText
        // lowers its first letter ("Title" gives "title"), and DiagnosticCriteria also needs the
        // "diagnosticCriteria" include flag.
        foreach (var p in TextProperties.Where(p => properties.Contains(p) && (p != "DiagnosticCriteria" || include.Contains("diagnosticCriteria"))))
        {
            AddText(pvs, p, concept.GetPropertyValues(p).FirstOrDefault()?.GetText(lang), lang);
        }
        if (lc != null)
        {
            // The source is skipped when the linearization entity has no foundation concept.
            AddSimple(pvs, "source", lc.FoundationConcept?.ConceptID);
            AddSimple(pvs, "code", lc.Code);
            if (properties.Contains("CodingNote"))
            {
                AddText(pvs, "codingNote", concept.GetPropertyValues("CodingNote").FirstOrDefault()?.GetText(lang), lang);
            }
            AddSimple(pvs, "blockId", lc.BlockId);
            AddSimple(pvs, "codeRange", lc.CodeRange);
            AddSimple(pvs, "classKind", lc.ClassKind);
        }
        else if (item != null)
        {
            AddSimple(pvs, "code", item.Code);
            AddText(pvs, "note", concept.GetPropertyValues("Note").FirstOrDefault()?.GetText(lang), lang);
            AddText(pvs, "codingHint", concept.GetPropertyValues("CodingHint").FirstOrDefault()?.GetText(lang), lang);
            AddSimple(pvs, "classKind", item.ClassKind);
        }

        pvs.AddRange(concept.Children.Select(c => Simple("child", GetUri(c), PropertyCardinalities.ManyAsList)));
        // A concept without parents is a top concept, so the ontology itself stands as its parent,
        // for example the release URI of its linearization.
        var parents = concept.Parents.Any() ? concept.Parents.Select(GetUri) : new[] { GetUri(concept.TheOntology) };
        // For ICD-10 classes the parent is written as a single value. For all other concepts it is
        // a list, even when there is only one parent.
        pvs.AddRange(parents.Select(p => Simple("parent", p, item == null ? PropertyCardinalities.ManyAsList : PropertyCardinalities.Single)));
        // Ancestors and descendants are added only when asked for, since they walk the hierarchy
        // beyond the direct links.
        if (include.Contains("ancestor"))
        {
            pvs.AddRange(concept.GetAncestors().Select(c => Simple("ancestor", GetUri(c), PropertyCardinalities.ManyAsList)));
        }
        if (include.Contains("descendant"))
        {
            pvs.AddRange(concept.GetDescendants().Select(c => Simple("descendant", GetUri(c), PropertyCardinalities.ManyAsList)));
        }

        foreach (var p in TermProperties.Where(properties.Contains))
        {
            foreach (var v in concept.GetPropertyValues(p))
            {
                var term = new List<IServicePropertyValue>();
                AddText(term, "label", v.GetText(lang), lang);
                // A reference back to the entity's own foundation concept is not written, so such
                // a term carries only its label.
                if (v.Reference != null && v.Reference != lc?.FoundationConcept?.ConceptID)
                {
                    term.Add(Simple("foundationReference", v.Reference));
                    // This is the codable entity that the referenced foundation concept projects
                    // to in this entity's linearization. It is null for foundation entities and
                    // ICD-10 classes, and also when the reference is not found or is not
                    // linearizable, so linearizationReference is then left out.
                    var linRef = lc == null ? null : (lc.TheLinearization.TheOntology.GetConcept(v.Reference) as ILinearizableConcept)?.GetCodableLinearizationProjectionEntity(lc.TheLinearization.LinearizationID);
                    AddSimple(term, "linearizationReference", linRef == null ? null : GetUri(linRef));
                }
                // A value with no text in the language and no written reference adds nothing.
                if (term.Any())
                {
                    // Each value becomes its own entry, so three synonyms give three "synonym"
                    // nodes.
                    pvs.Add(Nested(char.ToLowerInvariant(p[0]) + p.Substring(1), term));
                }
            }
        }

        if (lc != null && properties.Contains("PostcoordinationScale"))
        {
            // Each scale gets an id of the entity URI + "/postcoordinationScale/" + axis name.
            // requiredPostcoordination is the lowered bool text ("true" or "false"), and the
            // multiple-values flag becomes "AllowAlways" or "NotAllowed".
            foreach (var scale in lc.PostcoordinationScales)
            {
                var sc = new List<IServicePropertyValue>
                {
                    Simple("id", uri + "/postcoordinationScale/" + scale.AxisName),
                    Simple("axisName", IdBase + "schema/" + scale.AxisName),
                    Simple("requiredPostcoordination", scale.RequiredPostcoordination.ToString().ToLower()),
                    Simple("allowMultipleValues", scale.AllowMultipleValues ? "AllowAlways" : "NotAllowed")
                };
                sc.AddRange(scale.ScaleEntities.Select(e => Simple("scaleEntity", GetUri(e), PropertyCardinalities.ManyAsList)));
                pvs.Add(Nested("postcoordinationScale", sc));
            }
        }

        pvs.Add(Simple("browserUrl", _serviceConfig.GetBrowserUrl(lang, concept)));
        return new SimpleNode(pvs, uri, lang, concept, _serviceConfig, _apiVersion);
    }

    /// <summary>The releases that hold an entity</summary>
    public SimpleNode GetNode(IMultiVersionConcept concept, Language lang)
    {
        // Releases are sorted by descending version key in string order, so a key of "2024" comes
        // before "2023".
        var versions = concept.Versions.OrderByDescending(v => v.Key).ToList();
        // The concept is taken from the ontology's latest version, or if it is absent there, from
        // the greatest version key. Versions must not be empty, or First throws.
        var latest = concept.Versions.GetValueOrDefault(concept.MultiVersionOntology.LatestVersion) ?? versions.First().Value;
        // The URI is the multi-version ontology id + "/" + the local id of that concept.
        var uri = concept.MultiVersionOntology.OntologyID + "/" + GetLocalId(latest);
        var pvs = new List<IServicePropertyValue> { Simple("id", uri) };
        AddText(pvs, "title", latest.GetTitle(lang), lang);
        pvs.Add(Simple("latestRelease", GetUri(latest)));
        pvs.AddRange(versions.Select(v => Simple("release", GetUri(v.Value), PropertyCardinalities.ManyAsList)));
        return new SimpleNode(pvs, uri, lang, concept, _serviceConfig, _apiVersion);
    }

    /// <summary>The top level of a release: foundation, linearization or ICD-10 classification</summary>
    public SimpleNode GetNode(IOntology ont, Language lang)
    {
        var uri = GetUri(ont);
        var pvs = new List<IServicePropertyValue> { Simple("id", uri) };
        AddText(pvs, "title", ont.GetLocalizedLongName(lang), lang);
        pvs.AddRange(ont.TopConcepts.Select(c => Simple("child", GetUri(c), PropertyCardinalities.ManyAsList)));
        pvs.Add(Simple("releaseDate", ont.Date.ToString("yyyy-MM-dd")));
        pvs.Add(Simple("releaseId", GetReleaseId(ont)));
        pvs.Add(Simple("browserUrl", _serviceConfig.GetBrowserUrl(lang, ont)));
        return new SimpleNode(pvs, uri, lang, ont, _serviceConfig, _apiVersion);
    }

    /// <summary>The releases of a classification or linearization</summary>
    public SimpleNode GetNode(IMultiVersionOntology ont, Language lang)
    {
        var pvs = new List<IServicePropertyValue> { Simple("id", ont.OntologyID) };
        AddText(pvs, "title", ont.GetLocalizedTitle(lang), lang);
        // latestRelease is left out when the ontology has no latest release.
        AddSimple(pvs, "latestRelease", ont.LatestOntology == null ? null : GetUri(ont.LatestOntology));
        pvs.AddRange(ont.Versions.OrderByDescending(v => v.Key).Select(v => Simple("release", GetUri(v.Value), PropertyCardinalities.ManyAsList)));
        return new SimpleNode(pvs, ont.OntologyID, lang, ont, _serviceConfig, _apiVersion);
    }

    /// <summary>The code info of a (postcoordinated) code; with convertToTerminalCodes a stem that has children is given as its 'unspecified' child</summary>
    public SimpleNode GetNode((PostcoordinationCodeSetResult, bool) codeSet)
    {
        (var result, var convertToTerminalCodes) = codeSet;
        // With convertToTerminalCodes, each stem is replaced by its first linearization child
        // whose Residual is "unspecified". A stem with no such child is kept as is.
        var stems = result.Stems.Select(s => convertToTerminalCodes ? s.Stem.Children.OfType<ILinearizationConcept>().FirstOrDefault(c => c.Residual == "unspecified") ?? s.Stem : s.Stem).ToList();
        // Stems are joined by "/" and each stem's value codes follow it after "&". Stem A with
        // values X and Y and stem B give "A&X&Y/B". The stem code comes from the converted list,
        // the values from the result.
        var code = string.Join("/", result.Stems.Select((s, i) => string.Join("&", s.Values.Select(v => v.Value.Code).Prepend(stems[i].Code))));
        // The first stem fixes the linearization, the URI and stemCode, so the result must hold at
        // least one stem.
        var lin = stems[0].TheLinearization;
        var uri = IdBase + "release/11/" + lin.MinorVersion + "/" + lin.LinearizationID + "/codeinfo/" + code;
        var pvs = new List<IServicePropertyValue>
        {
            Simple("id", uri),
            Simple("code", code),
            Simple("stemCode", stems[0].Code),
            Simple("stemId", GetUri(stems[0]))
        };
        pvs.AddRange(stems.Skip(1).Select(s => Simple("associatedWith", GetUri(s), PropertyCardinalities.ManyAsList)));
        // Each value is written under its axis name as the property, and the values of all stems
        // are pooled into one list.
        pvs.AddRange(result.Stems.SelectMany(s => s.Values).Select(v => Simple(v.Axis, GetUri(v.Value), PropertyCardinalities.ManyAsList)));
        // A code info node has no language.
        return new SimpleNode(pvs, uri, null, result, _serviceConfig, _apiVersion);
    }

    private string GetReleaseId(IOntology ont)
    {
        return ont switch
        {
            ILinearization lin => lin.MinorVersion,
            ClaMLClassification claml => _serviceConfig.ICD10VersionsDict[claml].versionIdentifier,
            _ => _serviceConfig.OntToVersionId.GetValueOrDefault(ont)
        };
    }

    private string GetUri(IOntology ont)
    {
        // A linearization gives IdBase + "release/11/{MinorVersion}/{LinearizationID}", an ICD-10
        // classification gives "release/10/{release id}", and anything else gives IdBase +
        // "entity".
        return ont switch
        {
            ILinearization lin => IdBase + "release/11/" + lin.MinorVersion + "/" + lin.LinearizationID,
            ClaMLClassification => IdBase + "release/10/" + GetReleaseId(ont),
            _ => IdBase + "entity"
        };
    }

    /// <summary>URI of an entity as the public ICD-API writes it</summary>
    private string GetUri(IConcept c)
    {
        // A linearization entity "123" gives
        // ".../release/11/{MinorVersion}/{LinearizationID}/123". An ICD-10 class gives the
        // classification URI + "/" + its code. A foundation entity keeps its concept id.
        return c is ILinearizationConcept || c is ClaMLClassItem ? GetUri(c.TheOntology) + "/" + GetLocalId(c) : c.ConceptID;
    }

    /// <summary>The entity's part of a URI: the id ("123", "123/other" for residuals) or the ICD-10 code</summary>
    private static string GetLocalId(IConcept c)
    {
        if (c is ILinearizationConcept lc)
        {
            var id = c.ConceptID.Substring(EntityBase.Length);
            // A residual's id holds "/{LinearizationID}/", which becomes "/". With LinearizationID
            // "mms", "123/mms/other" gives "123/other".
            return lc.Residual == null ? id : id.Replace("/" + lc.TheLinearization.LinearizationID + "/", "/");
        }
        // An ICD-10 class id is its code, for example "A00", and is used whole.
        return c is ClaMLClassItem ? c.ConceptID : c.ConceptID.Substring(EntityBase.Length);
    }

    private static SimplePropertyValue Simple(string property, string value, PropertyCardinalities cardinality = PropertyCardinalities.Single)
    {
        return new SimplePropertyValue(property, value, cardinality);
    }

    private static void AddSimple(List<IServicePropertyValue> pvs, string property, string value)
    {
        if (value != null)
        {
            pvs.Add(Simple(property, value));
        }
    }

    private static void AddText(List<IServicePropertyValue> pvs, string property, string text, Language lang)
    {
        if (text != null)
        {
            // The first letter is lowered, so property must not be empty. The language is kept
            // with the text.
            pvs.Add(new SimplePropertyValue(char.ToLowerInvariant(property[0]) + property.Substring(1), text, PropertyCardinalities.Single, lang));
        }
    }

    private NodePropertyValue Nested(string property, List<IServicePropertyValue> pvs)
    {
        // Nested nodes have no id, language or concept of their own and are always written as list
        // entries.
        return new NodePropertyValue { Property = property, PropertyCardinality = PropertyCardinalities.ManyAsList, TheNode = new SimpleNode(pvs, null, null, null, _serviceConfig, _apiVersion) };
    }
}
