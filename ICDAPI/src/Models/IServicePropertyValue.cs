/*
 * Contract for a property value with name, cardinality and a read-only language.
 */
using OCT.Base;

namespace ICDAPI.Models
{
    public interface IServicePropertyValue
    {
        public string Property { get; set; }
        public PropertyCardinalities PropertyCardinality { get; set; }
        public OCT.Base.Language Language { get; }
    }
}
