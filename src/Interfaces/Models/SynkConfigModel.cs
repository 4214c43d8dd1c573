using BOXBasics.ConversionDefinition.Conversion_datadetail;

namespace Box.Applications.Synk.Interfaces.Models;

/// <summary>
/// Die Synk-Konfiguration des Clients, wie BOX sie liefert.
/// </summary>
public class SynkConfigModel
{
    public string LdtPath { get; set; }

    public string PdfPath { get; set; }

    public bool ProtocolEnabled { get; set; }

    public string ProtocolPath { get; set; }

    public string ProtocolFileScheme { get; set; }

    public string ProtocolHtmlLayout { get; set; }

    public bool? ProtocolAutoOpen { get; set; }

    public string ExportProgram { get; set; }

    public string ExportArguments { get; set; }

    /// <summary>
    /// Konvertierungsschema je Routing-Subtyp (LDT2, LDT3).
    /// </summary>
    public Dictionary<string, ConversionLDT_fulldata> LdtConversions { get; set; } = new();

    /// <summary>
    /// Konvertierungsschema je Routing-Subtyp (HL7).
    /// </summary>
    public Dictionary<string, ConversionHL7_fulldata> Hl7Conversions { get; set; } = new();
}
