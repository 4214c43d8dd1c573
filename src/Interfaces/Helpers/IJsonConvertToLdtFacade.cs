/*
 * Builds LDT text from report JSON data with a scheme and sub-lab classes and hands back an extra
 * int in fileEncrypt. CombineLDTMessages takes an original LDT and new LDT content for a report,
 * with an LDT3 flag, and returns a string.
 */
using BOXBasics.ConversionDefinition.Conversion_datadetail;
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.SubLabs;

namespace Box.Applications.Synk.Interfaces.Helpers;

public interface IJsonConvertToLdtFacade
{
    string getLDTFromJSON(
        JSON_fulldata jFull,
        Conversion_enums.conversionType convType,
        ConversionLDT_fulldata convScheme,
        List<SubLabClass> labClasses,
        out int fileEncrypt,
        byte[]? pdfFile = null);

    string CombineLDTMessages(
        JSON_fulldata jFull,
        string originalLdt,
        string newLdtContent,
        ConversionLDT_fulldata convScheme,
        bool isLdt3 = false);
}
