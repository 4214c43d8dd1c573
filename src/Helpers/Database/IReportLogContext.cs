/*
 * Disposable report log keyed by report and routing: registers an entry, decides whether to skip
 * it, and records starts and successes.
 */
namespace Box.Applications.Synk.Helpers.Database;

public interface IReportLogContext : IDisposable
{
    void InitRoutingEntry(Guid reportGuid, Guid routeGuid, DateTime? validFrom, bool isCompleted);

    bool ToBeIgnored(Guid reportGuid, Guid routeGuid);

    void WriteProcessingStart(Guid reportGuid, Guid routeGuid);

    void WriteProcessingSucceeded(Guid reportGuid, Guid routeGuid);
}
