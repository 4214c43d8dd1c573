/*
 * Runs a hosted background loop that finds available reports, fetches the matching items through
 * the query handler, processes them with the synk functions and writes a PDF protocol from the
 * export list built up across passes. The constructor loads the configuration and the offline wait
 * settings; a failure there sets a flag that makes ExecuteAsync stop the host on entry. In client
 * mode the loop ends as soon as no reports remain, while in service mode it waits 10 seconds
 * between passes, or a growing wait while offline. When a PARID: argument is given, each pass
 * first checks that the parent process still exists and stops the host if not.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Box.Applications.Synk.Interfaces;
using Box.Applications.Synk.Interfaces.Helpers;
using Box.Applications.Synk.Interfaces.Runnables;
using Box.Applications.Synk.Interfaces.WorkerServices;

namespace Box.Applications.Synk
{
    public class Worker : BackgroundService, IWorker
    {
        /// <summary>
        /// Assigned only in the constructor; true when the configuration check fails or loading it
        /// throws.
        /// </summary>
        private readonly bool _wantsToEnd = false;
        /// <summary>
        /// When false, every pass skips querying entirely, and it stays false if the factory or a
        /// config call throws.
        /// </summary>
        private readonly bool _hasConfigs;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly ILogger<IWorker> _logger;
        private readonly ISynkFunctions _synkFunctions;
        private readonly Func<IPdfProtocolCreator> _pdfProtocolCreatorFactory;
        private readonly IOSHelper _osHelper;
        private readonly IBoxQueryHandler _boxQueryHandler;
        private readonly IRuntimeSettings _settings;

        /// <summary>
        /// Wait used by WaitForNextRun after an offline pass; HandleOfflineState raises it step by
        /// step or sets it to the configured value.
        /// </summary>
        private int _offlineWaitInS;
        private int _offlineWaitTotalInS;

        /// <summary>
        /// Lets CheckParentProcess log the parent id and the missing-config note on the first pass
        /// only.
        /// </summary>
        private bool _firstInfo = true;

        /// <summary>
        /// Lets HandleOfflineState restart the backoff from zero at the start of an offline streak.
        /// </summary>
        private bool _wasOnline = true;
        private bool _offlineDefaultBehaviour = true;

        public Worker(
            ILogger<Worker> logger,
            IHostApplicationLifetime hostApplicationLifetime,
            IOSHelper osHelper,
            IBoxQueryHandler boxQueryHandler,
            IRuntimeSettings settings,
            Func<ISynkFunctions> synkFunctionsFactory,
            Func<IPdfProtocolCreator> pdfProtocolCreatorFactory)
        {
            _logger = logger;
            _hostApplicationLifetime = hostApplicationLifetime;
            _osHelper = osHelper;
            _boxQueryHandler = boxQueryHandler;
            _settings = settings;
            _pdfProtocolCreatorFactory = pdfProtocolCreatorFactory;
            // The client name appears only in the log messages below.
            var client = _settings.IsService ? "Service" : "SynkClient";
            try
            {
                _synkFunctions = synkFunctionsFactory.Invoke();
                if (!_synkFunctions.CheckSynkConfig()) // Config überprüfen
                {
                    _logger.LogError("Keine Synk-Konfiguration gefunden! {clientName} wird beendet.", client);
                    _wantsToEnd = true;
                }

                // Runs even when CheckSynkConfig returned false, so _hasConfigs is still set in
                // that case.
                _hasConfigs = _synkFunctions.HasConfigs(); // wegen sql initialisierung muss dies gecheckt werden
            }
            catch (Helpers.OfflineException)
            {
                _logger.LogError("Synk-Konfiguration konnte nicht geladen werden: Client ist offline! {clientName} wird beendet.", client);
                _wantsToEnd = true;
            }
            catch (Exception)
            {
                _logger.LogError("Synk-Konfiguration konnte nicht geladen werden! {clientName} wird beendet.", client);
                _wantsToEnd = true;
            }

            // bool.TryParse writes false on failure, so a missing or unparsable setting turns the
            // default behaviour off and the fixed duration is read next.
            _ = bool.TryParse(settings.Configuration.GetSection("BoxApi").GetValue<string>("OfflineWaitDurationUseDefault"), out _offlineDefaultBehaviour);
            if (!_offlineDefaultBehaviour)
            {
                // int.TryParse yields 0 on failure, so a missing value or "abc" lands in the check
                // below and restores the default behaviour with a warning.
                _ = int.TryParse(settings.Configuration.GetSection("BoxApi").GetValue<string>("OfflineWaitDuration"), out _offlineWaitTotalInS);
                if (_offlineWaitTotalInS <= 0)
                {
                    _logger.LogWarning("Fehler in der Konfiguration des Offline-Verhaltens! Nutze das Standard-Verhalten.");
                    _offlineDefaultBehaviour = true;
                }
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // StopWorker cancels the stopping token, so execution falls through and the loop
            // condition below ends the run.
            if (_wantsToEnd)
            {
                StopWorker(stoppingToken);
            }

            var isFirstRun = true;
            // -1 means nothing was transferred, which LogShutdown prints as "keine"; this counter,
            // isFirstRun and the export list are passed by ref each pass, so they build up over
            // the whole run.
            var countedCalls = -1;
            var exportModelList = new List<Interfaces.Models.ExportModel>();

            while (!stoppingToken.IsCancellationRequested)
            {
                // When the parent is gone the host has been stopped, and continue lets the loop
                // condition see the cancellation.
                if (CheckParentProcess(stoppingToken))
                {
                    continue;
                }

                _logger.LogInformation("Worker gestartet: {time}", DateTimeOffset.Now);

                var hasFollowersOrAttachements = false;
                var isOffline = false;

                try
                {
                    if (_hasConfigs) // skippe, wenn keine Configs da sind
                    {
                        var hasConnection = await _boxQueryHandler.IsBoxConnected();

                        // A client without connection stops the host; a service carries on, and
                        // only an OfflineException from the calls below marks the pass offline.
                        if (!hasConnection && !_settings.IsService)
                        {
                            StopWorker(stoppingToken);
                        }

                        // Reached only when the connection check did not throw, so an
                        // OfflineException from the later calls restarts the backoff at 60
                        // seconds.
                        _wasOnline = true;

                        var dict = await _boxQueryHandler.CollectAvailableReports(_synkFunctions.CheckForPdfPath());

                        hasFollowersOrAttachements = _boxQueryHandler.HasRemainingReports;

                        if (dict.Any())
                        {
                            var requestModel = _boxQueryHandler.GetRequestModel(dict.Keys);
                            var result = await _boxQueryHandler.GetItemsFromBox(requestModel);

                            _boxQueryHandler.ProcessBoxApiResult(result, dict, _synkFunctions, ref exportModelList, ref isFirstRun, ref countedCalls);

                            // A null result counts as having no followers, leaving only the
                            // handler's remaining reports.
                            hasFollowersOrAttachements = _boxQueryHandler.HasRemainingReports || (result?.HasFollowers ?? false);
                        }

                        // A new creator is made each pass and fed the whole accumulated list, even
                        // when no reports were found this time.
                        var pdfProtocolCreator = _pdfProtocolCreatorFactory.Invoke();
                        pdfProtocolCreator.CreateSaveOpenProtocol(exportModelList);
                    }
                }
                catch (Helpers.OfflineException)
                {
                    // Only OfflineException is caught here; any other exception leaves
                    // ExecuteAsync.
                    isOffline = true;
                }

                // Bei Offline: Wartezeit schrittweise erhöhen (mit Maximum) oder konfigurierte Wartezeit nutzen
                if (isOffline)
                {
                    HandleOfflineState();
                }

                if (!_settings.IsService)
                {
                    // An offline client also ends here, since the flag stays false when the query
                    // throws.
                    if (!hasFollowersOrAttachements)
                    {
                        LogShutdown(countedCalls); // Simpelshutdown
                        if (!_settings.IsSilent)
                        {
                            // Silent mode skips the key wait so the client can end unattended.
                            WaitForKeyPress();
                        }

                        StopWorker(stoppingToken);
                        continue;
                    }
                }

                // Checked again after the work, so a parent that ended during the pass stops the
                // host before any wait.
                if (StopIfParentStopped(stoppingToken))
                {
                    continue;
                }

                // A client with remaining reports goes straight into the next pass without delay.
                if (!_settings.IsService)
                {
                    continue;
                }

                await WaitForNextRun(stoppingToken, isOffline);
            }
        }

        /// <summary>
        /// Repeats the parent check of CheckParentProcess without its logging; GetProcessById
        /// throws when no process has the id, so the catch is the usual path that stops the host.
        /// </summary>
        private bool StopIfParentStopped(CancellationToken stoppingToken)
        {
            if (_settings.CmdlineArgs.Any(x => x.StartsWith("PARID:")))
            {
                // For "PARID:1234", Split(":")[1] gives "1234".
                var parentid = int.Parse(_settings.CmdlineArgs.FirstOrDefault(x => x.StartsWith("PARID:"))!.Split(":")[1]);
                try
                {
                    if (Process.GetProcessById(parentid) == null)
                    {
                        StopWorker(stoppingToken);
                        return true;
                    }
                }
                catch
                {
                    StopWorker(stoppingToken);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Task.Delay is given the stopping token, so a shutdown during the wait ends it with a
        /// cancellation exception instead of waiting it out.
        /// </summary>
        private async Task WaitForNextRun(CancellationToken stoppingToken, bool isOffline)
        {
            if (isOffline)
            {
                _logger.LogWarning("Service ist offline! Warte {sec} Sekunden vor dem nächsten Versuch.", _offlineWaitInS);
                // Seconds are turned into milliseconds, e.g. a 120-second wait becomes
                // Task.Delay(120000).
                await Task.Delay(_offlineWaitInS * 1000, stoppingToken);
            }
            else
            {
                _logger.LogInformation("Warte 10 Sekunden");
                await Task.Delay(10000, stoppingToken);
            }
        }

        /// <summary>
        /// Windows gets the umlaut spelling and other platforms the "ue" form; -1 is written as
        /// "keine".
        /// </summary>
        private void LogShutdown(int countedCalls)
        {
            if (_osHelper.IsOSPlatform(OSPlatform.Windows))
            {
                _logger.LogInformation((countedCalls == -1 ? "keine " : countedCalls.ToString()) + " Befunde übertragen, SynkClient wird beendet");
            }
            else
            {
                _logger.LogInformation((countedCalls == -1 ? "keine" : countedCalls.ToString()) + " Befunde uebertragen, SynkClient wird beendet");
            }
        }

        private void WaitForKeyPress()
        {
            // On macOS the key wait is skipped.
            if (!_osHelper.IsOSPlatform(OSPlatform.OSX))
            {
                _logger.LogInformation("Bitte Taste drücken!");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Default backoff trace: the first offline pass after being online goes 0 to 60 seconds,
        /// then 120, 180, 240, 300, and stays at 300; with the default behaviour off the configured
        /// duration is used each time. A client only logs here, because ExecuteAsync shuts it down.
        /// </summary>
        private void HandleOfflineState()
        {
            if (_settings.IsService)
            {
                if (_wasOnline)
                {
                    _offlineWaitInS = 0;
                }

                try
                {
                    // The catch below falls back to the same 60-second stepping with the
                    // 300-second cap.
                    _offlineWaitInS = _offlineDefaultBehaviour ? Math.Min(_offlineWaitInS + 60, 300) : _offlineWaitTotalInS;
                }
                catch
                {
                    _offlineWaitInS = Math.Min(_offlineWaitInS + 60, 300);
                }

                _wasOnline = false;
            }
            else
            {
                _logger.LogError("SynkClient ist offline und wird beendet!");
            }
        }

        private bool CheckParentProcess(CancellationToken stoppingToken)
        {
            if (_settings.CmdlineArgs.Any(x => x.StartsWith("PARID:")))
            {
                var parentid = int.Parse(_settings.CmdlineArgs.FirstOrDefault(x => x.StartsWith("PARID:"))!.Split(":")[1]);
                if (_firstInfo)
                {
                    _logger.LogInformation("Checke Parentprozess {id}", parentid);
                    if (!_hasConfigs)
                    {
                        _logger.LogInformation("Keine Konfigurationen vorhanden. System fragt keine Befunde ab!");
                    }

                    _firstInfo = false;
                }

                try
                {
                    if (Process.GetProcessById(parentid) == null)
                    {
                        StopWorker(stoppingToken);
                        return true;
                    }
                }
                catch
                {
                    StopWorker(stoppingToken);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// StopAsync cancels the token given to ExecuteAsync and is not awaited; StopApplication
        /// then asks the host to shut down.
        /// </summary>
        private void StopWorker(CancellationToken stoppingToken)
        {
            StopAsync(stoppingToken);
            _hostApplicationLifetime.StopApplication();
        }
    }
}
