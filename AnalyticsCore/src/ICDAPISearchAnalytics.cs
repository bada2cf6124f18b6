/*
 * Holds the two kinds of search analytics record. The server-side record describes the query, its
 * filters, timing and whether anything was found; the client-side record carries a result's code,
 * URI, matching text, entity type and source app. Both carry UniqueSearchId, the only field they
 * share, so records for the same search can be related.
 */
namespace AnalyticsCore;

public class ICDAPISearchAnalyticsClientSide
{
    public Guid UniqueSearchId { get; set; }
    public string Code { get; set; }
    public string URI { get; set; }
    public string BestMatchingText { get; set; }
    public EntityTypeEnum SelectedSearchResultEntityType { get; set; }
    public string SourceApp { get; set; }
}

public class ICDAPISearchAnalyticsServerSide
{
    public Guid UniqueSearchId { get; set; }
    public DateTime CreationDateTime { get; set; }
    public string ClientIp { get; set; }
    public string ICDAPIClientId { get; set; }
    public string ContainerId { get; set; }
    public string ICD11ReleaseId { get; set; }
    public DateTime ICD11ReleaseDate { get; set; }
    /// <summary>
    /// Held as a byte, and the text-file reader parses it with Convert.ToByte, so a stored value
    /// above 255 makes the whole line unreadable.
    /// </summary>
    public byte APIVersion { get; set; }
    public string SearchText { get; set; }
    public string ChapterFiler { get; set; }
    public string SubtreeFilter { get; set; }
    public bool FlexiSearchUsed { get; set; }
    public string LanguageCode { get; set; }
    public double TimeTookInMs { get; set; }
    public bool Found { get; set; }
}
