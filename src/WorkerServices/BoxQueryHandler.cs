/*
 * Picks the BOX reports that still have open print or digital routings, fetches them, hands them
 * to the routing processor and reports the outcome back to BOX. CollectAvailableReports builds a
 * map of up to 50 document ids to their routing ids. GetRequestModel turns the map's keys into a
 * rendered Mongo filter, GetItemsFromBox runs that query, and ProcessBoxApiResult processes the
 * returned documents and ends with UpdateRoutings. Each step records routing state in a fresh
 * report log context from the injected factory. ProcessBoxApiResult needs the map from
 * CollectAvailableReports because it looks up each returned document's allowed routings in it.
 */
using System.Runtime.InteropServices;
using BOXBasics.JSONDefinition.JSON_enums;
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Helpers.Database;
using Box.Applications.Synk.Interfaces.Helpers;
using Box.Applications.Synk.Interfaces.Models;
using Box.Applications.Synk.Interfaces.MongoDb;
using Box.Applications.Synk.Interfaces.Runnables;
using Box.Applications.Synk.Interfaces.WorkerServices;
using Box.Applications.Synk.MongoDb;
using MongoDB.Driver;
using Box.Applications.Synk.Helpers.Extensions;

namespace Box.Applications.Synk.WorkerServices
{
    public class BoxQueryHandler : IBoxQueryHandler
    {
        private readonly ILogger<Worker>        _logger;
        private readonly IOSHelper              _osHelper;
        private readonly IBoxHelpers            _boxHelpers;
        private readonly IRoutingProcessing     _routingProcessor;
        private readonly IRuntimeSettings       _settings;
        /// <summary>
        /// Each Invoke yields a new report log context; every method here disposes the one it
        /// creates when its scope ends, and ProcessBoxApiResult opens one per routing.
        /// </summary>
        private readonly Func<IReportLogContext> _logContextFactory;
        
        public async Task<bool> IsBoxConnected() => await _boxHelpers.IsConnectedAndServerOk();
        /// <summary>
        /// Set only by CollectAvailableReports: cleared at its start and raised when the
        /// 50-document cap stopped the scan with documents left.
        /// </summary>
        public bool HasRemainingReports { get; private set; }

        public BoxQueryHandler(
            ILogger<Worker> logger, 
            IBoxHelpers boxHelpers, 
            Func<IReportLogContext> logContextFactory, 
            IOSHelper osHelper, 
            IRoutingProcessing routingProcessor, 
            IRuntimeSettings settings)
        {
            _logger = logger;
            _boxHelpers = boxHelpers;
            _osHelper = osHelper;
            _routingProcessor = routingProcessor;
            _settings = settings;
            _logContextFactory = logContextFactory;
        }
        
        /// <summary>
        /// Returns document id mapped to routing ids, keeping only routings the log context does
        /// not mark to be ignored; hasPdfPath is passed unchanged to GetRoutingsAsync.
        /// </summary>
        public async Task<Dictionary<Guid, List<Guid>>> CollectAvailableReports(bool hasPdfPath)
        {
            HasRemainingReports = false;
            GetSynkRoutingsResponseModel routings;
            try
            {
                routings = await _boxHelpers.GetRoutingsAsync(hasPdfPath);
            }
            catch (Exception e)
            {
                _logger.LogStacktraceToDebug(e, "Could not retrieve routing infos from BOX!", LogLevel.Critical);
                // Rethrown after logging, so the caller sees the failure rather than an empty map.
                throw;
            }

            var result = new Dictionary<Guid, List<Guid>>();
            
            using (var logContext = _logContextFactory.Invoke())
            {
                foreach (var (docGuid, possibleRoutings) in routings.Results)
                {
                    // The cap is checked before each further document, so only documents that kept
                    // at least one routing count toward 50; once 50 are collected, any next
                    // document sets HasRemainingReports, even one whose routings would all be
                    // ignored.
                    if (result.Count >= 50)
                    {
                        HasRemainingReports = true;
                        break;
                    }
                    
                    var ids = new List<Guid>();
                    foreach (var (routingId, validFrom) in possibleRoutings)
                    {
                        // Every offered routing is registered as open in the log before the ignore
                        // check, including those then skipped.
                        logContext.InitRoutingEntry(
                            reportGuid:  docGuid, 
                            routeGuid:   routingId, 
                            validFrom:   validFrom, 
                            isCompleted: false);

                        if (!logContext.ToBeIgnored(docGuid, routingId))
                        {
                            ids.Add(routingId);
                        }
                    }

                    // Documents whose routings were all ignored are left out of the map entirely.
                    if (ids.Any())
                    {
                        result.Add(docGuid, ids);
                    }
                }
                // Logs the server totals; the non-Windows text spells ä as ae.
                _logger.LogInformation(
                    _osHelper.IsOSPlatform(OSPlatform.Windows) 
                        ? "In BOX vorhanden: {auftr} Aufträge mit {bef} Befunden." 
                        : "In BOX vorhanden: {auftr} Auftraege mit {bef} Befunden.", 
                    routings.Reports, 
                    routings.Routings);
            
                // Logs what will be processed, e.g. 3 documents keeping 2, 1 and 1 routings give 3
                // and 4.
                _logger.LogInformation(
                    _osHelper.IsOSPlatform(OSPlatform.Windows) 
                        ? "Abgearbeitet werden {auftrDo} Aufträge mit {befDo} Befunden." 
                        : "Abgearbeitet werden {auftrDo} Auftraege mit {befDo} Befunden.", 
                    result.Count, 
                    result.Values.SelectMany(x => x).Count()
                );
            
                if (result.Count == 0)
                {
                    _logger.LogInformation("  ==> Nichts zu tun.");
                }
            }

            return result;
        }
        
