// Stand-in for the maker's library BOXBasics (not to be had here): a lab report as BOX serves it.
namespace BOXBasics.JSONDefinition.JSON_datadetail;

public class JSON_fulldata
{
    public Guid Id { get; set; }

    public JSON_maindetail full_maindetail { get; set; } = new();

    public List<JSON_routing> full_routing { get; set; } = new();
}
