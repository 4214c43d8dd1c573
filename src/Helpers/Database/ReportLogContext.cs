/*
 * Keeps one row per report and routing pair and uses it to decide whether a routing is skipped.
 * InitRoutingEntry registers an entry, WriteProcessingStart counts each attempt and pushes the
 * next allowed try further out, and WriteProcessingSucceeded marks the entry done. The constructor
 * applies pending migrations.
 */
using Microsoft.EntityFrameworkCore;

namespace Box.Applications.Synk.Helpers.Database;

/// <summary>
/// Report-Log auf SQLite: merkt sich jedes Routing, damit keines doppelt bearbeitet wird.
/// </summary>
public class ReportLogContext : DbContext, IReportLogContext
{
    /// <summary>
    /// Wartezeit bis zum nächsten Versuch je bisherigem Versuch.
    /// </summary>
    private const long RetryWaitPerTryInS = 60;

    public DbSet<Cleaning> Cleaning { get; set; }

    public DbSet<RoutingEntry> RoutingEntries { get; set; }

    public ReportLogContext(DbContextOptions<ReportLogContext> options) : base(options)
    {
        Database.Migrate();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Composite key, so each Find below takes the report id first and the routing id second.
        modelBuilder.Entity<RoutingEntry>().HasKey(e => new { e.ReportId, e.RoutingId });
    }

    public void InitRoutingEntry(Guid reportGuid, Guid routeGuid, DateTime? validFrom, bool isCompleted)
    {
        var entry = RoutingEntries.Find(reportGuid, routeGuid);
        // An existing entry keeps its ValidFrom value and is never reset to unprocessed; only a
        // completed call changes it.
        if (entry == null)
        {
            RoutingEntries.Add(new RoutingEntry
            {
                ReportId = reportGuid,
                RoutingId = routeGuid,
                WasProcessed = isCompleted ? 1 : 0,
                ValidFromTimestamp = validFrom.HasValue ? new DateTimeOffset(validFrom.Value).ToUnixTimeSeconds() : null
            });
        }
        else if (isCompleted)
        {
            entry.WasProcessed = 1;
        }

        SaveChanges();
    }

    public bool ToBeIgnored(Guid reportGuid, Guid routeGuid)
    {
        var entry = RoutingEntries.Find(reportGuid, routeGuid);
        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        // A missing entry is never ignored. A comparison with a null timestamp is false, so a null
        // ValidFrom or NextTry never blocks.
        return entry != null
               && (entry.WasProcessed != 0 || entry.ValidFromTimestamp > now || entry.NextTryTimestamp > now);
    }

    public void WriteProcessingStart(Guid reportGuid, Guid routeGuid)
    {
        var entry = RoutingEntries.Find(reportGuid, routeGuid);
        // A start for an unregistered pair is not recorded, so the backoff applies only after
        // InitRoutingEntry.
        if (entry == null)
        {
            return;
        }

        entry.Tries++;
        // The wait grows linearly: after the first start the next try is 60 s away, and after the
        // third it is 180 s away.
        entry.NextTryTimestamp = DateTimeOffset.Now.ToUnixTimeSeconds() + entry.Tries * RetryWaitPerTryInS;
        SaveChanges();
    }

    public void WriteProcessingSucceeded(Guid reportGuid, Guid routeGuid)
    {
        InitRoutingEntry(reportGuid, routeGuid, null, true);
    }
}
