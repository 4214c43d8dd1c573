/*
 * Puts one JSONToHL7_main instance behind IJsonConvertToHl7Facade and passes every HL7 conversion
 * call straight through to it.
 */
using System.Collections.Generic;
using BOXBasics.ConversionDefinition.Conversion_datadetail;
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.SubLabs;
using BOXRemodeler.Conversions.JSONToHL7;
using Box.Applications.Synk.Interfaces.Helpers;
using Microsoft.Extensions.Logging;

namespace Box.Applications.Synk.Helpers;

public class JsonConvertToHl7Facade : IJsonConvertToHl7Facade
{
    private readonly JSONToHL7_main _jsonToHl7;

    public JsonConvertToHl7Facade()
    {
        _jsonToHl7 = new JSONToHL7_main();
    }

    public string getHL7FromJSON(
        JSON_fulldata jFull,
        Conversion_enums.conversionType convType,
        ConversionHL7_fulldata convScheme,
        List<SubLabClass> labClasses,
        out int fileEncrypt,
        byte[]? pdfFile = null,
        string writePath = "")
    {
        // Every argument is forwarded unchanged, including the out value fileEncrypt and the
        // optional pdfFile and writePath, and the converter's result is returned as is.
        return _jsonToHl7.getHL7FromJSON(jFull, convType, convScheme, labClasses, out fileEncrypt, pdfFile, writePath);
    }
}
