// Stand-in for the Windows Runtime off Windows: Windows.Media.MediaProperties and
// Windows.Media.Transcoding, the members that src/ calls. Debian's ffprobe looks for audio in the
// source and ffmpeg transcodes it, each on a temporary copy, since some containers need seeking.
using Northwind.Redact.Stubs;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Windows.Media.MediaProperties
{
    internal enum AudioEncodingQuality { Low }

    internal sealed record AudioEncodingProperties(uint SampleRate, uint ChannelCount, uint BitsPerSample)
    {
        public static AudioEncodingProperties CreatePcm(uint sampleRate, uint channelCount, uint bitsPerSample) =>
            new(sampleRate, channelCount, bitsPerSample);
    }

    internal sealed class MediaEncodingProfile
    {
        public AudioEncodingProperties Audio { get; set; }

        // A plain PCM WAV to start from; src/ sets the audio it wants.
        public static MediaEncodingProfile CreateWav(AudioEncodingQuality quality) =>
            new() { Audio = AudioEncodingProperties.CreatePcm(44_100, 2, 16) };
    }
}

namespace Windows.Media.Transcoding
{
    internal enum TranscodeFailureReason { None, CodecNotFound }

    internal sealed class PrepareTranscodeResult(bool canTranscode, TranscodeFailureReason failureReason, Func<Task> transcode)
    {
        public bool CanTranscode => canTranscode;
        public TranscodeFailureReason FailureReason => failureReason;
        public Task TranscodeAsync() => transcode();
    }

    internal sealed class MediaTranscoder
    {
        public bool AlwaysReencode { get; set; }
        public bool HardwareAccelerationEnabled { get; set; }

        public async Task<PrepareTranscodeResult> PrepareStreamTranscodeAsync(IRandomAccessStream source,
            IRandomAccessStream destination, MediaEncodingProfile profile)
        {
            var data = ((ManagedStream)source).ReadAll();
            var (code, streams, error) = await Copied(data, file => Tool.Run("ffprobe", [], "-v", "error",
                "-select_streams", "a", "-show_entries", "stream=index", "-of", "csv=p=0", file));
            if (code != 0) throw new InvalidDataException(error.Trim());
            if (streams.Length == 0) return new(false, TranscodeFailureReason.CodecNotFound, () => Task.CompletedTask);
            var audio = profile.Audio;
            return new(true, TranscodeFailureReason.None, async () =>
            {
                var wav = Path.GetTempFileName();
                try
                {
                    var (done, _, failure) = await Copied(data, file => Tool.Run("ffmpeg", [], "-v", "error", "-y",
                        "-i", file, "-map", "0:a:0", "-ar", $"{audio.SampleRate}", "-ac", $"{audio.ChannelCount}",
                        "-c:a", $"pcm_s{audio.BitsPerSample}le", "-f", "wav", wav));
                    if (done != 0) throw new InvalidDataException(failure.Trim());
                    await ((ManagedStream)destination).Inner.WriteAsync(await File.ReadAllBytesAsync(wav));
                }
                finally { File.Delete(wav); }
            });
        }

        // Runs the work on a temporary file holding the data, removed afterwards.
        private static async Task<T> Copied<T>(byte[] data, Func<string, Task<T>> work)
        {
            var file = Path.GetTempFileName();
            try
            {
                await File.WriteAllBytesAsync(file, data);
                return await work(file);
            }
            finally { File.Delete(file); }
        }
    }
}
