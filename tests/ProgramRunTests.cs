/*
 * Runs the whole program in-process against a FakeBox. The client runs cover export, print,
 * protocol, the loader swap and report-back, and runs ended by a missing config, an offline BOX or
 * a gone parent. A service run keeps retrying while offline. Each run reads the program's own log
 * file back and checks its lines together with the files written and the calls FakeBox saw. Log
 * file and report log database lie beside the program under names taken from the test name, so Run
 * clears them first and RunAgain keeps them.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using BOXBasics.JSONDefinition.JSON_enums;
using Box.Applications.Synk.Interfaces.Models;
using Box.Applications.Synk.Tests.Helpers;
using Xunit;

namespace Box.Applications.Synk.Tests;

/// <summary>
/// Whole runs of the program through <see cref="Program.RunTest"/>; one at a time, as the program keeps static state.
/// </summary>
[Collection("Program")]
public class ProgramRunTests
{
    /// <summary>
    /// Folder of the program's assembly; the log folder, report log database, printer spool and
    /// loader file all lie beneath it.
    /// </summary>
    private static readonly string ProgramDir = Path.GetDirectoryName(typeof(Program).Assembly.Location)!;

    /// <summary>
    /// One log file per test name and day, dated as yyyyMMdd, under App_Data/logs.
    /// </summary>
    private static string LogFile(string testname) =>
        Path.Combine(ProgramDir, "App_Data", "logs", "log" + testname + DateTime.Now.ToString("yyyyMMdd") + ".txt");

    /// <summary>
    /// Deletes the report log database and the day's log first, so the run starts with nothing
    /// already handled.
    /// </summary>
    private static string Run(FakeBox box, string testname, params string[] args)
    {
        File.Delete(Path.Combine(ProgramDir, "reportlog" + testname + ".db"));
        Directory.CreateDirectory(Path.GetDirectoryName(LogFile(testname))!);
        File.Delete(LogFile(testname));
        return RunAgain(box, testname, args);
    }

    private static string RunAgain(FakeBox box, string testname, params string[] args)
    {
        // Every run gets -noST, silent and a freshly written settings file ahead of the test's own
        // arguments; RunTest returns when the run ends, and its log is read afterwards.
        Program.RunTest(["-noST", "silent", "-appsettings", FakeBox.WriteSettings(testname), .. args], box, testname: testname);
        return File.ReadAllText(LogFile(testname));
    }

    [Fact]
    public void ClientRun_ExportsPrintsReportsBackAndHandlesNoRoutingTwice()
    {
        var env = new TestEnv();
        var box = env.Box;
        box.Config.ProtocolEnabled = true;
        box.Config.ProtocolPath = Path.Combine(env.Dir, "protokoll");
        box.Config.ProtocolFileScheme = "protokoll.pdf";
        // The export program is sh writing one line into export.log, so the test can see that it
        // was started; this needs sh on the path.
        box.Config.ExportProgram = "sh";
        box.Config.ExportArguments = $"-c \"echo started >> {env.Dir}/export.log\"";
        var first = FakeBox.Report("A-1", "LDT");
        // Two reports for order A-1 must end up in a single A-1.ldt holding both job ids, with
        // 80008220 occurring exactly once.
        var second = FakeBox.Report("A-1", "LDT");
        box.Reports.AddRange([first, second, FakeBox.Report("A-2", "LDT", "LDT3"), FakeBox.Report("A-3", "HL7"),
            FakeBox.Report("A-4", null, type: routingTypes.Print, printer: "Station-T"),
            FakeBox.Report("A-0", "LDT", befDate: new DateTime(2020, 1, 15))]);
        var spool = Path.Combine(ProgramDir, "printers", "Station-T");
        // Cleared so that the single spooled file counted later belongs to this run.
        if (Directory.Exists(spool)) Directory.Delete(spool, true);
        var loader = Path.Combine(ProgramDir, "Box.Applications.Synk.Loader.dll");
        File.WriteAllText(loader, "alt");
        // A .tmp file beside the loader holds new content; after the run the loader must hold neu,
        // so the run replaces it.
        File.WriteAllText(loader + ".tmp", "neu");

        var log = Run(box, "e2e", "SETDT:01.01.2021");

        var ldt = File.ReadAllText(Path.Combine(env.Dir, "ldt", "A-1.ldt"));
        Assert.Contains(first.full_maindetail.main_uniqueJobID, ldt);
        Assert.Contains(second.full_maindetail.main_uniqueJobID, ldt);
        Assert.Single(Regex.Matches(ldt, "80008220"));
        Assert.Contains("LDT3", File.ReadAllText(Path.Combine(env.Dir, "ldt", "A-2.ldt")));
        Assert.Contains("ORU^R01", File.ReadAllText(Directory.GetFiles(Path.Combine(env.Dir, "ldt"), "A-3_*.hl7").Single()));
        Assert.False(File.Exists(Path.Combine(env.Dir, "ldt", "A-0.ldt")));
        // PDF files appear only for the digital orders, one per order name, so both A-1 reports
        // share A-1.pdf; the print report and A-0 produce none.
        Assert.Equal(["A-1.pdf", "A-2.pdf", "A-3.pdf"], Directory.GetFiles(Path.Combine(env.Dir, "pdf")).Select(Path.GetFileName).Order());
        Assert.Single(Directory.GetFiles(spool));
        Assert.Equal(6, box.Updates.Count);
        Assert.Contains("6 Befunde uebertragen", log);
        Assert.Contains("A-4", File.ReadAllText(Path.Combine(env.Dir, "protokoll", "protokoll.pdf")));
        Assert.Equal("neu", File.ReadAllText(loader));
        // The export program runs on its own, so its output file is polled for up to five seconds.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(env.Dir, "export.log")); i++) Thread.Sleep(100);
        Assert.Equal(["started"], File.ReadAllLines(Path.Combine(env.Dir, "export.log")));

        // BOX still lists the routings: the report log keeps them from being handled again
        box.Reports.SelectMany(r => r.full_routing).ToList().ForEach(r => r.route_executed = null);
        box.Updates.Clear();
        // RunAgain keeps the report log database, which now marks every routing as handled.
        log = RunAgain(box, "e2e");
        Assert.Contains("==> Nichts zu tun.", log);
        Assert.Empty(box.Updates);
    }

    [Fact]
    public void ClientRun_BoxGoneAfterConfig_EndsOffline()
    {
        var box = new TestEnv().Box;
        // Only the pings fail, so the config is still fetched before the client finds itself
        // offline.
        box.DeadHosts.UnionWith(["box.test/Ping", "box2.test/Ping"]);
        box.Reports.Add(FakeBox.Report("A-1", "LDT"));

        var log = Run(box, "offline");

        Assert.Contains("SynkClient ist offline und wird beendet!", log);
        Assert.Empty(box.Updates);
    }

    [Fact]
    public void ClientRun_NoConfigurationOnBox_Ends()
    {
        // With Config null, FakeBox answers /config with a JSON null.
        var box = new FakeBox { Config = null };

        var log = Run(box, "noconfig");

        Assert.Contains("Keine Synk-Konfiguration gefunden! SynkClient wird beendet.", log);
        Assert.DoesNotContain(box.Calls, c => c.EndsWith("/routings"));
    }

    [Fact]
    public void LoaderRun_ParentGone_EndsAtOnceWithPlainLogLines()
    {
        var box = new TestEnv().Box;

        // int.MaxValue as parent process id, one that no running process is expected to have.
        var log = Run(box, "loader", "LOADERRUN", "PARID:" + int.MaxValue);

        Assert.StartsWith("Logging gestartet.", log);
        Assert.Contains("Checke Parentprozess " + int.MaxValue, log);
        Assert.DoesNotContain(box.Calls, c => c.EndsWith("/routings"));
    }

    [Fact]
    public async Task ServiceRun_Offline_WaitsConfiguredTimeAndTriesAgain()
    {
        var box = new TestEnv().Box;
        box.DeadHosts.UnionWith(["box.test/Ping", "box2.test/Ping"]);
        const string testname = "service";
        var logFile = LogFile(testname);
        Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
        File.Delete(logFile);

        // Runs as a service on a background task with a one-second offline wait; only the pings
        // fail, as above.
        var run = Task.Run(() => Program.RunTest(["-noST", "service", "-offlineWaitDuration", "1", "-appsettings", FakeBox.WriteSettings(testname)], box, testname: testname));
        var waits = 0;
        // Polls the log every 100 ms for up to ten seconds, until the offline wait message has
        // appeared twice.
        for (var i = 0; i < 100 && waits < 2; i++)
        {
            await Task.Delay(100);
            // Opened with ReadWrite and Delete sharing because the running program holds the log
            // open; OpenOrCreate avoids failing before the first line is written.
            using var reader = new StreamReader(new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            waits = Regex.Matches(reader.ReadToEnd(), "Service ist offline! Warte 1 Sekunden").Count;
        }

        // Stops the service host, then waits at most ten seconds for RunTest to return; WaitAsync
        // throws on timeout.
        await Program._runner.StopAsync();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(2, waits);
    }
}
