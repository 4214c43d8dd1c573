namespace Box.Applications.Synk.Interfaces.MongoDb;

/// <summary>
/// Dokumenttyp der Befunde in BOX, für den die Suchfilter erzeugt werden.
/// </summary>
public class LabReportWorkFlow
{
    /// <summary>
    /// Only the identifier of the document is modeled here.
    /// </summary>
    public Guid Id { get; set; }
}
