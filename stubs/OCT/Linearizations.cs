// Stand-in for WHO's OCT ontology library (not WHO's code): linearizations of the foundation.
using OCT.Base;

namespace OCT.LinearizationsNS
{
    public interface ILinearizableOntology : IOntology
    {
        ILinearization GetLinearization(string linearizationId);

        IEnumerable<ILinearization> Linearizations { get; }
    }

    public interface ILinearizableConcept : IConcept
    {
        /// <summary>The entity itself in the linearization, or the nearest ancestor that the linearization holds</summary>
        ILinearizationConcept GetCodableLinearizationProjectionEntity(string linearizationId);
    }

    public interface ILinearization : IOntology
    {
        string LinearizationID { get; }

        string MinorVersion { get; }

        ILinearizableOntology TheOntology { get; }

        ILinearizationConcept GetLinearizationConcept(string uri);

        ILinearizationConcept GetLinearizationConceptByCode(string code);
    }

    public interface ILinearizationConcept : IConcept
    {
        ILinearization TheLinearization { get; }

        /// <summary>The foundation entity this entity comes from (the parent's for residuals)</summary>
        IConcept FoundationConcept { get; }

        string Code { get; }

        string ClassKind { get; }

        string BlockId { get; }

        string CodeRange { get; }

        /// <summary>"other", "unspecified" or null</summary>
        string Residual { get; }

        IEnumerable<PostcoordinationScale> PostcoordinationScales { get; }
    }

    public class PostcoordinationScale
    {
        public string AxisName { get; set; }

        public bool RequiredPostcoordination { get; set; }

        public bool AllowMultipleValues { get; set; }

        public List<ILinearizationConcept> ScaleEntities { get; } = new List<ILinearizationConcept>();
    }

    public static class LinearizationSpecificPropertyExtensions
    {
        /// <summary>"_L_mms_CodingNote" gives "CodingNote"; other ids are given back as they are</summary>
        public static string GetPlainLinerizationSpecificPropertyId(this string propertyId)
        {
            return propertyId.StartsWith("_L_") ? propertyId.Substring(propertyId.IndexOf('_', 3) + 1) : propertyId;
        }

        /// <summary>"_L_mms_CodingNote" gives "mms"; null for ids that are not linearization specific</summary>
        public static string GetLinIdForLinearizationSpecificProperty(this string propertyId)
        {
            return propertyId.StartsWith("_L_") ? propertyId.Substring(3, propertyId.IndexOf('_', 3) - 3) : null;
        }
    }
}
