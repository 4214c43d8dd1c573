/*
 * Body that BoxHelpers posts to /api/pdf/fromhtml: HTML content plus a landscape flag.
 */
namespace Box.Applications.Synk.Interfaces.Models;

public class PdfFromHtmlRequestModel
{
    public string HtmlContent { get; set; }

    public bool Landscape { get; set; }
}
