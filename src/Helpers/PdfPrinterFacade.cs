/*
 * Holds one PdfPrinter, exposes its PrinterSettings, and passes each document to it for printing.
 */
using System.Drawing.Printing;
using Box.Applications.Synk.Interfaces.Helpers;
using PdfiumPrinter;

namespace Box.Applications.Synk.Helpers;

public class PdfPrinterFacade : IPdfPrinterFacade
{
    private PdfPrinter _printer;

    public PrinterSettings Settings => _printer.Settings;

    public PdfPrinterFacade()
    {
        _printer = new PdfPrinter();
    }

    public void Print(PdfDocument doc)
    {
        _printer.Print(doc);
    }
}
