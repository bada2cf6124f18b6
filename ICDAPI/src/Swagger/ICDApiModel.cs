/*
 * Response shapes for the API's JSON bodies and two Swashbuckle operation filters for the
 * generated OpenAPI description. The entity types mark their context, identifier, language and
 * value members with JSON-LD style names such as "@id" and "@value". Texts are nested as
 * LanguageSpecificText, and labelled references as Term. The filters change only the
 * documentation: one adds two required header parameters to every operation, and the other removes
 * the includePostcoordination parameter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.SwaggerGen;
using OCT.Base;

namespace ICDAPI.Swagger
{
    public class CodeInfo
    {
        /// <summary>
        /// context and id here are public fields, not properties; System.Text.Json writes fields
        /// only when field inclusion is enabled in its options or a field carries JsonInclude, so
        /// these depend on that setting, unlike the properties below.
        /// </summary>
        [JsonPropertyName("@context")]
        public string context;
        [JsonPropertyName("@id")]
        public string id;
        /// <summary>
        /// The member names are already lower camel case, so the JSON names come out the same with
        /// or without a camel-case naming policy.
        /// </summary>
        public string code { get; set; }
        public string stemCode { get; set; }
        public string stemId { get; set; }
        public string simplifiedCode { get; set; }
        public string simplifiedStemCode { get; set; }
        /// <summary>
        /// Each of these members is a string array, so even a single value is written as a
        /// one-element JSON array.
        /// </summary>
        public string[] activityWhenInjured { get; set; }
        public string[] alcoholUseInInjury { get; set; }
        public string[] aspectsOfArmedConflict { get; set; }
        public string[] aspectsOfAssaultAndMaltreatment { get; set; }
        public string[] aspectsOfIntentionalSelfHarm { get; set; }
        public string[] associatedWith { get; set; }
        public string[] causality { get; set; }
        public string[] chemicalAgent { get; set; }
        public string[] contextOfAssaultAndMaltreatment { get; set; }
        public string[] counterpart { get; set; }
        public string[] course { get; set; }
        public string[] diagnosisConfirmedBy { get; set; }
        public string[] distribution { get; set; }
        public string[] durationOfComa { get; set; }
        public string[] extentOfBurnByBodySurface { get; set; }
        public string[] extentOfFullThicknessBurnByBodySurface { get; set; }
        public string[] fractureOpenOrClosed { get; set; }
        public string[] fractureSubtype { get; set; }
        public string[] genderOfPerpetrator { get; set; }
        public string[] genomicAndChomosomalAnomaly { get; set; }
        public string[] hasAction { get; set; }
        public string[] hasCausingCondition { get; set; }
        public string[] hasGCSEyeScore { get; set; }
        public string[] hasGCSMotorScore { get; set; }
        public string[] hasGCSVerbalScore { get; set; }
        public string[] hasManifestation { get; set; }
        public string[] hasMeans { get; set; }
        public string[] hasPupilReactionScore { get; set; }
        public string[] hasSeverity { get; set; }
        public string[] hasAlternativeSeverity1 { get; set; }
        public string[] hasAlternativeSeverity2 { get; set; }
        public string[] hasTarget { get; set; }
        public string[] histopathology { get; set; }
        public string[] infectiousAgent { get; set; }
        public string[] jointInvolvementInFracture { get; set; }
        public string[] laterality { get; set; }
        public string[] mechanismOfInjury { get; set; }
        public string[] mechanismOfTransportInjuryWithoutCounterpart { get; set; } 
        public string[] medication { get; set; }
        public string[] modeOfTransportOfTheInjuredPerson { get; set; }
        public string[] objectOrSubstanceProducingInjury { get; set; }
        public string[] occupationalDescriptor { get; set; }
        public string[] outcomeOfFullThicknessBurn { get; set; }
        public string[] perpetratorVictimRelationship { get; set; }
        public string[] placeOfOccurrence { get; set; }
        public string[] psychoactiveDrugUseInInjury { get; set; }
        public string[] regional { get; set; }
        public string[] relational { get; set; }
        public string[] roleOfInjuredPersonInArmedConflict { get; set; }
        public string[] roleOfTheInjuredPerson { get; set; }
        public string[] serotype { get; set; }
        public string[] specificAnatomy { get; set; }
        public string[] sportsActivityDescriptor { get; set; }
        public string[] temporalPatternAndOnset { get; set; }
        public string[] timeInLife { get; set; }
        public string[] transportEventDescriptor { get; set; }
        public string[] typeOfArmedConflict { get; set; }
        public string[] typeOfInjury { get; set; }
        public string[] typeOfLegalIntervention { get; set; }
        public string[] barrierOrFacilitator { get; set; }
        public string[] capacity { get; set; }
        public string[] performance { get; set; }
        public string[] extentOrMagnitudeOfImpairment { get; set; }
        public string[] natureOrChangeInBodyStructure { get; set; }
    }

    /// <summary>
    /// Links to related entities (child, parent, ancestor, descendant) are plain string arrays,
    /// while synonyms, narrower terms, inclusions and exclusions are Term objects with a label and
    /// references.
    /// </summary>
    public class FoundationEntity
    {
        [JsonPropertyName("@context")]
        public string context;
        [JsonPropertyName("@id")]
        public string id;
        public LanguageSpecificText title { get; set; }
        public LanguageSpecificText definition { get; set; }
        public LanguageSpecificText longDefinition { get; set; }
        public LanguageSpecificText fullySpecifiedName { get; set; }
        public LanguageSpecificText diagnosticCriteria { get; set; }
        public string[] child { get; set; }
        public string[] parent { get; set; }
        public string[] ancestor { get; set; }
        public string[] descendant { get; set; }
        public Term[] synonym { get; set; }
        public Term[] narrowerTerm { get; set; }
        public Term[] inclusion { get; set; }
        public Term[] exclusion { get; set; }        
        public string browserUrl { get; set; }        
    }

    /// <summary>
    /// Unlike the foundation and linearization shapes, parent here is a single string, so it is
    /// written as one JSON value rather than an array.
    /// </summary>
    public class ICD10Entity
    {
        [JsonPropertyName("@context")]
        public string context;
        [JsonPropertyName("@id")]
        public string id;
        public LanguageSpecificText title { get; set; }
        public LanguageSpecificText definition { get; set; }
        public LanguageSpecificText longDefinition { get; set; }
        public LanguageSpecificText fullySpecifiedName { get; set; }
        public string source { get; set; }
        public string code { get; set; }
        public LanguageSpecificText note { get; set; }
        public LanguageSpecificText codingHint { get; set; }
        public string classKind { get; set; }
        public string[] child { get; set; }
        public string parent { get; set; }
        public Term[] indexTerm { get; set; }
        public Term[] inclusion { get; set; }
        public Term[] exclusion { get; set; }
        public string browserUrl { get; set; }        
    }

    public class LanguageSpecificText
    {
        [JsonPropertyName("@language")]
        public string language { set; get; }
        [JsonPropertyName("@value")]
        public string value { set; get; }
    }

    /// <summary>
    /// Here context and id are properties, so they are serialized without any field setting.
    /// </summary>
    public class LinearizationEntity
    {
        [JsonPropertyName("@context")]
        public string context { set; get; }
        [JsonPropertyName("@id")]
        public string id { set; get; }
        public LanguageSpecificText title { get; set; }
        public LanguageSpecificText definition { get; set; }
        public LanguageSpecificText longDefinition { get; set; }
        public LanguageSpecificText fullySpecifiedName { get; set; }
        public LanguageSpecificText diagnosticCriteria { get; set; }
        public string source { get; set; }
        public string code { get; set; }
        public LanguageSpecificText codingNote { get; set; }
        public string blockId { get; set; }
        public string codeRange { get; set; }
        public string classKind { get; set; }
        public string[] child { get; set; }
        public string[] parent { get; set; }
        public string[] ancestor { get; set; }
        public string[] descendant { get; set; }
        public Term[] foundationChildElsewhere { get; set; }
        public Term[] indexTerm { get; set; }
        public Term[] inclusion { get; set; }
        public Term[] exclusion { get; set; }
        public string relatedEntitiesInMaternalChapter { get; set; }
        public string relatedEntitiesInPerinatalChapter { get; set; }
        /// <summary>
        /// Each scale entry is a PostcoordinationScaleInfo; a null array is written as null unless
        /// the serializer options skip nulls.
        /// </summary>
        public PostcoordinationScaleInfo[] postcoordinationScale { get; set; }
        public string browserUrl { get; set; }
    }

    /// <summary>
    /// Lists the releases of one resource, with latestRelease as a separate string alongside the
    /// release array.
    /// </summary>
    public class MultiVersion
    {
        [JsonPropertyName("@context")]
        public string context;
        [JsonPropertyName("@id")]
        public string id;
        public LanguageSpecificText title { get; set; }
        public string latestRelease { get; set; }
        public string[] release { get; set; }        
    }

    /// <summary>
    /// Swashbuckle calls Apply for each operation while it builds the document. This filter appends
    /// two header parameters and marks them required; this affects only the description and does
    /// not check incoming requests.
    /// </summary>
    public class HeaderOperationFilter : IOperationFilter
    {
        public void Apply(Microsoft.OpenApi.Models.OpenApiOperation operation, OperationFilterContext context)
        {
            // Operations without parameters arrive with a null list, which must be created before
            // adding.
            if (operation.Parameters == null)
            {
                operation.Parameters = new List<Microsoft.OpenApi.Models.OpenApiParameter>();
            }
            operation.Parameters.Add(new Microsoft.OpenApi.Models.OpenApiParameter() { 
                Name = "API-Version", 
                In = Microsoft.OpenApi.Models.ParameterLocation.Header, 
                Schema = new Microsoft.OpenApi.Models.OpenApiSchema { Type = "string" },
                Description = "Version of the API. Values are like v1,v2." +
                "\n For example, if you provide value v2, the API will respond in the format of the version 2 of the API",
                Required=true
            });
            operation.Parameters.Add(new Microsoft.OpenApi.Models.OpenApiParameter() { 
                Name = "Accept-Language", 
                In = Microsoft.OpenApi.Models.ParameterLocation.Header, 
                Schema = new Microsoft.OpenApi.Models.OpenApiSchema { Type = "string" },
                Description = "ICD-API is multi-lingual. By changing this header, you may make the API respond in different languages" +
			    "\nLanguages will be available as the translations of ICD-11 completes. " +
				"\nThe values are language codes such as en, es, zh, etc.",
                Required=true
            });            
        }
    }    

    /// <summary>
    /// Removes the includePostcoordination parameter from the generated description while the
    /// endpoint keeps accepting it.
    /// </summary>
    public class IgnoreParametersOperationFilter : IOperationFilter
    {
        private static string[] _toBeIgnored = ["includePostcoordination"];
        public void Apply(Microsoft.OpenApi.Models.OpenApiOperation operation, OperationFilterContext context)
        {
            // The lambda runs once per described parameter, and each pass removes at most one
            // parameter whose name is in the list, matched exactly and case-sensitively. For an
            // action with parameters id and includePostcoordination, the first pass removes
            // includePostcoordination and the second finds nothing; SingleOrDefault throws if two
            // remaining parameters both carry an ignored name.
            context.ApiDescription.ParameterDescriptions.ToList().ForEach(param =>
            {
                var parameterToRemove = operation.Parameters.SingleOrDefault(p => _toBeIgnored.Contains(p.Name));
                if (parameterToRemove != null)
                {
                    operation.Parameters.Remove(parameterToRemove);
                }
            });
        }                                                           
    }

    /// <summary>
    /// requiredPostcoordination and allowMultipleValues are strings, not booleans, so they are
    /// written as JSON strings.
    /// </summary>
    public class PostcoordinationScaleInfo
    {
        [JsonPropertyName("@id")]
        public string id;
        public string axisName { get; set; }
        public string requiredPostcoordination { get; set; }
        public string allowMultipleValues { get; set; }
        public string[] scaleEntity { get; set; }
    }

    /// <summary>
    /// Each reference is written as a string and may be null when the term has no entity of that
    /// kind.
    /// </summary>
    public class Term
    {
        public LanguageSpecificText label { get; set; }
        public string foundationReference { get; set; }
        public string linearizationReference { get; set; }
    }

    /// <summary>
    /// releaseDate and releaseId are plain strings, so their format is whatever the code filling
    /// them supplies.
    /// </summary>
    public class TopLevel
    {
        [JsonPropertyName("@context")]
        public string context { get; set; }

        [JsonPropertyName("@id")]
        public string id { get; set; }
        public LanguageSpecificText title { get; set; }
        public LanguageSpecificText definition { get; set; }
        public string[] child { get; set; }
        public string releaseDate { get; set; }

        public string releaseId { get; set; }

        public string browserUrl { get; set; }
    }   
}
