// Stand-in for the Windows Runtime off Windows: Windows.Media.Ocr, the members that src/ calls.
// Debian's tesseract reads the bitmap, given as a PNM on stdin, and its TSV gives lines, words
// and boxes.
using System.Text;
using Northwind.Redact.Stubs;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

internal sealed record OcrWord(string Text, Rect BoundingRect);

internal sealed record OcrLine(IReadOnlyList<OcrWord> Words);

internal sealed record OcrResult(double? TextAngle, IReadOnlyList<OcrLine> Lines);

internal sealed class OcrEngine
{
    // As Windows documents it.
    public static uint MaxImageDimension => 2600;

    // Null where tesseract can't be started, as Windows gives null where it has no recognizer.
    public static OcrEngine TryCreateFromUserProfileLanguages()
    {
        try { return Tool.Run("tesseract", [], "--version").GetAwaiter().GetResult().Code == 0 ? new OcrEngine() : null; }
        catch (Exception) { return null; }
    }

    public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
    {
        var (w, h, bgra) = (bitmap.PixelWidth, bitmap.PixelHeight, bitmap.Pixels);
        var header = Encoding.ASCII.GetBytes($"P6\n{w} {h}\n255\n");
        var pnm = new byte[header.Length + w * h * 3];
        header.CopyTo(pnm, 0);
        for (int i = 0, o = header.Length; i < w * h * 4; i += 4, o += 3)
            (pnm[o], pnm[o + 1], pnm[o + 2]) = (bgra[i + 2], bgra[i + 1], bgra[i]);
        var (code, output, error) = await Tool.Run("tesseract", pnm, "stdin", "stdout", "tsv");
        if (code != 0) throw new InvalidOperationException(error);
        // Columns: level, page, block, paragraph, line, word, left, top, width, height, confidence,
        // text; level 5 is a word, and block, paragraph and line together name its line.
        var lines = Encoding.UTF8.GetString(output).Split('\n').Skip(1)
            .Select(row => row.TrimEnd('\r').Split('\t'))
            .Where(c => c.Length == 12 && c[0] == "5")
            .GroupBy(c => (c[2], c[3], c[4]))
            .Select(line => new OcrLine(line.Select(c => new OcrWord(c[11],
                new Rect(int.Parse(c[6]), int.Parse(c[7]), int.Parse(c[8]), int.Parse(c[9])))).ToList()))
            .ToList();
        return new OcrResult(null, lines);
    }
}
