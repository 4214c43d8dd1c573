/*
 * Sorts the routings of one BOX document into collections owned by the caller: digital exports
 * with their PDF bytes, station prints with PDF and printer definition, and routings dropped by a
 * date cutoff setting. ProcessRoutings filters to allowed, unexecuted, non-ignored Print or
 * Digital routings and records a processing start for each. It then adds the routing to the ignore
 * list or dispatches it to the digital or print handler. The caller reads the filled collections
 * after every document has been processed.
 */
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.JSONDefinition.JSON_enums;
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Helpers.Database;
using Box.Applications.Synk.Interfaces.Helpers;
using Box.Applications.Synk.Interfaces.Models;
using Box.Applications.Synk.Interfaces.Runnables;
using Box.Applications.Synk.Interfaces.WorkerServices;

namespace Box.Applications.Synk.WorkerServices;

public class RoutingProcessing : IRoutingProcessing
{
    private readonly IRuntimeSettings _settings;
    private readonly ILogger          _logger;
    private readonly IBoxHelpers      _boxHelpers;
    private readonly Func<IReportLogContext> _logContextFactory;

    public RoutingProcessing(ILogger<Worker> logger, IBoxHelpers boxHelpers, Func<IReportLogContext> logContextFactory, IRuntimeSettings settings)
    {
        _settings = settings;
        _boxHelpers = boxHelpers;
        _logger = logger;
        _logContextFactory = logContextFactory;
    }

    /// <summary>
    /// Skips routings not in allowedRoutings, of another type, already executed or marked to be
    /// ignored; the job is logged once, before its first routing that passes.
    /// </summary>
    public async Task ProcessRoutings(
        JSON_fulldata res, 
        List<Guid> allowedRoutings,
        List<RoutingInfo> routingIgnore,
        Dictionary<RoutingInfo, PDFPrintModels> pdfFiles,
        Dictionary<RoutingInfo, byte[]> digitalFiles,
        ISynkFunctions synkFunctions)
    {
        var hasLoggedJobWork = false;
            // Only consider the valid entries
        using var logContext = _logContextFactory.Invoke();
        foreach (var routVal in res.full_routing
                .Where(r => 
                    allowedRoutings.Contains(r.route_id)
                    && r.route_type is routingTypes.Print
                    or routingTypes.Digital))
        {
            if (routVal.route_executed.HasValue || logContext.ToBeIgnored(res.Id, routVal.route_id))
            {
                continue;
            }

            if (!hasLoggedJobWork)
            {
                _logger.LogInformation("Bearbeite Auftrag " + res.full_maindetail.main_uniqueJobID);
                hasLoggedJobWork = true;
            }
            
            // The start is recorded before the date check, so routings later dropped as ignored
            // also have a start entry.
            logContext.WriteProcessingStart(res.Id, routVal.route_id);

            // In case of using the 'ignore order before date' setting, we check here
            if (MayIgnoreRouting(res))
            {
                // The cutoff depends only on the document, so a document before it sends each
                // passing routing here and logs the discard once per routing.
                AddIgnoredRouting(routingIgnore, res, routVal);
                continue;
            }
                    
            // Processing the actual supported types of routings
            switch (routVal.route_type)
            {
                case routingTypes.Digital:
                    await ProcessDigitalRouting(res, routVal, digitalFiles, synkFunctions);
                    break;
                case routingTypes.Print:
                    await ProcessStationPrintRouting(res, routVal, pdfFiles);
                    break;
                // this should be unreachable
                default: continue;
            }
        }
    }

    private static void AddIgnoredRouting(
        List<RoutingInfo> routingIgnore, 
        JSON_fulldata res,
        JSON_routing routVal)
    {
        routingIgnore.Add(new RoutingInfo
        {
            DocumentId = res.Id,
            RoutingID = routVal.route_id,
            SubType = routVal.route_subtypedetail,
            JCont = res
        });
    }

