// Stand-in for the BOX web API server (the maker's server, not to be had here): a minimal PDF 1.4 writer (Helvetica, WinAnsi).
using System.Text;

namespace BoxServer;

public static class Pdf
{
    // One text line per line; A4 portrait or landscape; further pages when the lines don't fit.
    public static byte[] Write(IEnumerable<string> lines, bool landscape = false)
    {
        int w = landscape ? 842 : 595, h = landscape ? 595 : 842;
        var pages = lines.Chunk((h - 100) / 14).ToList();
        if (pages.Count == 0) pages.Add([]);
        var objs = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
        };
        foreach (var page in pages)
        {
            var text = new StringBuilder($"BT /F1 10 Tf 14 TL 50 {h - 50} Td\n");
            foreach (var l in page) text.Append('(').Append(Escape(l)).Append(") '\n");
            text.Append("ET");
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count + 2} 0 R >>");
            objs.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        var xref = new StringBuilder($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        for (int i = 0; i < objs.Count; i++)
        {
            xref.Append($"{pdf.Length:D10} 00000 n \n");
            pdf.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        int start = pdf.Length;
        pdf.Append($"{xref}trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{start}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    // Every char is one Latin-1 byte (others become '?'), so string lengths are byte offsets.
    static string Escape(string s) => new string(s.Select(c => c < ' ' || c > '\u00ff' ? '?' : c).ToArray())
        .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
