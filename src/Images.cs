/*
 * Opens image bytes with the Windows imaging decoders, turns frames into BGRA rasters and writes
 * rasters back out with an encoder. Open checks the frame count first and puts any decoder failure
 * into a Failure message. Read then runs OCR on every frame and names the format from two lookup
 * tables. Redact covers the given boxes frame by frame and re-encodes in the source format if it
 * is one of the kept formats, or as PNG if not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Northwind.Redact;

internal static class Images
{
    /// <summary>
    /// Alpha tells Encode whether transparency may be written for this format.
    /// </summary>
    private sealed record Kind(Guid Decoder, Guid Encoder, string Format, string MediaType, bool Alpha);

    private static readonly Kind Png = new(BitmapDecoder.PngDecoderId, BitmapEncoder.PngEncoderId, "public.png", "image/png", true);
    /// <summary>
    /// Formats that Redact writes back in their own format, found by decoder id.
    /// </summary>
    private static readonly Kind[] Kept =
    [
        new(BitmapDecoder.JpegDecoderId, BitmapEncoder.JpegEncoderId, "public.jpeg", "image/jpeg", false),
        Png,
        new(BitmapDecoder.GifDecoderId, BitmapEncoder.GifEncoderId, "com.compuserve.gif", "image/gif", true),
        new(BitmapDecoder.TiffDecoderId, BitmapEncoder.TiffEncoderId, "public.tiff", "image/tiff", true),
        new(BitmapDecoder.BmpDecoderId, BitmapEncoder.BmpEncoderId, "com.microsoft.bmp", "image/bmp", false),
    ];

    /// <summary>
    /// The blocking write leaves the position at the end, so the seek back to zero is what lets a
    /// decoder read the picture from its start.
    /// </summary>
    internal static IRandomAccessStream StreamOf(byte[] data)
    {
        var stream = new InMemoryRandomAccessStream();
        stream.WriteAsync(data.AsBuffer()).AsTask().GetAwaiter().GetResult();
        stream.Seek(0);
        return stream;
    }

    /// <summary>
    /// Reads from offset zero whatever the stream's current position. An empty stream returns an
    /// empty array without creating a reader.
    /// </summary>
    internal static async Task<byte[]> BytesOf(IRandomAccessStream stream)
    {
        var data = new byte[stream.Size];
        if (data.Length == 0) return data;
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)data.Length);
        reader.ReadBytes(data);
        return data;
    }

    private static async Task<BitmapDecoder> Open(byte[] data)
    {
        BitmapDecoder decoder;
        // Any exception from decoder creation becomes a Failure, naming the missing extension when
        // NoReader recognises the header.
        try { decoder = await BitmapDecoder.CreateAsync(StreamOf(data)); }
        catch (Exception) { throw new Failure(NoReader(data) ?? "not an image Windows can read"); }
        var frames = decoder.FrameCount;
        if (frames == 0) throw new Failure("not an image Windows can read");
        // For example, 101 frames are refused with that count in the message, while 100 pass.
        if (frames > 100) throw new Failure($"the image has {frames} frames, more than 100");
        // A single-frame GIF is still accepted.
        if (frames > 1 && decoder.DecoderInformation.CodecId == BitmapDecoder.GifDecoderId)
            throw new Failure("a GIF of several frames cannot be read on Windows");
        return decoder;
    }

    // WebP and HEIC need the Web Media Extensions and the HEIF Image Extensions, which a
    // machine may lack, and then Windows cannot read the picture at all. Seeing as much
    // from the first bytes lets the error name what is missing.
    private static string? NoReader(byte[] data)
    {
        // Latin-1 maps each byte to one character, so string offsets match byte offsets. Data
        // shorter than 16 bytes gives a shorter head, which the length checks guard.
        var head = Encoding.Latin1.GetString(data, 0, Math.Min(data.Length, 16));
        // WebP is RIFF at offset 0 and WEBP at offset 8.
        if (head.StartsWith("RIFF") && head.Length >= 12 && head.Substring(8, 4) == "WEBP")
            return "Windows has no reader for WebP pictures on this computer (WebP Image Extensions)";
        // Any file with ftyp at offset 4 gets this message, which is why it names both formats.
        if (head.Length >= 12 && head.Substring(4, 4) == "ftyp")
            return "Windows has no reader for HEIC or AVIF pictures on this computer (HEIF and AV1 Image Extensions)";
        return null;
    }

    internal static async Task<Raster> Decode(BitmapFrame frame)
    {
        // These are sizes after EXIF orientation, so a 4000×3000 frame rotated a quarter turn
        // gives 3000×4000. Long keeps the product from overflowing.
        var w = (long)frame.OrientedPixelWidth;
        var h = (long)frame.OrientedPixelHeight;
        // 10000×10000 is exactly 100,000,000 and passes. 10001×10000 is refused.
        if (w * h > 100_000_000L) throw new Failure($"the image is {w}×{h} pixels, more than the filter reads");
        if (w == 0 || h == 0) throw new Failure("the image could not be decoded");

        byte[] pixels;
        try
        {
            // Where conversion to sRGB fails, the pixels are read without colour management.
            try { pixels = await Pixels(frame, ColorManagementMode.ColorManageToSRgb); }
            catch (Exception) { pixels = await Pixels(frame, ColorManagementMode.DoNotColorManage); }
        }
        catch (Exception) { throw new Failure("the image could not be decoded"); }

        // Four bytes per pixel, so 3000×2000 must yield 24,000,000 bytes.
        if (pixels.Length != w * h * 4) throw new Failure("the image could not be decoded");
        // An opaque frame is given no alpha back.
        return new Raster(pixels, (int)w, (int)h, frame.BitmapAlphaMode != BitmapAlphaMode.Ignore,
            frame.DpiX > 0 ? frame.DpiX : 96, frame.DpiY > 0 ? frame.DpiY : 96);
    }

    /// <summary>
    /// The identity transform and respected EXIF orientation make the bytes match the oriented
    /// width and height checked in Decode.
    /// </summary>
    private static async Task<byte[]> Pixels(BitmapFrame frame, ColorManagementMode colors)
    {
        var provider = await frame.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, new BitmapTransform(),
            ExifOrientationMode.RespectExifOrientation, colors);
        return provider.DetachPixelData();
    }

    // The first frame of the image, decoded to BGRA.
    internal static async Task<Raster> Decode(byte[] data)
    {
        var decoder = await Open(data);
        var frame = await decoder.GetFrameAsync(0);
        return await Decode(frame);
    }

    // Every frame is written with the given encoder. Where alpha is not kept, each pixel
    // is made opaque.
    internal static async Task<byte[]> Encode(Guid encoder, IReadOnlyList<Raster> frames, double? quality = null, bool alpha = false)
    {
        // The stream is disposed only when the method returns, after BytesOf has copied it.
        using var stream = new InMemoryRandomAccessStream();
        try
        {
            var properties = new BitmapPropertySet();
            // The same property set is passed again for every later frame.
            if (quality is { } q) properties.Add("ImageQuality", new BitmapTypedValue((float)q, PropertyType.Single));

            var encoding = await BitmapEncoder.CreateAsync(encoder, stream, properties);
            for (var i = 0; i < frames.Count; i++)
            {
                // CreateAsync already opens the first frame, so only later frames need
                // GoToNextFrameAsync.
                if (i > 0) await encoding.GoToNextFrameAsync(properties);
                var frame = frames[i];
                var pixels = frame.Pixels;
                if (!alpha || !frame.HasAlpha)
                {
                    // The copy leaves the caller's raster untouched. Index 3 is the alpha byte of
                    // the first BGRA pixel.
                    pixels = (byte[])pixels.Clone();
                    for (var p = 3; p < pixels.Length; p += 4) pixels[p] = 255;
                }
                encoding.SetPixelData(BitmapPixelFormat.Bgra8,
                    alpha && frame.HasAlpha ? BitmapAlphaMode.Straight : BitmapAlphaMode.Ignore,
                    (uint)frame.Width, (uint)frame.Height, frame.DpiX, frame.DpiY, pixels);
            }
            await encoding.FlushAsync();
        }
        catch (Exception) { throw new Failure("the image could not be written"); }
        return await BytesOf(stream);
    }

    // The text found by OCR on every frame of the image, one page per frame.
    internal static async Task<Reading> Read(byte[] data)
    {
        var decoder = await Open(data);
        var codec = decoder.DecoderInformation.CodecId;
        // Others holds value tuples, so a miss yields a default whose Format is null, and the
        // chain falls to public.image.
        var format = Kept.FirstOrDefault(k => k.Decoder == codec)?.Format ?? Others.FirstOrDefault(o => o.Codec == codec).Format ?? "public.image";
        var pages = new List<Page>();
        for (uint f = 0; f < decoder.FrameCount; f++)
        {
            var raster = await Decode(await decoder.GetFrameAsync(f));
            // Each page takes the oriented size of its raster.
            pages.Add(new Page(raster.Width, raster.Height, await Ocr.Read(raster, 1), "ocr"));
        }
        return new Reading("image", format, pages);
    }

    private static readonly (Guid Codec, string Format)[] Others =
    [
        (BitmapDecoder.WebpDecoderId, "org.webmproject.webp"),
        (BitmapDecoder.HeifDecoderId, "public.heic"),
        (BitmapDecoder.IcoDecoderId, "com.microsoft.ico"),
        (BitmapDecoder.JpegXRDecoderId, "com.microsoft.jpegxr"),
    ];

    internal static async Task<Redacted> Redact(byte[] data, List<List<Box>> boxes)
    {
        var decoder = await Open(data);
        // Codecs outside Kept, such as WebP, HEIC, ICO or JPEG XR, are written back as PNG.
        var kind = Kept.FirstOrDefault(k => k.Decoder == decoder.DecoderInformation.CodecId) ?? Png;
        var frames = new List<Raster>();
        var changed = new List<int>();
        for (uint f = 0; f < decoder.FrameCount; f++)
        {
            var raster = await Decode(await decoder.GetFrameAsync(f));
            // Box lists are matched to frames by index. Frames past the end of the list get no
            // boxes, and extra lists are ignored.
            var hits = f < boxes.Count ? boxes[(int)f] : [];
            // Changed records only frames that had at least one box.
            if (hits.Count > 0) changed.Add((int)f);
            foreach (var box in hits) raster.Cover(box);
            frames.Add(raster);
        }
        // Only JPEG gets a quality setting, 0.92. JPEG and BMP have Alpha false, so their pixels
        // are made opaque.
        var product = await Encode(kind.Encoder, frames,
            kind.Format == "public.jpeg" ? 0.92 : null, kind.Alpha);
        return new Redacted(product, kind.Format, kind.MediaType, changed);
    }
}
