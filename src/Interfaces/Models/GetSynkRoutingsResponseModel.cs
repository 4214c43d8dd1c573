/*
 * Answer of the routings query: for each report, its routing ids with an optional valid-from time,
 * plus report and routing totals.
 */
namespace Box.Applications.Synk.Interfaces.Models;

public class GetSynkRoutingsResponseModel
{
    /// <summary>
    /// Befund-Id -> Routing-Id -> gültig ab.
    /// </summary>
    public Dictionary<Guid, Dictionary<Guid, DateTime?>> Results { get; set; } = new();

    public int Reports { get; set; }

    public int Routings { get; set; }
}
