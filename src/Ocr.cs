using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Northwind.Redact;

// Windows's built-in text recognition, using the languages of the user's profile.
internal static class Ocr
{
    /// <summary>
    /// Shrunk sides are never below 64 pixels; the extra area past a small picture stays white
    /// because Flatten fills the buffer with 255 first.
    /// </summary>
    private const int MinSide = 64;

    private static OcrEngine? engine;

    /// <summary>
    /// The engine is built once and reused; if creation fails, nothing is stored, so every later
    /// call tries again and throws again.
    /// </summary>
    private static OcrEngine Engine() =>
        engine ??= OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new Failure(
            "Windows has no text recognition for this user's languages; add the language's optical character " +
            "recognition feature in Windows Settings, Time & language, Language & region");

    internal static async Task<List<Line>> Read(Raster picture, double scale = 1)
    {
        var engine = Engine();
        // the engine takes no more than MaxImageDimension a side; shrink the picture below that instead of
        // refusing, flattening it onto white first since the OCR engine never sees the alpha channel either
        var k = 1;
        while ((Math.Max(picture.Width, picture.Height) + k - 1) / k > OcrEngine.MaxImageDimension) k++;
        var w = Math.Max(MinSide, (picture.Width + k - 1) / k);
        var h = Math.Max(MinSide, (picture.Height + k - 1) / k);
        var flat = Flatten(picture, k, w, h);
        OcrResult result;
        try
        {
            // Every alpha byte is 255, so premultiplied and straight alpha give the same pixels.
            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
                flat.AsBuffer(), BitmapPixelFormat.Bgra8, w, h, BitmapAlphaMode.Premultiplied);
            result = await engine.RecognizeAsync(bitmap);
        }
        catch (Exception e)
        {
            throw new Failure($"Windows's text recognition could not read the picture ({e.Message.ReplaceLineEndings(" ").Trim()})");
        }
        var lines = new List<Line>();
        // the engine reports the angle of the text it read; each word box is turned back by it
        var angle = result.TextAngle ?? 0;
        foreach (var line in result.Lines)
        {
            var text = new StringBuilder();
            var words = new List<Word>();
            foreach (var word in line.Words)
            {
                // Blank words are skipped, so no span points at whitespace, and a line made only
                // of blanks is dropped below.
                if (string.IsNullOrWhiteSpace(word.Text)) continue;

                if (text.Length > 0) text.Append(' ');
                // Spans are [start, end) in the joined text; in "ab cd", the second word is 3 to
                // 5.
                var start = text.Length;
                text.Append(word.Text);
                // The box is turned about the middle of the shrunk bitmap, in its pixels, before
                // it is scaled.
                var box = Upright(word.BoundingRect, angle, w / 2d, h / 2d);
                // a word's position is its character span within the line's text
                words.Add(new Word(start, text.Length,
                    new Box(box.X * k / scale, box.Y * k / scale, box.W * k / scale, box.H * k / scale)));
            }
            if (words.Count > 0) lines.Add(new Line(text.ToString(), words));
        }
        return lines;
    }

    // The mean of the colour each shrunk pixel's block covers, alpha applied against white.
    private static byte[] Flatten(Raster picture, int k, int w, int h)
    {
        var pixels = new byte[w * h * 4];
        // Cells past the picture's edge are never written, so they stay opaque white.
        Array.Fill(pixels, (byte)255);
        var source = picture.Pixels;
        var sw = picture.Width;
        var sh = picture.Height;
        // A cell is only visited when its block holds at least one source pixel, so count is never
        // zero.
        for (var y = 0; y * k < sh; y++)
        for (var x = 0; x * k < sw; x++)
        {
            int r = 0, g = 0, b = 0, count = 0;
            for (var yy = y * k; yy < Math.Min(sh, (y + 1) * k); yy++)
            for (var xx = x * k; xx < Math.Min(sw, (x + 1) * k); xx++)
            {
                var o = (yy * sw + xx) * 4;
                var a = picture.HasAlpha ? source[o + 3] : 255;
                // Alpha 0 gives 255 (white) and alpha 255 gives the source value unchanged.
                r += (source[o] * a + 255 * (255 - a)) / 255;
                g += (source[o + 1] * a + 255 * (255 - a)) / 255;
                b += (source[o + 2] * a + 255 * (255 - a)) / 255;
                count++;
            }
            var i = (y * w + x) * 4;
            pixels[i] = (byte)(r / count);
            pixels[i + 1] = (byte)(g / count);
            pixels[i + 2] = (byte)(b / count);
        }
        return pixels;
    }

    // A glyph box on a page the engine read as turned: the rectangle its corners reach when the line
    // is turned back to the horizontal, about the page's middle.
    private static Box Upright(Windows.Foundation.Rect r, double degrees, double cx, double cy)
    {
        double x0 = r.X, y0 = r.Y, x1 = r.X + r.Width, y1 = r.Y + r.Height;
        // Angles under 0.01 degrees skip the rotation.
        if (Math.Abs(degrees) < 0.01) return new Box(x0, y0, x1 - x0, y1 - y0);

        var a = degrees * Math.PI / 180;
        double cos = Math.Cos(a), sin = Math.Sin(a);
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x0, y1), (x1, y1) })
        {
            var dx = x - cx;
            var dy = y - cy;
            var ux = cx + dx * cos - dy * sin;
            var uy = cy + dx * sin + dy * cos;
            minX = Math.Min(minX, ux);
            maxX = Math.Max(maxX, ux);
            minY = Math.Min(minY, uy);
            maxY = Math.Max(maxY, uy);
        }
        return new Box(minX, minY, maxX - minX, maxY - minY);
    }
}
