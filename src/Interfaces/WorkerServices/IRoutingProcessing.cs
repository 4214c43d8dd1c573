/*
 * Contract of one asynchronous step that gets a report with its allowed routing ids, an ignore
 * list, the PDF and digital file dictionaries and the Synk functions.
 */
using BOXBasics.JSONDefinition.JSON_datadetail;
using Box.Applications.Synk.Interfaces.Models;
using Box.Applications.Synk.Interfaces.Runnables;

namespace Box.Applications.Synk.Interfaces.WorkerServices;

public interface IRoutingProcessing
{
    Task ProcessRoutings(
        JSON_fulldata res,
        List<Guid> allowedRoutings,
        List<RoutingInfo> routingIgnore,
        Dictionary<RoutingInfo, PDFPrintModels> pdfFiles,
        Dictionary<RoutingInfo, byte[]> digitalFiles,
        ISynkFunctions synkFunctions);
}
