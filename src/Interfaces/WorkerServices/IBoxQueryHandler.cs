/*
 * Contract of the BOX query side. It covers a connection check, collecting routing ids per report,
 * and building and running the search for those reports. It then hands the results on, updating
 * the export rows, the first-run flag and the call counter through ref parameters.
 */
using Box.Applications.Synk.Interfaces.Models;
using Box.Applications.Synk.Interfaces.Runnables;

namespace Box.Applications.Synk.Interfaces.WorkerServices;

public interface IBoxQueryHandler
{
    bool HasRemainingReports { get; }

    Task<bool> IsBoxConnected();

    Task<Dictionary<Guid, List<Guid>>> CollectAvailableReports(bool hasPdfPath);

    SearchRequestModel GetRequestModel(IEnumerable<Guid> labReportsToProcess);

    Task<SearchResponseModel> GetItemsFromBox(SearchRequestModel searchModel);

    void ProcessBoxApiResult(
        SearchResponseModel resultModel,
        Dictionary<Guid, List<Guid>> allowedRoutings,
        ISynkFunctions synkFunctions,
        ref List<ExportModel> exportData,
        ref bool isFirstRun,
        ref int countedCalls);
}
