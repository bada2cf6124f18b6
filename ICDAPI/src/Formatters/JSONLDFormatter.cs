/*
 * Writes SimpleNode results as JSON-LD. At construction it prepares six contexts, each in two
 * forms. For API major version 1, the inner object of a context file under the web root is
 * inlined. For any other version, a quoted URL under a fixed base is written, so @context becomes
 * a string reference. CanWriteResult claims only SimpleNode objects whose content type is JSON,
 * JSON-LD, plain text or absent. WriteAsync then writes @context, chosen by the node object's type
 * and the requested version, followed by the node's properties, recursing into nested nodes.
 */
using ICDAPI.Models;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;
using OCT.Base;
using OCT.ClaML;
using OCT.LinearizationsNS;
using OCT.InMemory;
using OCT.Versioning;
using OCT.PostCoordination;
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Configuration;

namespace ICDAPI.Formatters
{
    /// <summary>
    /// Formatter for serializing output of the service
    /// </summary>
    public class JSONLDFormatter : IOutputFormatter
    {
        /// <summary>
        /// Each pair below holds one context in two forms. The plain name holds object text read
        /// from file, used for major version 1. The Reference name holds a JSON string literal with
        /// the context URL, used for all other versions.
        /// </summary>
        private string ContextForTopLevel { get; set; }

        private string ContextForTopLevelReference { get; set; }

        private string ContextForFoundationEntity { get; set; }

        private string ContextForFoundationEntityReference { get; set; }

        private string ContextForLinearizationEntity { get; set; }

        private string ContextForLinearizationEntityReference { get; set; }

        private string ContextForICD10Entity { get; set; }

        private string ContextForICD10EntityReference { get; set; }

        /// <summary>
        /// The multi-version pair serves both multi-version concepts and multi-version ontologies.
        /// </summary>
        private string ContextForMultiVersion { get; set; }

        private string ContextForMultiVersionReference { get; set; }

        /// <summary>
        /// The code-info pair serves PostcoordinationCodeSetResult nodes.
        /// </summary>
        private string ContextForCodeInfo { get; set; }

