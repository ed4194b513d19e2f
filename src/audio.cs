/*
 * Converts an audio file with Windows Media transcoding into 16 kHz mono 16-bit PCM, then rewrites
 * that output as a WAV file with a plain 44-byte header. ToWav runs the transcoder into a ".part"
 * file next to the destination and turns transcoder errors into Failure messages. Plain then walks
 * the RIFF chunks of that part file, checks the fmt chunk against the requested format, and copies
 * the data chunk under a fresh header. The destination is created only after a matching fmt chunk
 * and a data chunk are found, and the finally block removes the part file whether or not the
 * conversion worked.
 */
using System.Buffers.Binary;
using System.Text;

namespace Northwind.Redact;

// Writes the audio as a WAV file of 16-bit little-endian signed PCM at
// 16 kHz, mono.
static class Audio
{
    /// <summary>
    /// Rate is both the sample rate asked of the transcoder and the only rate Plain accepts; with
    /// 16-bit mono audio the byte rate is Rate * 2 = 32,000.
    /// </summary>
    const int Rate = 16_000;

    internal static async Task ToWav(string source, string destination)
    {
        var src = Path.GetFullPath(source);
        var dst = Path.GetFullPath(destination);
        if (!File.Exists(src)) throw new Failure("the file was not found");

        // The transcoder writes here instead of to the destination, so the destination is written
        // only by Plain after the part file has been parsed.
        var part = dst + ".part";
        try
        {
            using (var input = await Windows.Storage.Streams.FileRandomAccessStream
                .OpenAsync(src, Windows.Storage.FileAccessMode.Read))
            using (var output = await Windows.Storage.Streams.FileRandomAccessStream.OpenAsync(
                part,
                Windows.Storage.FileAccessMode.ReadWrite,
                Windows.Storage.StorageOpenOptions.None,
                Windows.Storage.Streams.FileOpenDisposition.CreateAlways))
            {
                var profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateWav(
                    Windows.Media.MediaProperties.AudioEncodingQuality.Low);
                // Replaces the audio settings of the Low preset with exactly what Plain checks
                // later: 16,000 Hz, one channel, 16 bits.
                profile.Audio = Windows.Media.MediaProperties.AudioEncodingProperties.CreatePcm(Rate, 1, 16);

                var transcoder = new Windows.Media.Transcoding.MediaTranscoder
                {
                    // The recipe is what matters, so re-encode rather than let
                    // Media Foundation pass a WAV through as a WAV it did not make.
                    AlwaysReencode = true,

                    // Software encoding is the same on every machine.
                    HardwareAccelerationEnabled = false,
                };

                Windows.Media.Transcoding.PrepareTranscodeResult prepared;
                try
                {
                    prepared = await transcoder.PrepareStreamTranscodeAsync(input, output, profile);
                }
                catch (Exception)
                {
                    throw new Failure("Windows could not open the audio");
                }
                // Preparation can fail without throwing; CodecNotFound gets its own message, and
                // every other reason gets the generic one.
                if (!prepared.CanTranscode)
                    throw new Failure(prepared.FailureReason switch
                    {
                        Windows.Media.Transcoding.TranscodeFailureReason.CodecNotFound
                            => "Windows has no decoder for this audio",
                        _ => "Windows could not open the audio",
                    });

                try { await prepared.TranscodeAsync(); }
                catch (Exception)
                {
                    throw new Failure("Windows could not read the audio to its end");
                }
                // Flushes before the stream is disposed, because Plain reopens the part file for
                // reading once this using block ends.
                await output.FlushAsync();
            }

            // MediaTranscoder can write a RIFF header whose declared sizes do
            // not match what follows. Parsing the container here, rather than
            // trusting the extension, is also how a file that only looks like
            // WAV is refused.
            Plain(part, dst);
        }
        finally
        {
            // An IOException here is swallowed so it cannot replace the result or an exception
            // already in flight.
            try { File.Delete(part); }
            catch (IOException) { }
        }
    }

    // Copies the samples of a 16 kHz mono 16-bit PCM WAV out of its container
    // under a plain 44-byte header.
    static void Plain(string part, string to)
    {
        using var source = File.OpenRead(part);
        var header = new byte[12];
        // A part file shorter than 12 bytes, or one without the RIFF and WAVE tags, is refused
        // before any chunk is read.
        if (source.Read(header) != 12
            || Encoding.ASCII.GetString(header, 0, 4) != "RIFF"
            || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
            throw new Failure("Windows did not write the audio as a WAV");

        var chunk = new byte[8];
        var matches = false;
        // The loop reads 8-byte chunk headers until fewer than 8 bytes remain; leaving it by
        // either path ends at the final throw.
        while (source.Read(chunk) == 8)
        {
            var id = Encoding.ASCII.GetString(chunk, 0, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(chunk.AsSpan(4));

            if (id == "fmt ")
            {
                // Reads no more than 64 bytes of fmt. For example, size 18 reads 18 bytes and the
                // seek below skips 0 plus 0 pad; size 100 reads 64 bytes and then skips 36. A fmt
                // chunk shorter than 16 bytes stops the scan.
                var fmt = new byte[Math.Min(size, 64)];
                if (source.Read(fmt) != fmt.Length || fmt.Length < 16) break;
                var format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                var channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                var rate = BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(4));
                var bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));
                matches = format == 1 && channels == 1 && rate == Rate && bits == 16;
                source.Seek(size - fmt.Length + (size & 1), SeekOrigin.Current);
            }
            else if (id == "data")
            {
                // A data chunk that comes before an accepted fmt chunk stops the scan instead of
                // copying samples of an unknown format.
                if (!matches) break;

                var remaining = source.Length - source.Position;
                // A size of zero, or one that runs past the file, is replaced by the bytes that
                // remain. For example, a declared 1,000,000 with 640,001 bytes left gives 640,001,
                // and the next line trims it to 640,000 so it holds whole samples.
                long audio = size == 0 || size > remaining ? remaining : size;
                audio -= audio % 2;
                // The RIFF size field is 36 + audio and has to fit in a uint32.
                if (audio > 4_294_967_295L - 36) throw new Failure("the audio is too long");

                using (var output = File.Create(to))
                {
                    // A plain PCM WAV header.
                    var head = new byte[44];
                    Encoding.ASCII.GetBytes("RIFF").CopyTo(head, 0);
                    // 36 is the 44-byte header minus the 8 bytes of the RIFF tag and size field.
                    BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), (uint)(36 + audio));
                    Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(head, 8);
                    BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(16), 16);
                    BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(20), 1);      // PCM
                    BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(22), 1);      // mono
                    BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(24), Rate);
                    BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(28), Rate * 2);
                    BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(32), 2);      // block
                    BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(34), 16);     // depth
                    Encoding.ASCII.GetBytes("data").CopyTo(head, 36);
                    BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(40), (uint)audio);
                    output.Write(head);

                    var buffer = new byte[64 * 1024];
                    while (audio > 0)
                    {
                        // Copies in blocks of at most 64 KiB and stops early if the source returns
                        // no bytes.
                        var n = source.Read(buffer, 0, (int)Math.Min(buffer.Length, audio));
                        if (n <= 0) break;
                        output.Write(buffer, 0, n);
                        audio -= n;
                    }
                }
                return;
            }
            else
            {
                // A chunk is word-aligned: an odd size carries a pad byte.
                source.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }
        // Reached when the chunks run out, fmt is short, or data comes before a matching fmt.
        throw new Failure("Windows did not write the audio as 16 kHz mono");
    }
}
