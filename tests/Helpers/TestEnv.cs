/*
 * Builds the program's connection, BOX helpers and settings over an in-memory FakeBox. A temp
 * folder per instance holds the export paths and the report log database, and its name also names
 * the settings file. Tests create one TestEnv and adjust Box before the code reads it. They then
 * call SynkFunctions or LogContextFactory to get further parts wired to the same helpers and
 * folder.
 */
using BOXBasics.ConversionDefinition.Conversion_datadetail;
using Box.Applications.Synk.Helpers;
using Box.Applications.Synk.Helpers.Database;
using Box.Applications.Synk.Interfaces.Models;
using Box.Applications.Synk.Runnables;
using Box.Applications.Synk.WorkerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Box.Applications.Synk.Tests.Helpers;

/// <summary>
/// The program's own parts, joined as Startup joins them, over a <see cref="FakeBox"/>.
/// </summary>
public class TestEnv
{
    /// <summary>
    /// A new temp folder per instance; its name also names the settings file, so environments in
    /// one test run don't overwrite each other's settings.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("synk").FullName;
    public FakeBox Box { get; } = new();
    public RuntimeSettings Settings { get; } = new();
    public IConfiguration Configuration { get; }
    public ConnectionHelper Connection { get; }
    public BoxHelpers BoxHelpers { get; }

    /// <summary>
    /// The in-memory SecondaryDuration is added after the JSON file, so it overrides any value
    /// there; it is 300 unless a test asks for less.
    /// </summary>
    public TestEnv(int secondaryDuration = 300)
    {
        Box.Config = Config(Dir);
        Configuration = new ConfigurationBuilder().AddJsonFile(FakeBox.WriteSettings(Path.GetFileName(Dir)))
            .AddInMemoryCollection(new Dictionary<string, string> { ["BoxApi:SecondaryDuration"] = secondaryDuration.ToString() })
            .Build();
        // FakeBox serves as the HTTP handler, so every BOX call made by the helpers is answered in
        // memory.
        Connection = new ConnectionHelper(Configuration, NullLogger<Worker>.Instance, Settings, Box);
        BoxHelpers = new BoxHelpers(Connection, new SettingsHelpers(Configuration));
    }

    /// <summary>
    /// Only LDT2, LDT3 and HL7 have conversions, so a routing with any other subtype finds none;
    /// output goes to the ldt and pdf folders under dir.
    /// </summary>
    public static SynkConfigModel Config(string dir) => new()
    {
        LdtPath = Path.Combine(dir, "ldt"),
        PdfPath = Path.Combine(dir, "pdf"),
        LdtConversions = { ["LDT2"] = new ConversionLDT_fulldata(), ["LDT3"] = new ConversionLDT_fulldata() },
        Hl7Conversions = { ["HL7"] = new ConversionHL7_fulldata() }
    };

    /// <summary>
    /// Each call of the returned function opens a new context on the same SQLite file in Dir, so
    /// contexts share their entries; the caller disposes each one.
    /// </summary>
    public Func<IReportLogContext> LogContextFactory()
    {
        var options = new DbContextOptionsBuilder<ReportLogContext>().UseSqlite("Data Source=" + Path.Combine(Dir, "log.db")).Options;
        return () => new ReportLogContext(options);
    }

    /// <summary>
    /// Builds SynkFunctions with real facades for LDT, HL7, printing and processes, and runs
    /// CheckSynkConfig before returning, since tests call its export methods directly.
    /// </summary>
    public SynkFunctions SynkFunctions()
    {
        var functions = new SynkFunctions(NullLogger<Worker>.Instance, BoxHelpers, Settings,
            (module, version) => new JsonConvertToLdtFacade(module, version), () => new JsonConvertToHl7Facade(),
            () => new PdfPrinterFacade(), () => new ProcessFacade());
        functions.CheckSynkConfig();
        return functions;
    }
}
