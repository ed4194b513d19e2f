/*
 * Tests PDF reading and redaction on small documents built in memory with PdfPig. A page with a
 * text layer is read from its letters, and a page holding only a JPEG is read by recognition with
 * boxes given in points. Redaction must redraw a page that has boxes as a single picture and keep
 * the other page's text. A password-protected fixture must be refused with a Failure.
 */
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Windows.Graphics.Imaging;

namespace Northwind.Redact.Tests;

public class PdfTests
{
    // Letter pages with one line of 14-point Helvetica each, its baseline 92 points below the top.
    private static byte[] TextPages(params string[] texts)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in texts) builder.AddPage(612, 792).AddText(text, 14, new PdfPoint(72, 700), font);
        return builder.Build();
    }

    [Fact]
    public async Task ReadGivesTheTextLayerInRowsWithBoxesInPointsFromTheTop()
    {
        var page = Assert.Single((await Pdf.Read(TextPages("Jane Doe"))).Pages);

        Assert.Equal((612d, 792d, "text"), (page.W, page.H, page.Via));
        var line = Assert.Single(page.Lines);
        Assert.Equal("Jane Doe", line.Text);
        var jane = line.Words[0].Box;
        // Boxes are measured from the top, so the text drawn at y 700 from the bottom has its
        // baseline at 792 − 700 = 92, which the bottom range 92–97 brackets.
        Assert.Equal(72, jane.X, 1);
        Assert.InRange(jane.Y, 78, 82);
        Assert.InRange(jane.Bottom, 92, 97);
    }

    [Fact]
    public async Task APageOfAScannedPictureIsReadByRecognitionInPoints()
    {
        // The picture of 480 × 150 pixels fills a page of 360 × 112.5 points.
        var jpeg = await Images.Encode(BitmapEncoder.JpegEncoderId, [await Images.Decode(OcrTests.TwoLines)], 0.95);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(360, 112.5).AddJpeg(jpeg, new PdfRectangle(0, 0, 360, 112.5));

        var page = Assert.Single((await Pdf.Read(builder.Build())).Pages);

        Assert.Equal("ocr", page.Via);
        Assert.Equal(["Jane Doe", "Account 12345"], page.Lines.Select(l => l.Text));
        var account = page.Lines[1].Words[0].Box;
        // The page maps 480 pixels onto 360 points, 0.75 points a pixel, so the pixel ranges 16–26
        // and 90–100 used in AssertTwoLines become about 12–19.5 and 67.5–75 here.
        Assert.InRange(account.X, 12, 20);
        Assert.InRange(account.Y, 67, 76);
    }

    [Fact]
    public async Task RedactDrawsTheBoxedPageAndCopiesTheOther()
    {
        // There is one box list per page, given here only for the first page; the box sits at x
        // 72, y 80 in points from the top.
        var redacted = await Pdf.Redact(TextPages("Jane Doe", "Second page"), [[new Box(72, 80, 30, 15)]]);

        Assert.Equal(("com.adobe.pdf", "application/pdf"), (redacted.Format, redacted.MediaType));
        // Changed holds the zero-based indexes of the pages that were redrawn, so only the first
        // page appears.
        Assert.Equal([0], redacted.Changed);
        using var output = UglyToad.PdfPig.PdfDocument.Open(redacted.Bytes);
        var drawn = output.GetPage(1);
        Assert.Empty(drawn.Letters);
        // The page is one picture, drawn at two pixels a point, black over the box.
        var picture = await Images.Decode(Assert.Single(drawn.GetImages()).RawBytes.ToArray());
        Assert.Equal(1224, picture.Width);
        // Pixel (x, y) starts at byte (y × width + x) × 4, where width 1224 is 2 × 612. Point (80,
        // 88) is pixel (160, 176), inside the box, and must be dark. Point (120, 88) is pixel
        // (240, 176), right of the box, and must stay light.
        Assert.True(picture.Pixels[((2 * 88) * picture.Width + 2 * 80) * 4] < 40);
        Assert.True(picture.Pixels[((2 * 88) * picture.Width + 2 * 120) * 4] > 200);
        Assert.Equal("Second page", output.GetPage(2).Text);
    }

    [Fact]
    public async Task APasswordProtectedPdfIsRefused()
    {
        var locked = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "data", "locked.pdf"));
        var failure = await Assert.ThrowsAsync<Failure>(() => Pdf.Read(locked));
        Assert.Equal("the PDF is protected by a password", failure.Message);
    }
}
