// Stand-in for the PdfiumPrinter library (not served here): "prints" by spooling the PDF into printers/<PrinterName>/ beside the program.
using System.Drawing.Printing;

#pragma warning disable CA1416 // PrinterSettings serves as plain data here: nothing is sent to a real printer.

namespace PdfiumPrinter;

public class PdfPrinter
{
    public PrinterSettings Settings { get; } = new PrinterSettings();

    public void Print(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        string name = null;
        try { name = Settings.PrinterName; } catch (Exception) { } // no default printer to ask for off Windows
        if (string.IsNullOrWhiteSpace(name))
            name = "default";
        foreach (var c in Path.GetInvalidFileNameChars().Append('\\'))
            name = name.Replace(c, '_');
        if (name is "." or "..")
            name = "_";
        var dir = Path.Combine(AppContext.BaseDirectory, "printers", name);
        Directory.CreateDirectory(dir);
        var file = $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.pdf";
        File.WriteAllBytes(Path.Combine(dir, file), document.Bytes);
    }
}
