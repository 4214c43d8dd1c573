/*
 * Loads the client's Synk configuration from BOX and uses it to print report PDFs and to write LDT
 * or HL7 export files. CheckSynkConfig must run first, because ExportDigital reads the conversion
 * schemes and the export program from the loaded config. SetSubLabClasses fills a cache keyed by
 * origin, which ExportDigital reads when converting. PrintPdfs and ExportDigital each handle every
 * entry on its own: a success adds one row to the shared export list and the routing to the
 * returned list, and a failure is logged and skipped.
 */
using System.Text;
using BOXBasics.ConversionDefinition.Conversion_datadetail;
using BOXBasics.SubLabs;
using Box.Applications.Synk.Interfaces.Helpers;
using Box.Applications.Synk.Interfaces.Models;
using Box.Applications.Synk.Interfaces.Runnables;
using Box.Applications.Synk.Interfaces.WorkerServices;
using PdfiumPrinter;

namespace Box.Applications.Synk.Runnables;

/// <summary>
/// Synk-Konfiguration des Clients sowie Export (LDT, HL7, PDF) und Stationsdruck der Befunde.
/// </summary>
public class SynkFunctions : ISynkFunctions
{
    /// <summary>
    /// Passed as the module name to the LDT converter factory, together with the runtime version.
    /// </summary>
    private const string ExportingModule = "BOX Synk";

    private readonly ILogger<Worker> _logger;
    private readonly IBoxHelpers _boxHelpers;
    private readonly IRuntimeSettings _settings;
    private readonly Func<string, string, IJsonConvertToLdtFacade> _ldtConverterFactory;
    private readonly Func<IJsonConvertToHl7Facade> _hl7ConverterFactory;
    private readonly Func<IPdfPrinterFacade> _printerFactory;
    private readonly Func<IProcessFacade> _processFactory;
    /// <summary>
    /// Keyed by origin id, with a null origin stored and looked up under the empty string, so
    /// SetSubLabClasses, ChkSubLabOrigin and ExportDigital agree on the key.
    /// </summary>
    private readonly Dictionary<string, List<SubLabClass>> _subLabClasses = new();
    /// <summary>
    /// Holds whatever the last CheckSynkConfig got from BOX, so a later call can set it back to
    /// null.
    /// </summary>
    private SynkConfigModel _config;

    public SynkFunctions(
        ILogger<Worker> logger,
        IBoxHelpers boxHelpers,
        IRuntimeSettings settings,
        Func<string, string, IJsonConvertToLdtFacade> ldtConverterFactory,
        Func<IJsonConvertToHl7Facade> hl7ConverterFactory,
        Func<IPdfPrinterFacade> printerFactory,
        Func<IProcessFacade> processFactory)
    {
        _logger = logger;
        _boxHelpers = boxHelpers;
        _settings = settings;
        _ldtConverterFactory = ldtConverterFactory;
        _hl7ConverterFactory = hl7ConverterFactory;
        _printerFactory = printerFactory;
        _processFactory = processFactory;
    }

    /// <summary>
    /// The config properties use null-conditional access and so return null while no config is
    /// loaded.
    /// </summary>
    public string ProtocolHtmlLayout => _config?.ProtocolHtmlLayout;

    public string LdtPath => _config?.LdtPath;

    public string PdfPath => _config?.PdfPath;

    public string ProtocolPath => _config?.ProtocolPath;

    public string ProtocolFileScheme => _config?.ProtocolFileScheme;

    public bool? ProtocolAutoOpen => _config?.ProtocolAutoOpen;

    public bool CheckSynkConfig()
    {
        // Blocks on the async call; if it throws, the assignment is skipped and the previous
        // config stays in place.
        _config = _boxHelpers.GetSynkConfigAsync().GetAwaiter().GetResult();
        return _config != null;
    }

    /// <summary>
    /// A null config or dictionary makes the lifted comparison false, so this is true only when at
    /// least one LDT or HL7 scheme exists.
    /// </summary>
    public bool HasConfigs() => _config?.LdtConversions?.Count > 0 || _config?.Hl7Conversions?.Count > 0;

    public bool CheckForPdfPath() => !string.IsNullOrEmpty(PdfPath);

    public bool IsProtocolEnabled() => _config?.ProtocolEnabled ?? false;

    public bool ChkSubLabOrigin(string originId) => _subLabClasses.ContainsKey(originId ?? "");

    public void SetSubLabClasses(List<SubLabClass> subLabClasses, string originId)
    {
        // Replaces any list stored earlier for the same origin.
        _subLabClasses[originId ?? ""] = subLabClasses;
    }

