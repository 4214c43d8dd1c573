/*
 * Pairs a PDF held as bytes with a PrintDef string.
 */
namespace Box.Applications.Synk.Interfaces.Models;

public class PDFPrintModels
{
    public byte[] PDFArray { get; set; }

    public string PrintDef { get; set; }
}
