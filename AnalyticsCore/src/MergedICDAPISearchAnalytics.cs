/*
 * Protocol Buffers and Azure Table shapes for analytics records. MergedICDAPISearchAnalytics puts
 * every server-side field (members 1 to 15) and every client-side field (16 to 20) into one
 * TableEntity row. ICDAPISearchAnalyticsBundle wraps a list of such rows as a single serializable
 * message.
 */
using Microsoft.WindowsAzure.Storage.Table;
using ProtoBuf;
using System.Collections.Generic;
using System.Linq;

namespace AnalyticsCore;

[ProtoContract]
public class ICDAPISearchAnalyticsBundle
{
    /// <summary>
    /// Getter-only: the enumerable constructor assigns it through the auto-property's backing
    /// field, while the parameterless constructor keeps the initializer's empty list for a
    /// deserializer to fill.
    /// </summary>
    [ProtoMember(1)]
    public List<MergedICDAPISearchAnalytics> AllAnalytics { get; } = new List<MergedICDAPISearchAnalytics>();
    public ICDAPISearchAnalyticsBundle()
    {

    }
    public ICDAPISearchAnalyticsBundle(IEnumerable<MergedICDAPISearchAnalytics> bundleSource)
    {
        // A List argument is stored as is, not copied, so later changes to the caller's list show
        // in the bundle; any other sequence is materialized once with ToList.
        if (bundleSource is List<MergedICDAPISearchAnalytics> s)
        {
            AllAnalytics = s;
        }
        else
        {
            AllAnalytics = bundleSource.ToList();
        }
    }
}

[ProtoContract]
public class MergedICDAPISearchAnalytics : TableEntity
{
    /// <summary>
    /// Member numbers define the wire format; changing or reusing a number breaks reading data
    /// serialized earlier.
    /// </summary>
    [ProtoMember(1)]
    public Guid UniqueSearchId { get; set; }
    [ProtoMember(2)]
    public DateTime CreationDateTime { get; set; }
    [ProtoMember(3)]
    public string ClientIp { get; set; }
    [ProtoMember(4)]
    public string ICDAPIClientId { get; set; }
    [ProtoMember(5)]
    public string ContainerId { get; set; }
    [ProtoMember(6)]
    public string ICD11ReleaseId { get; set; }
    [ProtoMember(7)]
    public DateTime ICD11ReleaseDate { get; set; }
    [ProtoMember(8)]
    public byte APIVersion { get; set; }
    [ProtoMember(9)]
    public string SearchText { get; set; }
    [ProtoMember(10)]
    public string ChapterFiler { get; set; }
    [ProtoMember(11)]
    public string SubtreeFilter { get; set; }
    [ProtoMember(12)]
    public bool FlexiSearchUsed { get; set; }
    [ProtoMember(13)]
    public string LanguageCode { get; set; }
    [ProtoMember(14)]
    public double TimeTookInMs { get; set; }
    [ProtoMember(15)]
    public bool Found { get; set; }
    /// <summary>
    /// Members 16 to 20 carry the client-side record's fields.
    /// </summary>
    [ProtoMember(16)]
    public string Code { get; set; }
    [ProtoMember(17)]
    public string URI { get; set; }
    [ProtoMember(18)]
    public string BestMatchingText { get; set; }
    [ProtoMember(19)]
    public EntityTypeEnum SelectedSearchResultEntityType { get; set; }
    [ProtoMember(20)]
    public string SourceApp { get; set; }
}