    public List<RoutingInfo> PrintPdfs(Dictionary<RoutingInfo, PDFPrintModels> pdfFiles, ref List<ExportModel> exportData)
    {
        var printed = new List<RoutingInfo>();
        foreach (var (info, model) in pdfFiles)
        {
            try
            {
                // A fresh printer per file, named by the model's PrintDef.
                var printer = _printerFactory.Invoke();
                printer.Settings.PrinterName = model.PrintDef;
                printer.Print(PdfDocument.Load(new MemoryStream(model.PDFArray)));
                // The row is added only after Print returns, so the protocol lists only printed
                // jobs.
                exportData.Add(new ExportModel
                {
                    AutragsTyp = "Druck", AuftragsId = info.JCont.full_maindetail.main_AuftragsID, Ziel = model.PrintDef
                });
                printed.Add(info);
            }
            catch (Exception e)
            {
                // Any failure, including a PDF that cannot be loaded, only skips this entry; its
                // routing is left out of the returned list and the loop goes on.
                _logger.LogWarning("Auftrag {auftrag} konnte nicht auf {printer} gedruckt werden: {error}",
                    info.JCont.full_maindetail.main_AuftragsID, model.PrintDef, e.Message);
            }
        }

        return printed;
    }

    public List<RoutingInfo> ExportDigital(Dictionary<RoutingInfo, byte[]> digitalFiles, bool doExport, ref List<ExportModel> exportData)
    {
        var exported = new List<RoutingInfo>();
        // A non-empty runtime ExportPath wins; null or empty falls back to the config's LdtPath.
        var exportDir = string.IsNullOrEmpty(_settings.ExportPath) ? LdtPath : _settings.ExportPath;
        foreach (var (info, pdf) in digitalFiles)
        {
            var main = info.JCont.full_maindetail;
            try
            {
                // An origin with no cached classes converts with an empty list instead of null.
                var labClasses = _subLabClasses.GetValueOrDefault(main.main_OriginID ?? "") ?? new List<SubLabClass>();
                // An empty array counts as no PDF: the converters get null and no PDF file is
                // written below.
                var pdfFile = pdf?.Length > 0 ? pdf : null;
                string fileName;
                string content;
                // Inside the try, so a directory that cannot be created fails only this entry.
                Directory.CreateDirectory(exportDir);
                // Only the exact subtype "HL7" goes to HL7; every other subtype takes the LDT
                // branch and needs a matching LdtConversions key, otherwise the lookup throws and
                // the catch logs it.
                if (info.SubType == "HL7")
                {
                    // Order 4711 with document D gives "4711_D.hl7", so several HL7 documents of
                    // one order get separate files.
                    fileName = Path.Combine(exportDir, main.main_AuftragsID + "_" + info.DocumentId + ".hl7");
                    content = _hl7ConverterFactory.Invoke().getHL7FromJSON(info.JCont, Conversion_enums.conversionType.HL7,
                        _config.Hl7Conversions[info.SubType], labClasses, out _, pdfFile, exportDir);
                }
                else
                {
                    // Only "LDT3" selects LDT3; any other non-HL7 subtype, such as "LDT2", is
                    // converted as LDT2.
                    var isLdt3 = info.SubType == "LDT3";
                    var scheme = _config.LdtConversions[info.SubType];
                    var converter = _ldtConverterFactory.Invoke(ExportingModule, _settings.Version ?? "");
                    // One LDT file per order id, so a second report of the same order finds the
                    // earlier file and is merged into it below.
                    fileName = Path.Combine(exportDir, main.main_AuftragsID + ".ldt");
                    content = converter.getLDTFromJSON(info.JCont,
                        isLdt3 ? Conversion_enums.conversionType.LDT3 : Conversion_enums.conversionType.LDT2,
                        scheme, labClasses, out _, pdfFile);
                    // Liegt die Datei desselben Auftrags noch im Ordner, wird die neue Nachricht angehängt
                    if (File.Exists(fileName))
                    {
                        // The old file is read in Latin-1, the same encoding it is written in, and
                        // combined with the new message using the same scheme and LDT version.
                        content = converter.CombineLDTMessages(info.JCont, File.ReadAllText(fileName, Encoding.Latin1), content, scheme, isLdt3);
                    }
                }

                // Overwrites the file with the new or combined content.
                File.WriteAllText(fileName, content, Encoding.Latin1);
                // The PDF is named only by order id, so a later PDF of the same order overwrites
                // it.
                if (CheckForPdfPath() && pdfFile != null)
                {
                    Directory.CreateDirectory(PdfPath);
                    File.WriteAllBytes(Path.Combine(PdfPath, main.main_AuftragsID + ".pdf"), pdfFile);
                }

                // Ziel holds the full path of the written export file.
                exportData.Add(new ExportModel { AutragsTyp = info.SubType, AuftragsId = main.main_AuftragsID, Ziel = fileName });
                exported.Add(info);
            }
            catch (Exception e)
            {
                _logger.LogWarning("Auftrag {auftrag} konnte nicht als {subType} exportiert werden: {error}",
                    main.main_AuftragsID, info.SubType, e.Message);
            }
        }

        // Runs at most once per call, after the loop, and only when doExport is set, at least one
        // entry was exported and a program is configured.
        if (doExport && exported.Count > 0 && !string.IsNullOrEmpty(_config?.ExportProgram))
        {
            try
            {
                // A start failure is only logged; the routings exported above are still returned.
                _processFactory.Invoke().Start(_config.ExportProgram, _config.ExportArguments);
            }
            catch (Exception e)
            {
                _logger.LogWarning("Exportprogramm {program} konnte nicht gestartet werden: {error}", _config.ExportProgram, e.Message);
            }
        }

        return exported;
    }
}
