// Stand-in for the Windows Runtime off Windows: Windows.Media.Ocr, the members that src/ calls.
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

internal sealed record OcrWord(string Text, Rect BoundingRect);

internal sealed record OcrLine(IReadOnlyList<OcrWord> Words);

internal sealed record OcrResult(double? TextAngle, IReadOnlyList<OcrLine> Lines);

internal sealed class OcrEngine
{
    public static uint MaxImageDimension => 2600;

    public static OcrEngine TryCreateFromUserProfileLanguages() => throw new NotSupportedException("text recognition");

    public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => throw new NotSupportedException("text recognition");
}
