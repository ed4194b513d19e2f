using System.Buffers.Binary;
using System.Text;

namespace Northwind.Redact.Tests;

public class AudioTests
{
    // A 44.1 kHz stereo 16-bit WAV of a tone, the given seconds long.
    private static byte[] Tone(double seconds)
    {
        var samples = (int)(44_100 * seconds);
        var wav = new byte[44 + samples * 4];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(wav, 0);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), wav.Length - 8);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(wav, 8);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), 2);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), 44_100);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28), 44_100 * 4);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32), 4);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), 16);
        Encoding.ASCII.GetBytes("data").CopyTo(wav, 36);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), samples * 4);
        for (var i = 0; i < samples; i++)
        {
            var v = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 44_100));
            BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(44 + i * 4), v);
            BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(46 + i * 4), v);
        }
        return wav;
    }

    private static async Task<byte[]> Convert(byte[] source)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            await File.WriteAllBytesAsync(Path.Combine(dir, "in"), source);
            await Audio.ToWav(Path.Combine(dir, "in"), Path.Combine(dir, "out.wav"));
            return await File.ReadAllBytesAsync(Path.Combine(dir, "out.wav"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task ToWavGives16KilohertzMonoOfTheSameLength()
    {
        var wav = await Convert(Tone(1.5));

        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(22)));
        Assert.Equal(16_000, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24)));
        Assert.Equal(16, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(34)));
        Assert.Equal(wav.Length - 44, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40)));
        Assert.InRange(wav.Length - 44, 1.49 * 32_000, 1.51 * 32_000);
    }

    [Fact]
    public async Task WhatIsNotAudioIsRefused()
    {
        var failure = await Assert.ThrowsAsync<Failure>(() => Convert(Encoding.ASCII.GetBytes("hello, not audio")));
        Assert.Equal("Windows could not open the audio", failure.Message);
    }
}
