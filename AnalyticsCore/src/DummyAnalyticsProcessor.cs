/*
 * No-op analytics sink: both synchronous Process methods discard their input, AsyncImplementation
 * reports false, and the Task-returning methods throw NotSupportedException, so callers can only
 * use the synchronous pair.
 */
namespace AnalyticsCore;

public class DummyAnalyticsProcessor : IAnalyticsProcessor
{
    public bool AsyncImplementation => false;

    public void ProcessClientsideAnalytics(ICDAPISearchAnalyticsClientSide clientsideAnalytics)
    {
    }

    public Task ProcessClientsideAnalyticsAsync(ICDAPISearchAnalyticsClientSide clientsideAnalytics)
    {
        throw new NotSupportedException();
    }

    public void ProcessServersideAnalytics(ICDAPISearchAnalyticsServerSide serversideAnalytics)
    {

    }

    public Task ProcessServersideAnalyticsAsync(ICDAPISearchAnalyticsServerSide serversideAnalytics)
    {
        throw new NotSupportedException();
    }
}
