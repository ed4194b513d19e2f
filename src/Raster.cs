// An image the engine can redact: packed BGRA, four bytes a pixel, rows top
// to bottom.
namespace Northwind.Redact;

sealed record Raster(byte[] Pixels, int Width, int Height, bool HasAlpha,
                     double DpiX = 96, double DpiY = 96)
{
    // Fills a box opaque black. Edges and corners: rounded outward into whole
    // pixels, padded, clamped to the image - never outside it.
    internal void Cover(Box b)
    {
        var r = b.Padded();
        var left = (int)double.Clamp(double.Floor(r.X), 0, Width);
        var right = (int)double.Clamp(double.Ceiling(r.Right), 0, Width);
        var top = (int)double.Clamp(double.Floor(r.Y), 0, Height);
        var bottom = (int)double.Clamp(double.Ceiling(r.Bottom), 0, Height);

        for (var row = top; row < bottom; row++)
        {
            // This is the byte offset of the row's first covered pixel: row 2, left 10 and width
            // 100 give 840. An inverted box gives an empty span.
            var line = Pixels.AsSpan((row * Width + left) * 4, Math.Max(0, right - left) * 4);
            for (var i = 0; i < line.Length; i += 4)
            {
                line[i] = line[i + 1] = line[i + 2] = 0;
                // Alpha is set opaque even when HasAlpha is false.
                line[i + 3] = 255;
            }
        }
    }
}
