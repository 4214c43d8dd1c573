/*
 * Contract for the calls this client makes to the BOX server, from a connectivity check and
 * reading its configuration to searching reports, fetching PDFs and writing a report's routing
 * back. Every member returns a Task, so callers await all of them the same way.
 */
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.SubLabs;
using Box.Applications.Synk.Interfaces.Models;

namespace Box.Applications.Synk.Interfaces.Helpers;

public interface IBoxHelpers
{
    Task<bool> IsConnectedAndServerOk();

    Task<SynkConfigModel> GetSynkConfigAsync();

    Task<GetSynkRoutingsResponseModel> GetRoutingsAsync(bool hasPdfPath);

    Task<SearchResponseModel> GetQueryAsync(SearchRequestModel searchModel);

    Task<byte[]> GetPdfByteArrayAsync(JSON_fulldata report);

    Task<byte[]> GetPdfByteArrayAsync(PdfFromHtmlRequestModel request);

    Task<List<SubLabClass>> GetSubLabClassAsync(string originId);

    Task UpdateRoutingAsync(JSON_fulldata report, Guid routingId, List<Guid> additionalRoutingIds);
}