        /// <summary>
        /// Returns null for empty input, which GetItemsFromBox turns into a null response.
        /// Otherwise it ORs one Id equality filter per report, wraps that in a one-element AND and
        /// renders it to a string; three ids give Or(Id==a, Id==b, Id==c). Limit 50 matches the cap
        /// in CollectAvailableReports.
        /// </summary>
        public SearchRequestModel GetRequestModel(IEnumerable<Guid> labReportsToProcess)
        {
            // Materialized once so Any and Select do not enumerate the input twice.
            var reports = labReportsToProcess.ToList();
            if (!reports.Any())
            {
                return null;
            }

            var reportFilters = reports
                .Select(report => 
                    Builders<LabReportWorkFlow>
                        .Filter.Where(workflow => workflow.Id == report))
                .ToList();
            
            var mainFilter = new List<FilterDefinition<LabReportWorkFlow>>
            {
                Builders<LabReportWorkFlow>.Filter.Or(reportFilters)
            };
            
            return new SearchRequestModel
            {
                FilterDefinition = Builders<LabReportWorkFlow>.Filter.And(mainFilter).RenderToString(),
                WithRendering = false,
                Limit = 50,
                Skip = 0
            };
        }
        
        /// <summary>
        /// Null in gives null out. Any failure other than OfflineException is logged and also
        /// yields null, so callers must handle a null response; an OfflineException reaches the
        /// caller.
        /// </summary>
        public async Task<SearchResponseModel> GetItemsFromBox(SearchRequestModel searchModel)
        {
            if (searchModel == null)
            {
                return null;
            }
            
            SearchResponseModel resultModel = null;
            try
            {
                _logger.LogInformation("Hole Befunde");
                resultModel = await _boxHelpers.GetQueryAsync(searchModel);
            }
            catch (Exception e) when (e is not OfflineException)
            {
                _logger.LogInformation("Fehler beim Abrufen von Befunden!");
                _logger.LogDebug(e.Message);
            }

            return resultModel;
        }

        /// <summary>
        /// Keeps returned documents that still have an open, non-ignored Print or Digital routing
        /// and lets the routing processor sort their routings into PDF prints, digital exports and
        /// ignored entries. It then runs printing and export through synkFunctions and reports
        /// every resulting routing back via UpdateRoutings. exportData is filled by those calls,
        /// and isFirstRun is cleared after the first digital export. Nothing happens when
        /// resultModel is null or has no results.
        /// </summary>
        public void ProcessBoxApiResult(
            SearchResponseModel    resultModel,
            Dictionary<Guid,
                List<Guid>>     allowedRoutings,
            ISynkFunctions         synkFunctions,
            ref List<ExportModel> exportData, 
            ref bool               isFirstRun,
            ref int                countedCalls
            )
        {
            if (resultModel is { Results.Count: > 0 })
            {
                var routingEntries = resultModel.Results
                    .Where(res =>
                    {
                        var hasOpenRouting = false;
                        foreach (var routing in res.full_routing.Where(r => r.route_type is routingTypes.Print or routingTypes.Digital))
                        {
                            // A separate log context is opened and disposed for each routing, also
                            // when the loop continues.
                            using var logContext = _logContextFactory.Invoke();
                            // We check if the routing was already executed.
                            if (routing.route_executed.HasValue)
                            {
                                // Executed routings are recorded as completed and never make the
                                // document count as open.
                                logContext.InitRoutingEntry(
                                    reportGuid:  res.Id, 
                                    routeGuid:   routing.route_id, 
                                    validFrom:   routing.route_validFrom, 
                                    isCompleted: true);

                                continue;
                            }
                            
                            // If the routing was not yet executed, we mark it as a new entry.
                            logContext.InitRoutingEntry(
                                reportGuid:  res.Id, 
                                routeGuid:   routing.route_id, 
                                validFrom:   routing.route_validFrom, 
                                isCompleted: false);

                            // In this case we intent to execute the routing, because it was not completed yet.
                            if (!logContext.ToBeIgnored(res.Id, routing.route_id))
                            {
                                hasOpenRouting = true;
                            }
                        }

                        return hasOpenRouting;
                    })
                    .ToList();
                
                var pdfFiles     = new Dictionary<RoutingInfo, PDFPrintModels>();
                var digitalFiles = new Dictionary<RoutingInfo, byte[]>();
                var routingIgnore = new List<RoutingInfo>();
                foreach (var res in routingEntries)
                {
                    // Each call is blocked on with Wait, so documents run one after another.
                    // allowedRoutings[res.Id] throws KeyNotFoundException for a document that is
                    // not a key of the map, so resultModel must come from a request built from
                    // that map's keys.
                    _routingProcessor.ProcessRoutings(
                        res: res, 
                        allowedRoutings: allowedRoutings[res.Id], 
                        routingIgnore: routingIgnore, 
                        pdfFiles: pdfFiles, 
                        digitalFiles: digitalFiles,
                        synkFunctions: synkFunctions
                    ).Wait();
                }

                var returnValues = new List<RoutingInfo>();
            
                if (pdfFiles.Count > 0)
                {
                    returnValues.AddRange(synkFunctions.PrintPdfs(pdfFiles, ref exportData));
                }
                if (digitalFiles.Count > 0)
                {
                    // ExportDigital gets doExport true in service mode or on the first run; after
                    // the first batch with digital files, non-service runs pass false.
                    var doExport = _settings.IsService || isFirstRun;
                    returnValues.AddRange(synkFunctions.ExportDigital(digitalFiles, doExport, ref exportData));
                    isFirstRun = false;
                }
                if (routingIgnore.Count > 0)
                {
                    // Ignored routings are reported back too, so their status is updated with the
                    // printed and exported ones.
                    returnValues.AddRange(routingIgnore);
                }

                // Blocks on the async update; its returned count replaces countedCalls.
                countedCalls = UpdateRoutings(returnValues, countedCalls).Result;
            }
        }

