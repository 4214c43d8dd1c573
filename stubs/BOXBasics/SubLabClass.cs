// Stand-in for the maker's library BOXBasics (not to be had here): a sublab class of a report's origin.
namespace BOXBasics.SubLabs;

public class SubLabClass
{
    public string Name { get; set; }
}
