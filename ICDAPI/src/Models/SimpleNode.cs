/*
 * Models a node of the service as a set of property values with its address, language and
 * underlying object, and checks comma-separated request values against fixed lists. SimpleNode
 * keeps its values as given and, through the service configuration's language resource, groups
 * them under localized property labels. NodePropertyValue lets one SimpleNode stand as a property
 * value of another. PropertyValueValidityHelper keeps no state: each call picks one allowed list
 * by category and either accepts every trimmed item or rejects the whole input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OCT.Base;

namespace ICDAPI.Models
{
    /// <summary>
    /// Carries a nested node as a property value; Language always returns null and has no setter,
    /// so a node value has no language of its own.
    /// </summary>
    public class NodePropertyValue : IServicePropertyValue
    {     
        public string Property { get; set; }
        public SimpleNode TheNode { get; set; }
        public Language Language { get { return null; } }
        public PropertyCardinalities PropertyCardinality { get; set; }
    }

    public class PropertyValueValidityHelper
    {
        public enum PropertyTypeEnumForValidity{IncludeProperty, PropertiesToBeSearchedLinearization, PropertiesToBeSearchedFoundation}
        private static char _delim = ',';

        public static string[] ValidValuesForIncludeProperty = ["ancestor", "descendant", "diagnosticCriteria"];

        public static string[] ValidValuesForPropertiesToBeSearchedLinearization = ["Title", "FullySpecifiedName", "Definition", "Exclusion", "IndexTerm", "RelatedImpairment", "CodingNote"];
        public static string[] ValidValuesForPropertiesToBeSearchedFoundation = ["Title", "Synonym", "NarrowerTerm", "FullySpecifiedName", "RelatedImpairment", "Definition", "Exclusion"];
        /// <summary>
        /// Splits on commas, trims each piece and succeeds only if every piece is in the chosen
        /// list, matched case-sensitively; on success the trimmed pieces are returned. For
        /// IncludeProperty, "ancestor, descendant" gives (true, ["ancestor","descendant"]), while
        /// "Ancestor" or "ancestor,child" gives (false, null). Empty input splits into one empty
        /// piece, which no list holds, so it fails too; inputValue must not be null, since Split is
        /// called on it.
        /// </summary>
        public static (bool flag, string[] processedItems) GetValidValues(string inputValue, PropertyTypeEnumForValidity propertyTypeForValidty)
        {
            string[] allowedValues;
            switch (propertyTypeForValidty)
            {
                case PropertyTypeEnumForValidity.IncludeProperty:
                    allowedValues = ValidValuesForIncludeProperty;
                    break;
                case PropertyTypeEnumForValidity.PropertiesToBeSearchedFoundation:
                    allowedValues = ValidValuesForPropertiesToBeSearchedFoundation;
                    break;
                case PropertyTypeEnumForValidity.PropertiesToBeSearchedLinearization:
                    allowedValues = ValidValuesForPropertiesToBeSearchedLinearization;
                    break;
                // Reached only by an enum value outside the three named members, such as a cast
                // integer.
                default:
                    return (false,null);
            }

            var spl = inputValue.Split(_delim, StringSplitOptions.TrimEntries);
            if (spl.Length == 0)
            {
                return (false, null);
            }
            foreach (var v in spl)
            {                
                if (!allowedValues.Contains(v))
                {
                    return (false, null);
                }
            }
            return (true, spl);
        }

    }

    public class SimpleNode
    {

        private readonly IEnumerable<IServicePropertyValue> _propertyValues;
        private readonly string _uri;
        private readonly Language _theLanguage;
        private readonly object _nodeObject;
        public object NodeObject { get { return _nodeObject; } }
        private ServiceConfig _serviceConfig;
        public IEnumerable<IServicePropertyValue> PropertyValues
        {
            get { return _propertyValues; }
        }

        public string Uri
        {
            get { return _uri; }
        }

        public Language TheLanguage
        {
            get { return _theLanguage; }
        }

	    public APIVersion RequestedAPIVersion { get; set; }
	
        /// <summary>
        /// A null language falls back to English, so TheLanguage is never null afterwards. The
        /// property values are kept as the given sequence, not copied, so a lazy sequence is
        /// enumerated again by every lookup.
        /// </summary>
        public SimpleNode(IEnumerable<IServicePropertyValue> propertyValues, string uri, Language lang, object nodeObject, ServiceConfig serviceConfig, APIVersion apiVersion)
	    {
            _serviceConfig = serviceConfig;
            _propertyValues = propertyValues;
            _uri = uri;
            if (lang == null)
            {
                lang = Language.EN;
            }
            _theLanguage = lang;
            this._nodeObject = nodeObject;
            this.RequestedAPIVersion = apiVersion;			
	    }

        /// <summary>
        /// Lowers both names before comparing, so the match ignores case, and returns the first
        /// match or null; when a property has several values only the first is returned.
        /// </summary>
        public IServicePropertyValue GetPropertyValue(string propertyName)
        {
            return _propertyValues.Where(p=>p.Property.ToLower()==propertyName.ToLower()).FirstOrDefault();
        }

        /// <summary>
        /// Runs lazily as an iterator, so nothing is read until the result is enumerated, and the
        /// work repeats on each enumeration. Values named exactly "id" are dropped. The rest are
        /// grouped by property name in order of first appearance, and each group is labelled with
        /// the language resource's text for that name in the node's language: values title, id,
        /// title, definition give two groups, title with two items, then definition with one.
        /// </summary>
        public IEnumerable<Tuple<string, IEnumerable<IServicePropertyValue>>> ReadablePropertyGroups()
        {

            IEnumerable<Tuple<string, IGrouping<string, IServicePropertyValue>>> res = _propertyValues
                .Where(pg=>pg.Property!="id")
                .GroupBy(pg => pg.Property)

                .Select(g => new Tuple<string, IGrouping<string, IServicePropertyValue>>(_serviceConfig.TheLanguageResource.GetText(g.Key, _theLanguage), g));


            foreach (var r in res)
            {
                // Cast only changes the declared type; the group's items pass through unchanged.
                yield return new Tuple<string, IEnumerable<IServicePropertyValue>>(r.Item1, r.Item2.Cast<IServicePropertyValue>());
            }
        }

    }
}
