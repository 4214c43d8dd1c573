/*
 * Search result returned by GetQueryAsync; Results starts as an empty list, not null.
 */
using BOXBasics.JSONDefinition.JSON_datadetail;

namespace Box.Applications.Synk.Interfaces.Models;

public class SearchResponseModel
{
    public List<JSON_fulldata> Results { get; set; } = new();

    public bool HasFollowers { get; set; }
}
