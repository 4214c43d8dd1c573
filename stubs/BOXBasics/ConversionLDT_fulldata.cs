// Stand-in for the maker's library BOXBasics (not to be had here): the LDT conversion scheme of a client.
namespace BOXBasics.ConversionDefinition.Conversion_datadetail;

public class ConversionLDT_fulldata
{
    public string conv_labId { get; set; }
}