        private string ContextForCodeInfoReference { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="webRootPath">the web root for accessing contexts</param>
        public JSONLDFormatter(string webRootPath)
        {

            #region Context handling for v2 - external references instead of inlining them
            // The Reference strings are built from this base plus a file name; the same file names
            // locate the local files read below.
            var referenceBaseUrl = "http://id.who.int/icd/contexts/";
            var contextFileTopLevel = "contextForTopLevel.json";
            var contextFileFoundationEntity = "contextForFoundationEntity.json";
            var contextFileICD10Entity = "contextForICD10Entity.json";
            var contextFileLinearizationEntity = "contextForLinearizationEntity.json";
            var contextFileForMultiVersion = "contextForMultiVersion.json";
            var contextFileCodeInfo = "contextForCodeInfo.json";

            // Double quotes are added around the URL, so writing the string raw yields a JSON
            // string value instead of an object.
            ContextForTopLevelReference = "\"" + referenceBaseUrl + contextFileTopLevel + "\"";
            ContextForFoundationEntityReference = "\"" + referenceBaseUrl + contextFileFoundationEntity + "\"";
            ContextForLinearizationEntityReference = "\"" + referenceBaseUrl + contextFileLinearizationEntity + "\"";
            ContextForICD10EntityReference = "\"" + referenceBaseUrl + contextFileICD10Entity + "\"";
            ContextForMultiVersionReference = "\"" + referenceBaseUrl + contextFileForMultiVersion + "\"";
            ContextForCodeInfoReference = "\"" + referenceBaseUrl + contextFileCodeInfo + "\"";
            #endregion

            #region Context handling for v1
            // All six files are read once here, so a missing or unreadable file makes construction
            // throw.
            string fileRelativePath = webRootPath + "/icd/contexts/";


            string fileBaseLinearization = fileRelativePath + "/" + contextFileLinearizationEntity;
            string fileFoundation = fileRelativePath + contextFileFoundationEntity;
            string fileTopLevel = fileRelativePath + contextFileTopLevel;
            string fileICD10Entity = fileRelativePath + contextFileICD10Entity;
            string fileMultiVersion = fileRelativePath + contextFileForMultiVersion;
            string fileCodeInfo = fileRelativePath + contextFileCodeInfo;

            ContextForTopLevel = GetContextContent(fileTopLevel);
            ContextForFoundationEntity = GetContextContent(fileFoundation);
            ContextForICD10Entity = GetContextContent(fileICD10Entity);

            ContextForLinearizationEntity = GetContextContent(fileBaseLinearization);


            ContextForMultiVersion = GetContextContent(fileMultiVersion);

            ContextForCodeInfo = GetContextContent(fileCodeInfo);

            #endregion
        }

        /// <summary>
        /// Retrieves the json ld context from file and returns content inside the outermost set of curly braces
        /// </summary>
        /// <param name="contextFile">the json ld contex file</param>
        /// <returns>content inside the outermost set of curly braces of the json ld contexxt file</returns>
        private string GetContextContent(string contextFile)
        {
            // The file is read again on every call; the constructor calls this once per context.
            var txt = File.ReadAllText(contextFile);


            // The text runs from the second '{' up to, but not including, the last '}': the object
            // nested in the outer braces. For {"@context": {"a":1}} the indexes are 13 and 20,
            // giving {"a":1}. With fewer than two '{' the index is -1 and Substring throws.
            var firstIndex = txt.IndexOf('{');
            var secondIndex = txt.IndexOf('{',firstIndex+1);
            var lastIndex = txt.LastIndexOf('}');

            return txt.Substring(secondIndex, lastIndex - secondIndex);
        }


        /// <summary>
        /// Returns the user contextFrom enum indicating the requested context
        /// </summary>
        /// <param name="node">the simple node</param>
        /// <returns>user context</returns>
        private string GetContext(SimpleNode node)
        {
            // The type tests run in order and the first match wins, so an object matching several
            // tests gets the context of the earliest one. Major version 1 gets the inlined text;
            // any other version gets the quoted URL.
            object o = node.NodeObject;
            if(o is ILinearizationConcept)
            {
                if (node.RequestedAPIVersion.MajorVersion == 1)
                    return ContextForLinearizationEntity;
                else
                    return ContextForLinearizationEntityReference;
                
                
            }
            else if(o is ClaMLClassItem)
            {
                if (node.RequestedAPIVersion.MajorVersion == 1)
                    return ContextForICD10Entity;
                else
                    return ContextForICD10EntityReference;



            }
            else if(o is IConcept)
            {
                if (node.RequestedAPIVersion.MajorVersion == 1)
                    return ContextForFoundationEntity;
                else
                    return ContextForFoundationEntityReference;


            }
            else if(o is IMultiVersionConcept)
            {
                if (node.RequestedAPIVersion.MajorVersion == 1)
                    return ContextForMultiVersion;
                else
                    return ContextForMultiVersionReference;



            }
            else if(o is IOntology)
            {
                if (node.RequestedAPIVersion.MajorVersion == 1)
                    return ContextForTopLevel;
                else
                    return ContextForTopLevelReference;


            }
            else if(o is IMultiVersionOntology)
            {

                if (node.RequestedAPIVersion.MajorVersion == 1)
                    return ContextForMultiVersion;
                else
                    return ContextForMultiVersionReference;


            }
            else if(o is PostcoordinationCodeSetResult)
            {
                if (node.RequestedAPIVersion.MajorVersion == 1)
                    return ContextForCodeInfo;
                else
                    return ContextForCodeInfoReference;


            }
            
            // An object of any other type gets an empty context string.
            return "";
        }


        /// <summary>
        /// Recursively writes the node content to the JSON writer
        /// </summary>
        /// <param name="node">node to write</param>
        /// <param name="jsonWriter">the json writer to use</param>
        private void WriteNode(SimpleNode node, Utf8JsonWriter jsonWriter)
        {
            // Values are grouped by property name, so repeated values of one property form a
            // single JSON member. "id" is written as "@id", and other names have their first
            // letter lower-cased.
            foreach (var g in node.PropertyValues.GroupBy(p => p.Property))
            {

                if (g.Key == "id")
                {
                    jsonWriter.WritePropertyName("@id");
                }
                else
                {
                    jsonWriter.WritePropertyName(ToCamelCase(g.Key));
                }

                // Cardinality is read from the first value of each group. A group that is not
                // ManyAsList writes only its first value, and a ManyAsList group becomes an array
                // even with one value.
                if (g.First().PropertyCardinality != PropertyCardinalities.ManyAsList)
                {
                    WriteItem(jsonWriter, g.First());
                }
                else
                {
                    jsonWriter.WriteStartArray();
                    foreach (var pv in g)
                    {
                        WriteItem(jsonWriter, pv);
                    }
                    jsonWriter.WriteEndArray();
                }


            }
        }

        /// <summary>
        /// Writes a node property value
        /// </summary>
        /// <param name="jsonWriter"></param>
        /// <param name="pv">Property Value to write</param>
        private void WriteItem(Utf8JsonWriter jsonWriter, IServicePropertyValue pv)
        {
            // Only these two value kinds write anything.
            if (pv is SimplePropertyValue spv)
            {
                WriteSimplePropertyValue(jsonWriter, spv);
            }
            else if (pv is NodePropertyValue npv)
            {
                WriteNodePropertyValue(jsonWriter, npv);
            }

        }

        /// <summary>
        /// Writes a NodePropertyValue
        /// </summary>
        /// <param name="jsonWriter"></param>
        /// <param name="npv">NodePropertyValue to write</param>
        private void WriteNodePropertyValue(Utf8JsonWriter jsonWriter, NodePropertyValue npv)
        {


            // A nested node becomes a JSON object filled by WriteNode, so the recursion follows
            // the node tree to its depth.
            jsonWriter.WriteStartObject();
            WriteNode(npv.TheNode, jsonWriter);
            jsonWriter.WriteEndObject();
        }

        /// <summary>
        /// Writes a Simple Property Value. Accounts for language if that's assigned
        /// </summary>
        /// <param name="pv">the properyt value to write</param>
        private void WriteSimplePropertyValue(Utf8JsonWriter jsonWriter, SimplePropertyValue pv)
        {
            // A language-tagged value becomes a JSON-LD value object, for example
            // {"@language":"en","@value":"text"}; without a language a bare string is written.
            if (pv.Language != null)
            {
                jsonWriter.WriteStartObject();
                jsonWriter.WritePropertyName("@language");
                jsonWriter.WriteStringValue(pv.Language.LanguageCode);
                jsonWriter.WritePropertyName("@value");
                jsonWriter.WriteStringValue(pv.Value);
                jsonWriter.WriteEndObject();
            }
            else
            {
                jsonWriter.WriteStringValue(pv.Value);
            }



        }



        /// <summary>
        /// Default method of the framework for understanding whether the formatter will handle this object
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool CanWriteResult(OutputFormatterCanWriteContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Only SimpleNode results are claimed; any other object is left to other formatters.
            if (!(context.Object is SimpleNode))
            {
                return false;
            }



            // A missing content type is accepted. Otherwise the string must equal one of the three
            // types exactly, so a value carrying parameters such as a charset is not matched.
            if (context.ContentType == null)
            {
                return true;
            }

            if (context.ContentType.ToString() == "application/json" ||
                context.ContentType.ToString() == "application/ld+json" ||
                context.ContentType.ToString() == "text/plain")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Default method of the framework for converting the object to a string
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task WriteAsync(OutputFormatterWriteContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }



            HttpResponse response = context.HttpContext.Response;
            // The response is labelled application/json whichever of the accepted types was
            // negotiated.
            response.ContentType = "application/json";

            // The writer writes straight into the response body and is flushed before it is
            // disposed.
            using (var jsonWriter = new Utf8JsonWriter(response.Body))
            {
                var nd = (SimpleNode)context.Object;
                jsonWriter.WriteStartObject();
                jsonWriter.WritePropertyName("@context");
                // The context is written raw: inlined object text for version 1, otherwise the
                // quoted URL. The false argument keeps JSON validation of that raw text on.
                jsonWriter.WriteRawValue(GetContext(nd), false);


                WriteNode(nd, jsonWriter);
                jsonWriter.WriteEndObject();
                await jsonWriter.FlushAsync();
            }
        }




        /// <summary>
        /// Converts the incoming text to camel case
        /// </summary>
        /// <param name="txt">the incoming text</param>
        /// <returns>converted text</returns>
        private string ToCamelCase(string txt)
        {
            // Only the first character is lower-cased, so "ParentTitle" becomes "parentTitle"; an
            // empty name throws on txt[0].
            return char.ToLowerInvariant(txt[0]) + txt.Substring(1);
        }
    }
}
