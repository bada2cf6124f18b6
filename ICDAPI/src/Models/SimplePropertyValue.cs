/*
 * A property value with its text, an optional readable form and a language. Two static tables turn
 * five common property names into SKOS names, one as full IRIs and one with the skos: prefix; any
 * other name is returned unchanged or appended to a caller's schema base.
 */
using System.Collections.Generic;
using OCT.Base;

namespace ICDAPI.Models
{
    public class SimplePropertyValue : IServicePropertyValue
    {
        public string Property { get; set; }

        public string Value { get; set; }

        public string ReadableValue { get; set; }

        public Language Language { get; set; }

        public PropertyCardinalities PropertyCardinality { get; set; }

        private static Dictionary<string, string> _longRDFPropertyNames = new Dictionary<string, string> { 
            {"definition","http://www.w3.org/2004/02/skos/core#definition"},
            {"parent","http://www.w3.org/2004/02/skos/core#broaderTransitive"},
            {"child","http://www.w3.org/2004/02/skos/core#narrowerTransitive"},
            { "title", "http://www.w3.org/2004/02/skos/core#prefLabel" },
            {"synonym","http://www.w3.org/2004/02/skos/core#altLabel"},
        };

        private static Dictionary<string, string> _shortRDFPropertyNames = new Dictionary<string, string> {
            {"definition","skos:definition"},
            {"parent","skos:broaderTransitive"},
            {"child","skos:narrowerTransitive"},
            { "title", "skos:prefLabel" },
            {"synonym","skos:altLabel"},
        };

        /// <summary>
        /// Lookup is exact and case-sensitive: "title" gives the full SKOS prefLabel IRI whatever
        /// schemaBase is, while "code" gives schemaBase followed directly by "code", with no
        /// separator added.
        /// </summary>
        public static string GetLongRDFPropertyName(string schemaBase, string property)
        {
            if (_longRDFPropertyNames.ContainsKey(property))
            {
                return _longRDFPropertyNames[property];
            }
            else
            {
                return schemaBase + property;
            }
        }

        /// <summary>
        /// Works from this instance's Property: "parent" becomes "skos:broaderTransitive", an
        /// unlisted name is returned as it is, and a null Property throws from the dictionary
        /// lookup.
        /// </summary>
        public string GetShortRDFPropertyName()
        {
            if (_shortRDFPropertyNames.ContainsKey(Property))
            {
                return _shortRDFPropertyNames[Property];
            }
            else
            {
                return Property;
            }
        }

        /// <summary>
        /// language and readableValue default to null, so only property, value and cardinality must
        /// be given.
        /// </summary>
        public SimplePropertyValue(string property, string value, PropertyCardinalities pCardinality, Language language = null, string readableValue = null)
        {
            Property = property;
            Value = value;
            PropertyCardinality = pCardinality;
            Language = language;
            ReadableValue = readableValue;
        }

    }    
}
