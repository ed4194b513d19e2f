// Stand-in for the Windows Runtime off Windows: Windows.Data.Pdf, the members that src/ calls.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

internal sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public uint DestinationHeight { get; set; }
    public Windows.UI.Color BackgroundColor { get; set; }
    public Guid BitmapEncoderId { get; set; }
}

internal sealed class PdfDocument
{
    public uint PageCount => throw new NotSupportedException("PDF drawing");

    public static Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream) =>
        throw new NotSupportedException("PDF drawing");

    public PdfPage GetPage(uint pageIndex) => throw new NotSupportedException("PDF drawing");
}

internal sealed class PdfPage : IDisposable
{
    public Size Size => throw new NotSupportedException("PDF drawing");

    public Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) =>
        throw new NotSupportedException("PDF drawing");

    public void Dispose() { }
}
