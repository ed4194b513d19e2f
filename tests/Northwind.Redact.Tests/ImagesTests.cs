using Windows.Graphics.Imaging;

namespace Northwind.Redact.Tests;

public class ImagesTests
{
    private static Raster White(int w, int h)
    {
        var pixels = new byte[w * h * 4];
        Array.Fill(pixels, (byte)255);
        return new Raster(pixels, w, h, false);
    }

    private static byte Blue(Raster r, int x, int y) => r.Pixels[(y * r.Width + x) * 4];

    [Fact]
    public async Task RedactPaintsThePaddedBoxOfAPng()
    {
        var png = await Images.Encode(BitmapEncoder.PngEncoderId, [White(40, 30)]);
        var redacted = await Images.Redact(png, [[new Box(10, 10, 10, 5)]]);

        Assert.Equal(("public.png", "image/png"), (redacted.Format, redacted.MediaType));
        Assert.Equal([0], redacted.Changed);
        var result = await Images.Decode(redacted.Bytes);
        // Padded by 1.5 a side and rounded outward: columns 8 to 21, rows 8 to 16.
        Assert.Equal(0, Blue(result, 8, 8));
        Assert.Equal(0, Blue(result, 21, 16));
        Assert.Equal(255, Blue(result, 7, 8));
        Assert.Equal(255, Blue(result, 22, 16));
        Assert.Equal(255, Blue(result, 21, 17));
    }
}
