/*
 * Entity of ReportLogContext's Cleaning set: a key and a last-cleaned timestamp stored as long.
 */
namespace Box.Applications.Synk.Helpers.Database;

public class Cleaning
{
    public int Id { get; set; }

    public long LastCleanedTimestamp { get; set; }
}
