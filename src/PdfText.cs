using UglyToad.PdfPig;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokenization.Scanner;
using UglyToad.PdfPig.Tokens;

namespace Northwind.Redact;

/// <summary>The text a PDF's pages show, read with PdfPig: the page's words grouped into rows,
/// plus the contents of its annotations and the values of its form widgets, each with the
/// rectangle it is drawn in.</summary>
internal sealed class PdfText : IDisposable
{
    private readonly PdfDocument doc;
    private PdfText(PdfDocument doc) => this.doc = doc;
    internal PdfDocument Document => doc;
    internal IPdfTokenScanner Scanner => doc.Structure.TokenScanner;

    /// <summary>Opens the file with PdfPig, or returns null when it cannot: any throw, or a page count
    /// different from the renderer's, since then the parts below would not be the same pages.</summary>
    internal static PdfText Open(byte[] data, uint pages)
    {
        PdfDocument doc = null;
        try
        {
            doc = PdfDocument.Open(data, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
            if (doc.NumberOfPages == pages) return new PdfText(doc);
        }
        catch (Exception) { }
        // Reached on a throw or a page-count mismatch. A document that opened but did not match is
        // disposed here too.
        doc?.Dispose();
        return null;
    }

    public void Dispose() => doc.Dispose();

    /// <summary>The page at <paramref name="index"/>, or null when its size differs from the given
    /// one by more than a point, its <c>/UserUnit</c> is not 1, or it cannot be read.</summary>
    internal UglyToad.PdfPig.Content.Page Page(int index, double w, double h)
    {
        try
        {
            // PdfPig numbers pages from 1.
            var p = doc.GetPage(index + 1);
            if (Math.Abs(p.Width - w) > 1 || Math.Abs(p.Height - h) > 1) return null;
            // A missing /UserUnit passes. One that is present but is not the number 1, including a
            // non-numeric one, rejects the page.
            return p.Dictionary.TryGet(NameToken.UserUnit, out var uu) && uu is not NumericToken { Double: 1.0 }
                ? null : p;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Null only when the page's objects could not be read.</summary>
    internal (List<Line> Lines, bool HasText, bool HasPictures)? Read(UglyToad.PdfPig.Content.Page page)
    {
        try
        {
            // Whitespace-only letters do not count as text. Such a page yields no rows of its own,
            // though its annotations are still read.
            bool hasText = page.Letters.Any(l => !string.IsNullOrWhiteSpace(l.Value));
            var lines = hasText ? Lines(page) : [];
            foreach (var annotation in page.GetAnnotations())
            {
                var texts = new List<string> { annotation.Content };
                if (annotation.Type == AnnotationType.Widget) texts.Add(FieldValue(annotation.AnnotationDictionary));
                // Every word of an annotation gets the whole annotation rectangle, not bounds of
                // its own.
                var box = Shown(page, [annotation.Rectangle.BottomLeft, annotation.Rectangle.TopRight]);
                foreach (var text in texts.Where(t => !string.IsNullOrWhiteSpace(t)))
                    foreach (var sub in text.Split(["\r\n", "\r", "\n"], StringSplitOptions.None))
                    {
                        var words = WordRanges(sub).Select(r => new Word(r.Start, r.End, box)).ToList();
                        if (words.Count > 0) lines.Add(new(sub, words));
                    }
            }
            // HasPictures is true whenever the page has any image.
            return (lines, hasText, page.NumberOfImages > 0);
        }
        catch (Exception) { return null; }
    }

    /// <summary>One Line per run of words that reads as one row of the text, with where each
    /// word's glyphs sit.</summary>
    private static List<Line> Lines(UglyToad.PdfPig.Content.Page page)
    {
        // One entry per shown word: the angle of its direction, where the first letter's origin
        // lies along and across that direction, its size, and the box its glyphs fill.
        var words = new List<(double Angle, double Along, double Cross, double Size, string Text, Box Box)>();
        foreach (var word in page.GetWords())
        {
            if (string.IsNullOrWhiteSpace(word.Text) || word.Letters.Count == 0) continue;
            var first = word.Letters[0];
            var last = word.Letters[^1];
            var (dx, dy) = (last.EndBaseLine.X - first.StartBaseLine.X, last.EndBaseLine.Y - first.StartBaseLine.Y);
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-6)  // a baseline of no length: the nominal direction for the orientation
            {
                (dx, dy) = word.TextOrientation switch
                {
                    TextOrientation.Rotate90 => (0.0, 1.0),
                    TextOrientation.Rotate180 => (-1.0, 0.0),
                    TextOrientation.Rotate270 => (0.0, -1.0),
                    _ => (1.0, 0.0),
                };
                // With length 1, the division below keeps the nominal unit vector.
                length = 1.0;
            }
            dx /= length;
            dy /= length;
            var size = word.Letters.Max(l => l.PointSize);
            // The negated test also catches NaN. The fallback is the word's box height, at least
            // 1.
            if (!(size > 0)) size = Math.Max(1, word.BoundingBox.Height);
            // The direction's normal, and points an ascent above and a descent below both ends of
            // the baseline. Letters whose boxes are more than three times the size add nothing.
            var (nx, ny) = (-dy, dx);
            var (baseStart, baseEnd) = (first.StartBaseLine, last.EndBaseLine);
            // The normal (-dy, dx) points up for left-to-right text. With size 10, the points lie
            // 8.5 above and 2.5 below each end of the baseline.
            var corners = new List<PdfPoint> { new(baseStart.X + nx * size * 0.85, baseStart.Y + ny * size * 0.85), new(baseStart.X - nx * size * 0.25, baseStart.Y - ny * size * 0.25), new(baseEnd.X + nx * size * 0.85, baseEnd.Y + ny * size * 0.85), new(baseEnd.X - nx * size * 0.25, baseEnd.Y - ny * size * 0.25) };
            foreach (var letter in word.Letters)
            {
                var b = letter.BoundingBox;
                if (b.Width > size * 3 || b.Height > size * 3) continue;
                corners.AddRange([b.BottomLeft, b.BottomRight, b.TopLeft, b.TopRight]);
            }
            // Math.Round sends halves to even, so 2.5 degrees gives 0 and 7.5 gives 10.
            var angle = Math.Round(Math.Atan2(dy, dx) * 180 / Math.PI / 5) * 5;  // snapped to 5 degrees
            // Along and across the inclined baseline of the word's own direction.
            words.Add((angle, baseStart.X * dx + baseStart.Y * dy, baseStart.X * nx + baseStart.Y * ny, size, word.Text, Shown(page, corners)));
        }
        var lines = new List<Line>();
        // Rows never mix snapped angles. A tilt of 2.6 degrees and one of 2.4 degrees fall into
        // separate groups.
        foreach (var row in words.GroupBy(w => w.Angle))
        {
            var current = new List<(double Angle, double Along, double Cross, double Size, string Text, Box Box)>();
            void Flush()
            {
                if (current.Count == 0) return;
                // The run's words ordered along the direction, joined by single spaces.
                var text = new System.Text.StringBuilder();
                var words = new List<Word>();
                // Offsets count the single joining spaces, and End is exclusive.
                foreach (var (_, _, c, size, t, b) in current.OrderBy(w => w.Along))
                {
                    if (text.Length > 0) text.Append(' ');
                    var start = text.Length;
                    text.Append(t);
                    words.Add(new(start, text.Length, b));
                }
                lines.Add(new(text.ToString(), words));
                current.Clear();
            }
            // From the top row down.
            foreach (var w in row.OrderByDescending(w => w.Cross))
            {
                // Against the run's first word: one more than a third of the smaller size off it
                // starts a new row.
                if (current.Count > 0 && Math.Abs(current[0].Cross - w.Cross) > Math.Min(current[0].Size, w.Size) * 0.35) Flush();
                current.Add(w);
            }
            Flush();
        }
        return lines;
    }

    /// <summary>The bounds of PDF page-space points, flipped to a top-left origin.</summary>
    private static Box Shown(UglyToad.PdfPig.Content.Page page, IEnumerable<PdfPoint> points)
    {
        var (minX, minY, maxX, maxY) = (double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);
        foreach (var p in points)
        {
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }
        // Y is measured down from the page top. With height 792 and a top edge at 700, Y is 92.
        return new Box(minX, page.Height - maxY, maxX - minX, maxY - minY);
    }

    /// <summary>A widget's /V value, inherited down the Parent chain, depth-bounded against a
    /// cyclic chain.</summary>
    private string FieldValue(DictionaryToken widget)
    {
        var depth = 0;
        // At most 8 dictionaries are checked, starting with the widget itself.
        for (var d = widget; d != null && depth < 8; depth++)
        {
            // The nearest /V wins even when it is not text; the result is then null, and parents
            // are not checked.
            if (d.TryGet(NameToken.V, out var v)) return TextOf(Resolve(v));
            d = d.TryGet(NameToken.Parent, out var p) && Resolve(p) is DictionaryToken up ? up : null;
        }
        return null;
    }

    /// <summary>
    /// Array entries are joined by newlines, which Read splits into separate lines. Empty entries
    /// are dropped.
    /// </summary>
    private string TextOf(IToken t) => t switch
    {
        StringToken s => s.Data,
        HexToken h => h.Data,
        NameToken n => n.Data,
        ArrayToken a => string.Join("\n", a.Data.Select(x => TextOf(Resolve(x))).Where(x => !string.IsNullOrEmpty(x))),
        _ => null,
    };

    /// <summary>The direct object behind a token, following indirect references down to something
    /// else; null if the chain is circular or too long.</summary>
    internal IToken Resolve(IToken t)
    {
        // A reference the scanner cannot find makes t null, which ends the loop and returns null.
        for (var i = 0; i < 8 && t is IndirectReferenceToken r; i++) t = Scanner.Get(r.Data)?.Data;
        return t is IndirectReferenceToken ? null : t;
    }

    /// <summary>Runs of non-whitespace, as char offsets.</summary>
    private static List<(int Start, int End)> WordRanges(string s)
    {
        var ranges = new List<(int, int)>();
        var start = -1;
        // End offsets are exclusive: " ab c" gives (1,3) and (4,5).
        for (var i = 0; i < s.Length; i++)
            if (char.IsWhiteSpace(s[i])) { if (start >= 0) ranges.Add((start, i)); start = -1; }
            else if (start < 0) start = i;
        if (start >= 0) ranges.Add((start, s.Length));
        return ranges;
    }
}
