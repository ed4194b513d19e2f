/*
 * Tests text recognition on a two-line PNG fixture. Both the full image read and a direct Ocr.Read
 * on an oversized copy must give the same two lines, in order, checked by AssertTwoLines.
 */
namespace Northwind.Redact.Tests;

public class OcrTests
{
    // "Jane Doe" and "Account 12345" in 40-pixel type on 480 × 150, their baselines at y 55 and 125, from x 20.
    internal static byte[] TwoLines => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "two-lines.png"));

    private static void AssertTwoLines(List<Line> lines)
    {
        Assert.Equal(["Jane Doe", "Account 12345"], lines.Select(l => l.Text));
        var jane = lines[0].Words[0].Box;
        var account = lines[1].Words[0].Box;
        // Boxes are in the fixture's pixels and are checked by ranges rather than exact values,
        // leaving a few pixels of slack around each drawn edge.
        Assert.InRange(jane.X, 14, 24);
        Assert.InRange(jane.Y, 20, 30);
        Assert.InRange(jane.Bottom, 58, 70);
        Assert.InRange(account.X, 16, 26);
        Assert.InRange(account.Y, 90, 100);
        Assert.InRange(account.Right, 172, 185);
    }

    [Fact]
    public async Task ReadFindsBothLinesOfAPicture()
    {
        var reading = await Images.Read(TwoLines);

        Assert.Equal(("image", "public.png"), (reading.Kind, reading.Format));
        var page = Assert.Single(reading.Pages);
        Assert.Equal((480d, 150d, "ocr"), (page.W, page.H, page.Via));
        AssertTwoLines(page.Lines);
    }

    [Fact]
    public async Task APictureWiderThanTheEngineTakesIsShrunkAndItsBoxesScaledBack()
    {
        var small = await Images.Decode(TwoLines);
        // The fixture is copied row by row into the left edge of a white canvas 5400 pixels wide,
        // at four bytes a pixel, so the unchanged expected boxes hold only if Ocr.Read reports
        // them back in the input's own pixels.
        var wide = new Raster(new byte[5400 * small.Height * 4], 5400, small.Height, false);
        Array.Fill(wide.Pixels, (byte)255);
        for (var y = 0; y < small.Height; y++)
            Array.Copy(small.Pixels, y * small.Width * 4, wide.Pixels, y * wide.Width * 4, small.Width * 4);

        AssertTwoLines(await Ocr.Read(wide));
    }
}
