/*
 * Defines the analytics sink contract: a handler for server-side records and one for client-side
 * records, each in void and Task form, plus the entity type enum carried by client-side records.
 */
namespace AnalyticsCore;

public enum EntityTypeEnum
{
    Real,
    UnderShoreLine,
    PostCoordinationCombination
}

public interface IAnalyticsProcessor
{
    /// <summary>
    /// Tells callers which pair to call; both implementations in this document return false and
    /// support only the void methods.
    /// </summary>
    bool AsyncImplementation { get; }

    Task ProcessServersideAnalyticsAsync(ICDAPISearchAnalyticsServerSide serversideAnalytics);
    Task ProcessClientsideAnalyticsAsync(ICDAPISearchAnalyticsClientSide clientsideAnalytics);
    void ProcessServersideAnalytics(ICDAPISearchAnalyticsServerSide serversideAnalytics);
    void ProcessClientsideAnalytics(ICDAPISearchAnalyticsClientSide clientsideAnalytics);
}
