/*
 * Puts one JSONToLDT_main instance behind IJsonConvertToLdtFacade and forwards both LDT generation
 * and the merging of LDT messages to it unchanged.
 */
using System.Collections.Generic;
using BOXBasics.ConversionDefinition.Conversion_datadetail;
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.SubLabs;
using BOXRemodeler.Conversions.JSONToConversion;
using Box.Applications.Synk.Interfaces.Helpers;

namespace Box.Applications.Synk.Helpers;

public class JsonConvertToLdtFacade : IJsonConvertToLdtFacade
{
    private readonly JSONToLDT_main _jsonToLdt;

    public JsonConvertToLdtFacade(string exportingModule, string exportingModuleVersion = "")
    {
        // The exporting module name and version reach the converter only here, so every call on
        // this facade shares them; the version defaults to an empty string.
        _jsonToLdt = new JSONToLDT_main(exportingModule, exportingModuleVersion);
    }

    public string getLDTFromJSON(
        JSON_fulldata jFull,
        Conversion_enums.conversionType convType,
        ConversionLDT_fulldata convScheme,
        List<SubLabClass> labClasses,
        out int fileEncrypt,
        byte[]? pdfFile = null)
    {
        return _jsonToLdt.getLDTFromJSON(jFull, convType, convScheme, labClasses, out fileEncrypt, pdfFile);
    }

    public string CombineLDTMessages(
        JSON_fulldata jFull,
        string originalLdt,
        string newLdtContent,
        ConversionLDT_fulldata convScheme,
        bool isLdt3 = false
    )
    {
        // isLdt3 defaults to false, so callers combining LDT3 content must pass true explicitly.
        return _jsonToLdt.CombineLDTMessages(jFull, originalLdt, newLdtContent, convScheme, isLdt3);
    }
}
