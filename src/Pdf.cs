using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Northwind.Redact;

// A PDF read through its text layer where a page has one, and through text recognition of the drawn
// page where it has none or holds pictures; redaction draws a page and paints its boxes over.
internal static class Pdf
{
    /// <summary>
    /// 72 points per inch over 96 units per inch; 816 units make 612 points.
    /// </summary>
    private const double PointsPerUnit = 0.75;

    private static async Task<PdfDocument> Open(byte[] data)
    {
        PdfDocument document;
        try
        {
            document = await PdfDocument.LoadFromStreamAsync(Images.StreamOf(data));
        }
        catch (System.Exception e) when (e.HResult == unchecked((int)0x8007052B)) // ERROR_WRONG_PASSWORD
        {
            throw new Failure("the PDF is protected by a password");
        }
        catch (System.Exception)
        {
            throw new Failure("not a PDF Windows can open");
        }
        if (document.PageCount > 100) throw new Failure($"the PDF has {document.PageCount} pages, more than 100");
        if (document.PageCount == 0) throw new Failure("the PDF has no pages");
        return document;
    }

    // The page's size in points: Windows reports it at 96 dpi.
    private static (double W, double H) Shown(PdfPage page) =>
        (page.Size.Width * PointsPerUnit, page.Size.Height * PointsPerUnit);

    private static async Task<Raster> Render(PdfPage page, double scale)
    {
        var (w, h) = Shown(page);
        // The longest drawn side is capped at 6000 pixels; a 612×792 page at scale 3 draws
        // 1836×2376. The Max with 1 keeps a zero-sized page from dividing by zero.
        var k = Math.Min(scale, 6000 / Math.Max(Math.Max(w, h), 1));
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, Math.Round(w * k)),
                DestinationHeight = (uint)Math.Max(1, Math.Round(h * k)),
                BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 },
                BitmapEncoderId = BitmapEncoder.BmpEncoderId,
            };
            await page.RenderToStreamAsync(stream, options);
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            var frame = await decoder.GetFrameAsync(0);
            // The background is opaque white, so the alpha channel carries nothing.
            return (await Images.Decode(frame)) with { HasAlpha = false };
        }
        catch (Failure)
        {
            // Failures raised while decoding keep their own message instead of the generic one.
            throw;
        }
        catch (System.Exception)
        {
            throw new Failure("a PDF page could not be drawn");
        }
    }

    internal static async Task<Reading> Read(byte[] data)
    {
        var doc = await Open(data);
        using var text = PdfText.Open(data, doc.PageCount);
        var pages = new List<Page>();
        for (uint i = 0; i < doc.PageCount; i++)
        {
            using var page = doc.GetPage(i);
            var (w, h) = Shown(page);
            // layer is null when there is no text reader or the page has no usable layer.
            var layer = text?.Page((int)i, w, h);
            var found = layer == null ? null : text!.Read(layer);
            var lines = found?.Lines ?? new List<Line>();
            var hasText = found?.HasText ?? false;
            var pictures = found?.HasPictures ?? false;
            // a page without text, or one holding pictures, is also read from its render
            if (!hasText || pictures)
            {
                var rendered = await Render(page, 3);
                // Recognised lines are added after any text-layer lines. The scale comes from the
                // rounded pixel width, so boxes come back in points.
                lines.AddRange(await Ocr.Read(rendered, rendered.Width / w));
            }
            pages.Add(new Page(w, h, lines, hasText ? pictures ? "text+ocr" : "text" : "ocr"));
        }
        return new Reading("pdf", "com.adobe.pdf", pages);
    }

    // A page without boxes is copied with its text layer where that works; every other page is drawn,
    // its boxes painted over, stored as a JPEG picture and listed as rasterised.
    internal static async Task<Redacted> Redact(byte[] data, List<List<Box>> boxes)
    {
        var doc = await Open(data);
        using var text = PdfText.Open(data, doc.PageCount);
        var output = new PdfOut();
        var rasterized = new List<int>();
        for (var i = 0; i < doc.PageCount; i++)
        {
            using var page = doc.GetPage((uint)i);
            var (w, h) = Shown(page);
            // Pages past the end of the boxes list count as having no boxes.
            var these = i < boxes.Count ? boxes[i] : [];
            if (these.Count == 0)
            {
                var layer = text?.Page(i, w, h);
                // If copying fails, the page is drawn like any other.
                if (layer != null && output.TryCopy(text!, layer)) continue;
            }
            var rendered = await Render(page, 2);
            // The scale is taken from the actual pixel width, which was rounded, rather than from
            // the requested factor.
            var scale = rendered.Width / w;
            foreach (var box in these) rendered.Cover(new Box(box.X * scale, box.Y * scale, box.W * scale, box.H * scale));
            output.AddPicture(w, h, rendered.Width, rendered.Height,
                await Images.Encode(BitmapEncoder.JpegEncoderId, [rendered], 0.85, false));
            // Indices are zero-based page numbers.
            rasterized.Add(i);
        }
        return new Redacted(output.Finish(), "com.adobe.pdf", "application/pdf", rasterized);
    }
}
