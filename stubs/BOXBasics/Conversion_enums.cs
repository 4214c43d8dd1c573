// Stand-in for the maker's library BOXBasics (not to be had here): the conversion kinds.
namespace BOXBasics.ConversionDefinition.Conversion_datadetail;

public static class Conversion_enums
{
    public enum conversionType
    {
        LDT2,
        LDT3,
        HL7
    }
}
