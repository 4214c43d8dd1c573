namespace Box.Applications.Synk.Interfaces.Models;

/// <summary>
/// Eine Zeile des PDF-Protokolls: ein exportierter oder gedruckter Befund.
/// </summary>
public class ExportModel
{
    public string AutragsTyp { get; set; }

    public string AuftragsId { get; set; }

    public string Ziel { get; set; }
}
