// Stand-in for the maker's library BOXRemodeler (not to be had here): turns a lab report into an HL7 v2.5 ORU^R01 message.
using BOXBasics.ConversionDefinition.Conversion_datadetail;
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.SubLabs;

namespace BOXRemodeler.Conversions.JSONToHL7;

public class JSONToHL7_main
{
    public string getHL7FromJSON(JSON_fulldata jFull, Conversion_enums.conversionType convType, ConversionHL7_fulldata convScheme, List<SubLabClass> labClasses, out int fileEncrypt, byte[] pdfFile = null, string writePath = "")
    {
        fileEncrypt = 0;
        var m = jFull.full_maindetail ?? new JSON_maindetail();
        var name = (m.main_PatientName ?? "").Split(',', 2);
        var segments = new List<string>
        {
            $"MSH|^~\\&|BOXRemodeler|{Esc(convScheme?.conv_sendingFacility)}|||{DateTime.Now:yyyyMMddHHmmss}||ORU^R01^ORU_R01|{jFull.Id}|P|2.5",
            $"PID|1||||{Esc(name[0].Trim())}{(name.Length > 1 ? "^" + Esc(name[1].Trim()) : "")}||{m.main_PatientBirthDate:yyyyMMdd}",
            $"OBR|1|{Esc(m.main_AuftragsID)}|{Esc(m.main_uniqueJobID)}|Befund|||{m.main_befDate:yyyyMMddHHmmss}"
        };
        if (pdfFile is { Length: > 0 })
            segments.Add($"OBX|1|ED|PDF^Befund||^application^pdf^Base64^{Convert.ToBase64String(pdfFile)}||||||F");
        return string.Join("\r", segments) + "\r";
    }

    // HL7 escaping of the delimiters.
    private static string Esc(string s) => (s ?? "").Replace("\\", "\\E\\").Replace("|", "\\F\\").Replace("^", "\\S\\")
        .Replace("&", "\\T\\").Replace("~", "\\R\\").Replace('\r', ' ').Replace('\n', ' ');
}
