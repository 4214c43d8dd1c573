/*
 * Contract for printing a loaded PdfDocument, with its PrinterSettings exposed.
 */
using System.Drawing.Printing;
using PdfiumPrinter;

namespace Box.Applications.Synk.Interfaces.Helpers;

public interface IPdfPrinterFacade
{
    PrinterSettings Settings { get; }

    void Print(PdfDocument doc);
}