        /// <summary>
        /// Sends routing status to BOX with one update call per document that covers all of that
        /// document's returned routings, logs success per routing and returns the adjusted call
        /// count.
        /// </summary>
        private async Task<int> UpdateRoutings(List<RoutingInfo> retVals, int countedCalls)
        {
            // Instantiate the log and little helper List for earmarking which entries were inserted
            // into the log to prevent double-entries with Sublabs
            using var logContext = _logContextFactory.Invoke();

            // only handle retVals if there are retVals
            if (retVals.Count > 0)
            {
                // only consider retVals that haven't been processed already
                var whereRun = new List<(Guid, Guid)>();
                // The Where is evaluated lazily, so pairs added to whereRun in the loop body skip
                // later entries of the same document. Example: document A with r1 and r2 gives one
                // UpdateRoutingAsync(A, r1, [r1, r2]) and r2 is skipped; if that call throws,
                // nothing is added and r2 gets its own attempt with the same list.
                // OfflineException is not caught and leaves the method.
                foreach (var rInfo in retVals.Where(r => !whereRun.Contains((r.JCont.Id, r.RoutingID))))
                {
                    try
                    {
                        // while processing routing
                        // we need to look if subLabStarts are found
                        // so we can also complete their routings
                        // we'll therefor forward them all
                        var additionalGuid = retVals
                            .Where(x => 
                                x.JCont.Id == rInfo.JCont.Id)
                            .Select(retObjects => retObjects.RoutingID)
                            .ToList();
                        
                        await _boxHelpers.UpdateRoutingAsync(rInfo.JCont, rInfo.RoutingID, additionalGuid);
                        logContext.WriteProcessingSucceeded(rInfo.JCont.Id, rInfo.RoutingID);
                        
                        // add all Guids to the earmark list
                        // to ensure there are no double entries in the log
                        foreach (var snglAdd in additionalGuid.Where(snglAdd => !whereRun.Contains((rInfo.JCont.Id, snglAdd))))
                        {
                            whereRun.Add((rInfo.JCont.Id, snglAdd));
                            logContext.WriteProcessingSucceeded(rInfo.JCont.Id, snglAdd);
                        }
                    }
                    catch (Exception e) when (e is not OfflineException)
                    {
                        _logger.LogInformation("Fehler beim Setzen des Routingstatus {job} ({routing})", 
                                               rInfo.JCont.full_maindetail.main_AuftragsID,
                                               rInfo.RoutingID);
                        _logger.LogDebug(e.Message);
                    }
                    
                }
                
                // getting the routings might fail which would set the start to -1
                // we won't count this as processing the job
                if (!_settings.IsService)
                {
                    // Only outside service mode: a start value of -1 is first lifted to 0, then
                    // every returned routing counts, failed updates included. Example: -1 with 3
                    // routings gives 3, and 5 with 3 gives 8. With no routings the value comes
                    // back unchanged.
                    countedCalls         += countedCalls == -1 ? 1 : 0;
                    countedCalls         += retVals.Count;
                }
            }

            return countedCalls;
        }
    }
}
