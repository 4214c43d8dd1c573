/*
 * Builds a PDF report of exported items for interactive runs, saves it to a configured folder and
 * can open it with the system's default viewer. The export list is rendered into an HTML template
 * together with a count per order type, and the boxHelpers service turns that HTML into PDF bytes.
 * The folder and file name are resolved from configuration before saving. Each step catches its
 * own exceptions, logs a warning and reports failure as false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Box.Applications.Synk.Interfaces;
using Microsoft.Extensions.Logging;
using JinianNet.JNTemplate;
using Box.Applications.Synk.Interfaces.Helpers;
using Box.Applications.Synk.Interfaces.Models;
using Box.Applications.Synk.Interfaces.Runnables;
using Box.Applications.Synk.Interfaces.WorkerServices;

namespace Box.Applications.Synk.Helpers;

public class PdfProtocolCreator : IPdfProtocolCreator
{
    private readonly ILogger _logger;
    private readonly ISynkFunctions _config;
    private readonly IBoxHelpers _boxHelpers;
    private readonly string[] _cmdlineArgs;
    private readonly IRuntimeSettings _settings;

    public PdfProtocolCreator(
        ILogger<IWorker> logger,
        Func<ISynkFunctions> config,
        IBoxHelpers boxHelpers,
        IRuntimeSettings settings
    )
    {
        _logger = logger;
        // The factory is called once here, so configuration changes made later are not seen by
        // this instance.
        _config = config();
        _boxHelpers = boxHelpers;
        _cmdlineArgs = settings.CmdlineArgs;
        _settings = settings;
    }

    /// <summary>
    /// Erzeugt ein PDF-Protokoll.
    /// </summary>
    /// <param name="exports">Die Liste der zu exportierenden Datenpakete</param>
    /// <returns><c>true</c> wenn erfolgreich, sonst <c>false</c></returns>
    public bool CreateSaveOpenProtocol(IEnumerable<ExportModel> exports)
    {
        // A disabled protocol or a run as a service counts as success without creating anything.
        if (!_config.IsProtocolEnabled() || _settings.IsService)
        {
            return true;
        }

        // The folder path always ends in a separator (unless empty), so plain concatenation forms
        // the full file path.
        var fileName = GetAndPrepareFilePath() + GetFileName();

        var success = TryCreateSaveProtocol(exports, fileName);
        if (!success)
        {
            return false;
        }

        return TryOpenProtocol(fileName);
    }
    
    /// <summary>
    /// Logs and returns false on any failure in rendering, PDF conversion or writing the file.
    /// </summary>
    protected internal bool TryCreateSaveProtocol(IEnumerable<ExportModel> exports, string fileName)
    {
        var success = false;
        try
        {
            // Blocks on the async PDF conversion.
            var protocol = CreateProtocol(exports).Result;
            SaveProtocol(fileName, protocol);
            _logger.LogInformation(
                "PDF Protokoll wurde unter {filename} abgelegt.", fileName);
            success = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Konnte PDF-Protokoll {filename} nicht anlegen! Fehler: {ex}",
                fileName, ex.Message);
        }

        return success;
    }

    /// <summary>
    /// Returns true when opening is not wanted, so only a failed launch of the viewer yields false.
    /// </summary>
    protected internal bool TryOpenProtocol(string fileName)
    {
        var success = true;
        if (ShallOpenProtocol())
        {
            try
            {
                OpenProtocol(fileName);
            }
            catch (Exception ex)
            {
                success = false;
                _logger.LogWarning(
                    "PDF-Protokoll konnte unter {filename} nicht geöffnet werden! Fehler: {ex}", fileName, ex.Message);
            }
        }

        return success;
    }

    protected internal async Task<byte[]> CreateProtocol(IEnumerable<ExportModel> exports)
    {
        var exportList = exports.ToList();
        // One entry per distinct AutragsTyp in sorted order, with its count; types A, B, A give A
        // with 2 and B with 1. The query is deferred and runs when the template reads it.
        var laborarten = exportList.Select(x => x.AutragsTyp).Distinct()
            .OrderBy(x => x)
            .Select(art => new Laborart {
                Name = art, Anzahl = exportList.Count(x => x.AutragsTyp == art)
            });

        var htmlTemplate = GetHtmlTemplate(exportList, laborarten);
        var htmlContent = htmlTemplate.Render();

        return await _boxHelpers.GetPdfByteArrayAsync(new PdfFromHtmlRequestModel
        {
            HtmlContent = htmlContent, Landscape = true
        });
    }

    protected internal ITemplate GetHtmlTemplate(List<ExportModel> exportList, IEnumerable<Laborart> laborarten)
    {
        // A configured layout wins; otherwise the bundled template is read relative to the current
        // working directory.
        var configHtml = string.IsNullOrEmpty(_config.ProtocolHtmlLayout)
            ? File.ReadAllText(Path.Combine("Resources", "ProtocolTemplate.html"))
            : _config.ProtocolHtmlLayout;
        var htmlTemplate = Engine.CreateTemplate(configHtml);
        htmlTemplate.Set("Befunde", exportList);
        // Uses the local time and the current culture's date and time formats.
        htmlTemplate.Set("AbrufZeitpunkt", DateTime.Now.ToShortDateString() + ", " + DateTime.Now.ToLongTimeString() + " Uhr");
        htmlTemplate.Set("Laborarten", laborarten);
        htmlTemplate.Set("LdtDateipfad", _config.LdtPath);
        htmlTemplate.Set("PdfDateipfad", _config.PdfPath);
        htmlTemplate.Set("SynkClientVersion", _settings.Version);

        return htmlTemplate;
    }

    protected internal void SaveProtocol(string fileName, byte[] document)
    {
        File.WriteAllBytes(fileName, document);
    }

    protected internal void OpenProtocol(string fileName)
    {
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = true,
        };
        Process.Start(info);
    }

    /// <summary>
    /// A null path falls back to the working directory. A folder that cannot be created also falls
    /// back, with a warning. A trailing separator is appended, so "C:\Prot" becomes "C:\Prot\".
    /// </summary>
    protected internal string GetAndPrepareFilePath()
    {
        var path = _config.ProtocolPath;
        if (path == null)
        {
            path = Environment.CurrentDirectory;
            _logger.LogWarning(
                "Kein Verzeichnis für PDF-Protokolle angegeben! Nutze {path}.", path);
        }

        if (!Directory.Exists(path))
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
                _logger.LogWarning(
                    "Konnte Verzeichnis {path} für Protokoll-PDF nicht anlegen! Nutze {default}.", path,
                    Environment.CurrentDirectory);

                path = Environment.CurrentDirectory;
            }
        }

        if (!string.IsNullOrEmpty(path) && !path.EndsWith(Path.DirectorySeparatorChar))
        {
            path += Path.DirectorySeparatorChar;
        }

        return path;
    }

    protected internal string GetFileName()
    {
        // Tokens [DT], [DTREV], [Date], [DateREV] and [DTUNIX] are replaced by the current time in
        // the formats below. The default scheme gives the Unix seconds followed by
        // "_protocol.pdf". No token is a substring of another, so the replacement order does not
        // matter.
        var scheme = _config.ProtocolFileScheme ?? "[DTUNIX]_protocol.pdf";

        return scheme.Replace("[DT]", DateTime.Now.ToString("yyyyMMddHHmmss"))
            .Replace("[DTREV]", DateTime.Now.ToString("ddMMyyyyHHmmss"))
            .Replace("[Date]", DateTime.Now.ToString("yyyyMMdd"))
            .Replace("[DateREV]", DateTime.Now.ToString("ddMMyyyy"))
            .Replace("[DTUNIX]", DateTimeOffset.Now.ToUnixTimeSeconds().ToString());
    }

    protected internal bool ShallOpenProtocol()
    {
        if (_settings.IsService)
        {
            return false;
        }

        // An unset ProtocolAutoOpen counts as false.
        if (!_config.ProtocolAutoOpen.HasValue || !_config.ProtocolAutoOpen.Value)
        {
            return false;
        }

        return true;
    }
}

/// <summary>
/// One row of the per-type summary passed to the template as "Laborarten".
/// </summary>
public class Laborart
{
    public string Name { get; set; }
    public int Anzahl { get; set; }
}
