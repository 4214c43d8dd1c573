/*
 * Converts report JSON data into an HL7 string using a scheme and sub-lab classes and hands back
 * an extra int in fileEncrypt; the PDF and the write path are optional.
 */
using BOXBasics.ConversionDefinition.Conversion_datadetail;
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.SubLabs;

namespace Box.Applications.Synk.Interfaces.Helpers;

public interface IJsonConvertToHl7Facade
{
    string getHL7FromJSON(
        JSON_fulldata jFull,
        Conversion_enums.conversionType convType,
        ConversionHL7_fulldata convScheme,
        List<SubLabClass> labClasses,
        out int fileEncrypt,
        byte[]? pdfFile = null,
        string writePath = "");
}
