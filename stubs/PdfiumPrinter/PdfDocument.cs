// Stand-in for the PdfiumPrinter library (not served here): a loaded PDF document.
using System.Text;

namespace PdfiumPrinter;

public class PdfDocument
{
    private PdfDocument(byte[] bytes) => Bytes = bytes;

    internal byte[] Bytes { get; }

    public static PdfDocument Load(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var bytes = ms.ToArray();
        if (bytes.Length < 5 || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-")
            throw new InvalidDataException("The data is not a PDF document.");
        return new PdfDocument(bytes);
    }
}
