using System.Runtime.InteropServices;

namespace PishuVsluh.Engines;

/// <summary>
/// Turns captured PCM (16-bit integer or 32-bit float, any rate and channel count) into the mono
/// 16 kHz samples in [-1, 1] that both engines take.
/// </summary>
public static class PcmNormalizer
{
    public const int TargetRate = 16000;

    public static float[] ToMono16k(ReadOnlySpan<byte> pcm, int sampleRate, int channels, int bitsPerSample)
    {
        float[] samples = Samples(pcm, bitsPerSample);
        int frames = samples.Length / channels;
        var result = new float[(int)((long)frames * TargetRate / sampleRate)];
        for (int i = 0; i < result.Length; i++)
        {
            // Averages the input frames that fall into this output sample's span: a cheap low-pass
            // when downsampling (48 kHz → 3 frames each), and a sample hold when upsampling (8 kHz).
            int from = (int)((long)i * sampleRate / TargetRate);
            int to = Math.Max(from + 1, (int)((long)(i + 1) * sampleRate / TargetRate));
            float sum = 0;
            for (int s = from * channels; s < to * channels; s++) sum += samples[s];
            result[i] = Math.Clamp(sum / ((to - from) * channels), -1f, 1f);
        }
        return result;
    }

    /// <summary>The RMS of the buffer, 0..1; quiet speech is around 0.05, loud speech 0.3.</summary>
    public static double Level(ReadOnlySpan<byte> pcm, int bitsPerSample)
    {
        float[] samples = Samples(pcm, bitsPerSample);
        if (samples.Length == 0) return 0;
        double sum = 0;
        foreach (float sample in samples) sum += sample * sample;
        return Math.Min(1, Math.Sqrt(sum / samples.Length));
    }

    private static float[] Samples(ReadOnlySpan<byte> pcm, int bitsPerSample)
    {
        if (bitsPerSample == 32) return MemoryMarshal.Cast<byte, float>(pcm).ToArray();
        ReadOnlySpan<short> shorts = MemoryMarshal.Cast<byte, short>(pcm);
        var samples = new float[shorts.Length];
        for (int i = 0; i < shorts.Length; i++) samples[i] = shorts[i] / 32768f;
        return samples;
    }
}
