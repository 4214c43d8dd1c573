/*
 * Tests the export and print steps of SynkFunctions and the file naming of PdfProtocolCreator over
 * a TestEnv. Each export method takes a dictionary from RoutingInfo to data plus a ref list of
 * ExportModel and returns the routings it finished. The tests expect one ExportModel per finished
 * routing, and routings that cannot be converted or printed are left out of the result.
 */
using System.Text;
using BOXBasics.JSONDefinition.JSON_enums;
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Interfaces;
using Box.Applications.Synk.Interfaces.Models;
using Box.Applications.Synk.Tests.Helpers;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Box.Applications.Synk.Tests;

public class ExportTests
{
    /// <summary>
    /// Wraps a FakeBox report as the RoutingInfo the export methods take, using the id of the
    /// report's single routing.
    /// </summary>
    private static RoutingInfo Info(string order, string subType, routingTypes type = routingTypes.Digital, string printer = null)
    {
        var report = FakeBox.Report(order, subType, type: type, printer: printer);
        return new RoutingInfo { DocumentId = report.Id, RoutingID = report.full_routing[0].route_id, SubType = subType, JCont = report };
    }

    [Fact]
    public void ExportDigital_WritesIntoTheExportPathAndLeavesOutWhatItCannotConvert()
    {
        var env = new TestEnv();
        // -exportPath overrides where digital exports go: the file must land under out, and the
        // ldt folder from the config must never be created.
        env.Settings.ParseArgs(["-exportPath", Path.Combine(env.Dir, "out")]);
        var functions = env.SynkFunctions();
        var ldt = Info("A-1", "LDT2");
        var unknown = Info("A-2", "PDF");
        var exports = new List<ExportModel>();

        // TestEnv configures conversions only for LDT2, LDT3 and HL7, so the PDF subtype finds
        // none and its routing is missing from the result.
        var done = functions.ExportDigital(new() { [ldt] = Encoding.ASCII.GetBytes("%PDF-1.4"), [unknown] = [] }, false, ref exports);

        Assert.Equal([ldt], done);
        Assert.True(File.Exists(Path.Combine(env.Dir, "out", "A-1.ldt")));
        Assert.False(Directory.Exists(Path.Combine(env.Dir, "ldt")));
        Assert.Equal(["LDT2"], exports.Select(e => e.AutragsTyp));
    }

    [Fact]
    public void PrintPdfs_SpoolsOnTheNamedPrinterAndLeavesOutAFailedPrint()
    {
        var functions = new TestEnv().SynkFunctions();
        // A fresh printer name gives an empty spool folder, so the single file counted below can
        // only come from this run.
        var printer = "Station-" + Guid.NewGuid().ToString("N")[..8];
        var good = Info("A-1", null, routingTypes.Print, printer);
        var broken = Info("A-2", null, routingTypes.Print, printer);
        var exports = new List<ExportModel>();

        // The stub PdfDocument.Load rejects data that does not start with %PDF-, so the broken
        // entry fails to print while the good one is spooled.
        var done = functions.PrintPdfs(new()
        {
            [good] = new PDFPrintModels { PDFArray = Encoding.ASCII.GetBytes("%PDF-1.4 x"), PrintDef = printer },
            [broken] = new PDFPrintModels { PDFArray = Encoding.ASCII.GetBytes("kein PDF"), PrintDef = printer }
        }, ref exports);

        Assert.Equal([good], done);
        Assert.Single(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "printers", printer)));
        // Ziel carries the printer name of the one successful print.
        Assert.Equal([printer], exports.Select(e => e.Ziel));
    }

    [Fact]
    public void ProtocolFileName_FollowsTheConfiguredScheme()
    {
        var env = new TestEnv();
        // With this scheme the name must be eight digits, fourteen digits and then the fixed tail;
        // the check below shows [Date] as yyyyMMdd and [DTREV] starting with ddMMyyyy.
        env.Box.Config.ProtocolFileScheme = "[Date]_[DTREV]_protokoll.pdf";
        var functions = env.SynkFunctions();
        var creator = new PdfProtocolCreator(NullLogger<IWorker>.Instance, () => functions, env.BoxHelpers, env.Settings);

        var name = creator.GetFileName();

        Assert.Matches(@"^\d{8}_\d{14}_protokoll\.pdf$", name);
        Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd") + "_" + DateTime.Now.ToString("ddMMyyyy"), name);
    }
}
