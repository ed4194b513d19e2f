using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Northwind.Redact;

/// <summary>The redacted PDF, built with PdfPig: pages copied with their text, and pages that are
/// one JPEG picture each.</summary>
internal sealed class PdfOut
{
    private readonly PdfDocumentBuilder builder = new();

    /// <summary>Copies the page, with its text, from the document it was read from; false where
    /// PdfPig cannot.</summary>
    internal bool TryCopy(PdfText text, UglyToad.PdfPig.Content.Page page)
    {
        try { builder.AddPage(text.Document, page.Number); return true; }
        catch (Exception) { return false; }
    }

    /// <summary>A page of w × h points that the JPEG fills; PdfPig reads the pixel size from the
    /// JPEG itself.</summary>
    internal void AddPicture(double w, double h, int pixelWidth, int pixelHeight, byte[] jpeg) =>
        builder.AddPage(w, h).AddJpeg(jpeg, new PdfRectangle(0, 0, w, h));

    internal byte[] Finish() => builder.Build();
}
