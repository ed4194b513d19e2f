// Stand-in for the Windows Runtime off Windows: Windows.Data.Pdf, the members that src/ calls.
// Debian's poppler-utils read the document from stdin: pdfinfo gives the pages and their sizes,
// pdftoppm draws a page.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Northwind.Redact.Stubs;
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
    private readonly byte[] data;
    private readonly List<Size> sizes;
    private PdfDocument(byte[] data, List<Size> sizes) => (this.data, this.sizes) = (data, sizes);

    public uint PageCount => (uint)sizes.Count;

    public static async Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream)
    {
        var data = ((ManagedStream)inputStream).ReadAll();
        var (code, output, error) = await Tool.Run("pdfinfo", data, "-f", "1", "-l", $"{int.MaxValue}", "-");
        // ERROR_WRONG_PASSWORD, as Windows throws it.
        if (error.Contains("Incorrect password")) throw new COMException(error.Trim(), unchecked((int)0x8007052B));
        if (code != 0) throw new InvalidDataException(error.Trim());
        var text = Encoding.UTF8.GetString(output);
        var turns = Regex.Matches(text, @"^Page +(\d+) rot: +(\d+)", RegexOptions.Multiline)
            .ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value) % 180 == 90);
        // Points become Windows's units of 1/96 inch; a page turned a quarter swaps its sides.
        var sizes = Regex.Matches(text, @"^Page +(\d+) size: +([\d.]+) x ([\d.]+) pts", RegexOptions.Multiline)
            .Select(m => (Turned: turns.GetValueOrDefault(m.Groups[1].Value),
                W: double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 4 / 3,
                H: double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) * 4 / 3))
            .Select(p => p.Turned ? new Size(p.H, p.W) : new Size(p.W, p.H))
            .ToList();
        return new PdfDocument(data, sizes);
    }

    public PdfPage GetPage(uint pageIndex) => new(data, (int)pageIndex + 1, sizes[(int)pageIndex]);
}

internal sealed class PdfPage(byte[] data, int number, Size size) : IDisposable
{
    public Size Size => size;

    // Drawn on white at exactly the asked size, as a PNG, which the decoder stand-in reads
    // whatever encoder the options name.
    public async Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
    {
        var (code, output, error) = await Tool.Run("pdftoppm", data, "-f", $"{number}", "-l", $"{number}",
            "-scale-to-x", $"{options.DestinationWidth}", "-scale-to-y", $"{options.DestinationHeight}", "-png", "-");
        if (code != 0) throw new InvalidDataException(error.Trim());
        await ((ManagedStream)outputStream).Inner.WriteAsync(output);
    }

    public void Dispose() { }
}
