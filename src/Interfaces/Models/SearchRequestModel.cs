/*
 * Search body posted by GetQueryAsync; Limit and Skip page through the results.
 */
namespace Box.Applications.Synk.Interfaces.Models;

public class SearchRequestModel
{
    public string FilterDefinition { get; set; }

    public bool WithRendering { get; set; }

    public int Limit { get; set; }

    public int Skip { get; set; }
}
