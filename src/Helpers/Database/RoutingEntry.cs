namespace Box.Applications.Synk.Helpers.Database;

/// <summary>
/// Ein Routing im Report-Log (Zeitstempel in Unix-Sekunden).
/// </summary>
public class RoutingEntry
{
    public Guid ReportId { get; set; }

    public Guid RoutingId { get; set; }

    public int WasProcessed { get; set; }

    public long? ValidFromTimestamp { get; set; }

    public long? NextTryTimestamp { get; set; }

    public int Tries { get; set; }
}