    /// <summary>
    /// True only when SETDT is set, parses with DateTime.Parse under the current culture, and
    /// main_befDate is earlier; a value that fails to parse, or any other exception, leaves the
    /// routing to be processed normally.
    /// </summary>
    private bool MayIgnoreRouting(JSON_fulldata res)
    {
        var mayIgnore = false;
        if (_settings.SETDT != null)
        {
            try
            {
                var dt = res.full_maindetail.main_befDate;
                if (dt < DateTime.Parse(_settings.SETDT))
                {
                    _logger.LogInformation("Auftragsrouting wird verworfen: " + res.full_maindetail.main_uniqueJobID);
                    mayIgnore = true;
                }
            }
            catch
            {
                // pass
            }
        }

        return mayIgnore;
    }

    private async Task ProcessDigitalRouting(
        JSON_fulldata res, 
        JSON_routing routVal, 
        Dictionary<RoutingInfo, byte[]> digitalFiles, 
        ISynkFunctions synkFunctions)
    {
        // SubType prefers route_subtypedetail; when that is null or empty it falls back to
        // route_subtype with LDT mapped to LDT2, so subtype LDT gives LDT2 and subtype X stays X.
        var routInfo = new RoutingInfo
                       {
                           DocumentId = res.Id,
                           RoutingID = routVal.route_id,
                           SubType   = string.IsNullOrEmpty(routVal.route_subtypedetail)
                                           ? routVal.route_subtype == "LDT"
                                                 ? "LDT2"
                                                 : routVal.route_subtype
                                           : routVal.route_subtypedetail,
                           JCont = res
                       };
        try
        {
            digitalFiles.Add(routInfo, await _boxHelpers.GetPdfByteArrayAsync(res));
        }
        catch (Exception)
        {
            _logger.LogInformation("PDF Befund fehlt, Auftrag wird ohne PDF geladen " + routInfo.JCont.full_maindetail.main_AuftragsID);
            // Any failure to fetch the PDF, OfflineException included, still queues the routing
            // with an empty byte array, so it is exported without a PDF.
            digitalFiles.Add(routInfo, Array.Empty<byte>());
        }

        // When ChkSubLabOrigin returns true for the origin id, no sub-lab classes are fetched;
        // otherwise a failure to load them is only logged and the export stays queued.
        if (synkFunctions.ChkSubLabOrigin(res.full_maindetail.main_OriginID))
        {
            return;
        }
        
        try
        {
            var subLabClasses = await _boxHelpers.GetSubLabClassAsync(res.full_maindetail.main_OriginID);
            synkFunctions.SetSubLabClasses(subLabClasses, res.full_maindetail.main_OriginID);
        }
        catch (Exception)
        {
            _logger.LogInformation("Konnte SubLabClasses nicht laden, versuche dies zu ignorieren " + routInfo.JCont.full_maindetail.main_AuftragsID);
        }
    }

    /// <summary>
    /// Unlike the digital path, a failed PDF fetch drops the routing: it is not added to pdfFiles,
    /// so it never reaches PrintPdfs. An OfflineException propagates to the caller.
    /// </summary>
    private async Task ProcessStationPrintRouting(
        JSON_fulldata res, 
        JSON_routing routVal, 
        Dictionary<RoutingInfo, PDFPrintModels> pdfFiles)
    {
        try
        {
            var pdfModel = new PDFPrintModels
            {
                PDFArray = await _boxHelpers.GetPdfByteArrayAsync(res),
                PrintDef = routVal.route_printerDefinition
            };

            var routInfo = new RoutingInfo
            {
                DocumentId = res.Id,
                RoutingID = routVal.route_id,
                SubType = routVal.route_subtypedetail,
                JCont = res
            };

            pdfFiles.Add(routInfo, pdfModel);
        }
        catch (Exception e) when (e is not OfflineException)
        {
            _logger.LogInformation("PDF Befund fehlt, Auftrag kann nicht gedruckt werden");
        }
    }
}
