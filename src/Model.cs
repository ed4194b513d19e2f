namespace Northwind.Redact;

/// <summary>An axis-aligned rectangle in a document's own coordinate space.</summary>
internal readonly record struct Box(double X, double Y, double W, double H)
{
    internal double Right => X + W;
    internal double Bottom => Y + H;
    internal Box Padded()
    {
        // The pad is 15% of the height but never under 1.5 per side. H = 20 gives 3, so the box
        // grows by 6 each way; H = 8 gives 1.5.
        double p = Math.Max(1.5, H * 0.15);
        return new Box(X - p, Y - p, W + 2 * p, H + 2 * p);
    }
}

/// <summary>A word of a shown line, as char offsets into the line's text, with the bounds its
/// glyphs are drawn at.</summary>
internal sealed record Word(int Start, int End, Box Box);

/// <summary>One unit of visible text in a part, with where its words are drawn.</summary>
internal sealed record Line(string Text, List<Word> Words);

internal sealed class Failure(string message) : Exception(message);

/// <summary>What was read: "image" or "pdf", the format's type name, and one page per frame or page.</summary>
internal sealed record Reading(string Kind, string Format, List<Page> Pages);

/// <summary>A frame or page of W × H, its lines, and how they were found: "ocr", "text" or "text+ocr".</summary>
internal sealed record Page(double W, double H, List<Line> Lines, string Via);

/// <summary>A redacted file, its format and media type, and the frames or pages painted over.</summary>
internal sealed record Redacted(byte[] Bytes, string Format, string MediaType, List<int> Changed);
