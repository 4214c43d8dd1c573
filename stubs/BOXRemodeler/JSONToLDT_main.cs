// Stand-in for the maker's library BOXRemodeler (not to be had here): turns a lab report into an LDT message and combines LDT messages.
using System.Text;
using BOXBasics.ConversionDefinition.Conversion_datadetail;
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.SubLabs;

namespace BOXRemodeler.Conversions.JSONToConversion;

public class JSONToLDT_main
{
    private const int MaxContent = 990; // a line: 3 digits length + 4 digits field + content + CRLF, at most 999

    private readonly string _module, _version;

    public JSONToLDT_main(string exportingModule, string exportingModuleVersion = "") => (_module, _version) = (exportingModule, exportingModuleVersion);

    public string getLDTFromJSON(JSON_fulldata jFull, Conversion_enums.conversionType convType, ConversionLDT_fulldata convScheme, List<SubLabClass> labClasses, out int fileEncrypt, byte[] pdfFile = null)
    {
        fileEncrypt = 0;
        var sb = new StringBuilder();
        Header(sb, convScheme, convType == Conversion_enums.conversionType.LDT3);
        var m = jFull.full_maindetail ?? new JSON_maindetail();
        Line(sb, "8000", "8201");
        Line(sb, "8310", m.main_AuftragsID);
        Line(sb, "8311", m.main_uniqueJobID);
        Line(sb, "8302", m.main_befDate.ToString("ddMMyyyy"));
        Line(sb, "3101", m.main_PatientName);
        Line(sb, "3103", m.main_PatientBirthDate?.ToString("ddMMyyyy"));
        if (pdfFile is { Length: > 0 })
        {
            Line(sb, "6303", "pdf");
            var b64 = Convert.ToBase64String(pdfFile);
            for (int i = 0; i < b64.Length; i += MaxContent)
                Line(sb, "6305", b64.Substring(i, Math.Min(MaxContent, b64.Length - i)));
        }
        Line(sb, "8000", "8221");
        return sb.ToString();
    }

    public string CombineLDTMessages(JSON_fulldata jFull, string originalLdt, string newLdtContent, ConversionLDT_fulldata convScheme, bool isLdt3 = false)
    {
        // The first header found, then the report records of both messages, then one footer.
        StringBuilder header = new(), reports = new(), target = null;
        foreach (var raw in ((originalLdt ?? "") + "\n" + newLdtContent).Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length < 7)
                continue;
            if (line.Substring(3, 4) == "8000")
                target = line.EndsWith("8220") ? (header.Length == 0 ? header : null) : line.EndsWith("8221") ? null : reports;
            target?.Append(line).Append("\r\n");
        }
        if (header.Length == 0)
            Header(header, convScheme, isLdt3);
        Line(reports, "8000", "8221");
        return header.Append(reports).ToString();
    }

    private void Header(StringBuilder sb, ConversionLDT_fulldata convScheme, bool ldt3)
    {
        Line(sb, "8000", "8220");
        Line(sb, "9212", ldt3 ? "LDT3.2.19" : "LDT1014.01");
        Line(sb, "0201", convScheme?.conv_labId);
        Line(sb, "0103", _module);
        Line(sb, "0132", _version);
        Line(sb, "9103", DateTime.Now.ToString("ddMMyyyy"));
    }

    // Empty fields are left out.
    private static void Line(StringBuilder sb, string field, string content)
    {
        if (string.IsNullOrEmpty(content))
            return;
        content = content.Replace('\r', ' ').Replace('\n', ' ');
        if (content.Length > MaxContent)
            content = content.Substring(0, MaxContent);
        sb.Append((content.Length + 9).ToString("D3")).Append(field).Append(content).Append("\r\n");
    }
}
