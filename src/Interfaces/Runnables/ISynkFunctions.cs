/*
 * Contract of the Synk configuration and export service. It offers read-only config values and
 * checks for the config, the PDF path, the protocol and sub-lab origins. It also has the print and
 * digital export steps, which return the routings they handled and add rows to the caller's export
 * list, passed by ref.
 */
using BOXBasics.SubLabs;
using Box.Applications.Synk.Interfaces.Models;

namespace Box.Applications.Synk.Interfaces.Runnables;

public interface ISynkFunctions
{
    string ProtocolHtmlLayout { get; }

    string LdtPath { get; }

    string PdfPath { get; }

    string ProtocolPath { get; }

    string ProtocolFileScheme { get; }

    bool? ProtocolAutoOpen { get; }

    bool CheckSynkConfig();

    bool HasConfigs();

    bool CheckForPdfPath();

    bool IsProtocolEnabled();

    bool ChkSubLabOrigin(string originId);

    void SetSubLabClasses(List<SubLabClass> subLabClasses, string originId);

    List<RoutingInfo> PrintPdfs(Dictionary<RoutingInfo, PDFPrintModels> pdfFiles, ref List<ExportModel> exportData);

    List<RoutingInfo> ExportDigital(Dictionary<RoutingInfo, byte[]> digitalFiles, bool doExport, ref List<ExportModel> exportData);
}
