// Stand-in for the Windows Runtime off Windows: Windows.Media.MediaProperties and
// Windows.Media.Transcoding, the members that src/ calls.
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

        public static MediaEncodingProfile CreateWav(AudioEncodingQuality quality) =>
            throw new NotSupportedException("audio transcoding");
    }
}

namespace Windows.Media.Transcoding
{
    internal enum TranscodeFailureReason { None, Unknown, InvalidProfile, CodecNotFound }

    internal sealed class PrepareTranscodeResult
    {
        public bool CanTranscode => throw new NotSupportedException("audio transcoding");
        public TranscodeFailureReason FailureReason => throw new NotSupportedException("audio transcoding");
        public Task TranscodeAsync() => throw new NotSupportedException("audio transcoding");
    }

    internal sealed class MediaTranscoder
    {
        public bool AlwaysReencode { get; set; }
        public bool HardwareAccelerationEnabled { get; set; }

        public Task<PrepareTranscodeResult> PrepareStreamTranscodeAsync(IRandomAccessStream source,
            IRandomAccessStream destination, MediaEncodingProfile profile) =>
            throw new NotSupportedException("audio transcoding");
    }
}
