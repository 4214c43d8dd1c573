/*
 * Tests how BoxQueryHandler uses the SQLite report log to pick routings from FakeBox. Routings
 * that already succeeded, were completed, are not yet valid or wait for a retry are left out, and
 * at most 50 orders are taken per pass. The handler and the tests share one log context factory,
 * so entries a test writes are what the handler reads next. One test drives a failed print through
 * GetItemsFromBox and ProcessBoxApiResult and then moves its retry time into the past. Another
 * checks that the program's own context factory keeps no disposed context alive.
 */
using BOXBasics.JSONDefinition.JSON_datadetail;
using BOXBasics.JSONDefinition.JSON_enums;
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Helpers.Database;
using Box.Applications.Synk.Interfaces.Models;
using Box.Applications.Synk.Tests.Helpers;
using Box.Applications.Synk.WorkerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.CompilerServices;
using Xunit;

namespace Box.Applications.Synk.Tests;

public class ReportLogTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own FakeBox and log database.
    /// </summary>
    private readonly TestEnv _env = new();
    private readonly Func<IReportLogContext> _logs;
    private readonly BoxQueryHandler _handler;

    public ReportLogTests()
    {
        _logs = _env.LogContextFactory();
        _handler = new BoxQueryHandler(NullLogger<Worker>.Instance, _env.BoxHelpers, _logs, new OSHelper(),
            new RoutingProcessing(NullLogger<Worker>.Instance, _env.BoxHelpers, _logs, _env.Settings), _env.Settings);
    }

    /// <summary>
    /// Names orders A-0, A-1 and so on from the current count, so each report is a separate order.
    /// </summary>
    private JSON_fulldata Add(DateTime? validFrom = null)
    {
        var report = FakeBox.Report("A-" + _env.Box.Reports.Count, "LDT", validFrom: validFrom);
        _env.Box.Reports.Add(report);
        return report;
    }

    private static Guid Routing(JSON_fulldata report) => report.full_routing[0].route_id;

    [Fact]
    public async Task CollectAvailableReports_LeavesOutProcessedFutureAndPutOffRoutings()
    {
        var open = Add();
        var processed = Add();
        var completedLater = Add();
        var future = Add(DateTime.Now.AddDays(1));
        var putOff = Add();
        using (var log = _logs())
        {
            // processed is marked succeeded, completedLater gets a second InitRoutingEntry with
            // true, and putOff gets a processing start, which sets its next try into the future.
            log.InitRoutingEntry(processed.Id, Routing(processed), null, false);
            log.WriteProcessingSucceeded(processed.Id, Routing(processed));
            log.InitRoutingEntry(completedLater.Id, Routing(completedLater), null, false);
            log.InitRoutingEntry(completedLater.Id, Routing(completedLater), null, true);
            log.InitRoutingEntry(putOff.Id, Routing(putOff), null, false);
            log.WriteProcessingStart(putOff.Id, Routing(putOff));
        }

        // Only open is expected: the others are left out for their log entry or, for future,
        // because its validFrom is tomorrow.
        var result = await _handler.CollectAvailableReports(true);

        Assert.Equal([open.Id], result.Keys);
        Assert.Equal([Routing(open)], result[open.Id]);
    }

    [Fact]
    public void WriteProcessingStart_PutsTheNextTryFurtherOffWithEachTry()
    {
        var report = Add();
        using var log = (ReportLogContext)_logs();
        log.InitRoutingEntry(report.Id, Routing(report), null, false);

        log.WriteProcessingStart(report.Id, Routing(report));
        // Seconds until the next try, measured right after each start.
        var firstWait = log.RoutingEntries.Single().NextTryTimestamp - DateTimeOffset.Now.ToUnixTimeSeconds();
        log.WriteProcessingStart(report.Id, Routing(report));
        var secondWait = log.RoutingEntries.Single().NextTryTimestamp - DateTimeOffset.Now.ToUnixTimeSeconds();

        Assert.InRange(firstWait!.Value, 1, 120);
        // Each further start waits longer: with a first wait of 60 s the second must exceed 90 s,
        // and Tries counts both starts.
        Assert.True(secondWait > firstWait + 30);
        Assert.Equal(2, log.RoutingEntries.Single().Tries);
    }

    [Fact]
    public async Task FailedPrint_LeavesTheRoutingForALaterPass()
    {
        var report = FakeBox.Report("A-P", null, type: routingTypes.Print, printer: "Station-L");
        _env.Box.Reports.Add(report);
        // Only the report's PDF endpoint is dead, so the print routing fails while the rest of BOX
        // still answers.
        _env.Box.DeadHosts.Add("box.test/api/reports/" + report.Id + "/pdf");
        var routings = await _handler.CollectAvailableReports(true);
        var exports = new List<ExportModel>();
        var isFirstRun = true;
        var counted = -1;

        _handler.ProcessBoxApiResult(await _handler.GetItemsFromBox(_handler.GetRequestModel(routings.Keys)), routings,
            _env.SynkFunctions(), ref exports, ref isFirstRun, ref counted);

        // After the failure nothing is reported to BOX, and the routing is not offered again while
        // its next try lies ahead.
        Assert.Empty(_env.Box.Updates);
        Assert.Empty(await _handler.CollectAvailableReports(true));
        using (var log = (ReportLogContext)_logs())
        {
            // Moving the next try one second into the past makes the routing available once more.
            log.RoutingEntries.Single().NextTryTimestamp = DateTimeOffset.Now.ToUnixTimeSeconds() - 1;
            log.SaveChanges();
        }

        Assert.Equal([report.Id], (await _handler.CollectAvailableReports(true)).Keys);
    }

    [Fact]
    public async Task CollectAvailableReports_TakesAtMost50OrdersAndTheFilterNamesEachOfThem()
    {
        // 51 orders against a limit of 50 per pass.
        for (var i = 0; i < 51; i++) Add();

        var result = await _handler.CollectAvailableReports(true);
        var filter = _handler.GetRequestModel(result.Keys).FilterDefinition;

        Assert.Equal(50, result.Count);
        Assert.True(_handler.HasRemainingReports);
        // Each selected id must appear in the search filter, since FakeBox returns only reports
        // whose id it finds in the request body.
        Assert.All(result.Keys, id => Assert.Contains(id.ToString(), filter));
    }

    [Fact]
    public void LogContextFactory_OfTheProgram_KeepsNoDisposedContext()
    {
        // Builds the program's real host, so the factory tested is the one Startup registers, not
        // TestEnv's.
        using var host = Startup.CreateHostBuilder(new RuntimeSettings(), null, null, null, "-factory").Build();

        var context = CreateAndDispose(host.Services.GetRequiredService<Func<IReportLogContext>>());
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // A collected context shows that the factory kept no reference to it after disposal.
        Assert.False(context.IsAlive);
    }

    /// <summary>
    /// NoInlining keeps the context's only strong reference in this frame, which has ended before
    /// GC.Collect runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference CreateAndDispose(Func<IReportLogContext> logs)
    {
        using var log = logs();
        return new WeakReference(log);
    }
}
