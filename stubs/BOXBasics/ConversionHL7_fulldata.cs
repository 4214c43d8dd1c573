// Stand-in for the maker's library BOXBasics (not to be had here): the HL7 conversion scheme of a client.
namespace BOXBasics.ConversionDefinition.Conversion_datadetail;

public class ConversionHL7_fulldata
{
    public string conv_sendingFacility { get; set; }
}
