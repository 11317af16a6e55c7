using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PishuVsluh.Engines;

namespace PishuVsluh.Tests;

public class EngineTests
{
    private sealed class FakeContext(string? text) : ISpeechEngine
    {
        public string Transcribe(float[] samples, string language, CancellationToken token) => text ?? throw new InvalidOperationException("gpu");
        public void Dispose() { }
    }

    [Fact]
    public void SherpaEngineRejectsMissingModelFiles()
    {
        // The real native library reads the whole config struct and refuses the paths.
        string dir = Path.Combine(Path.GetTempPath(), "no-such-model");
        Assert.Throws<InvalidOperationException>(() => new SherpaEngine(Path.Combine(dir, "encoder.onnx"),
            Path.Combine(dir, "decoder.onnx"), Path.Combine(dir, "joiner.onnx"), Path.Combine(dir, "tokens.txt")));
    }

    // The first context returns `first` (null: throws), a rebuilt one "текст"; expected null: the call throws.
    [Theory]
    [InlineData(false, "", false, "", "True", 0)]
    [InlineData(false, null, false, "текст", "True False", 1)]
    [InlineData(false, "", true, "", "True", 0)]
    [InlineData(false, null, true, null, "True", 0)]
    [InlineData(true, "", false, "", "False", 0)]
    [InlineData(true, null, false, null, "False", 0)]
    public void WhisperFallsBackToCpuOnlyOnceAndNotWhenCancelled(bool cpuOnly, string? first, bool cancelled, string? expected, string contexts, int fallbacks)
    {
        var created = new List<bool>();
        int fallbackCount = 0;
        using var engine = new WhisperEngine(useGpu => { created.Add(useGpu); return new FakeContext(created.Count == 1 ? first : "текст"); }, cpuOnly, () => fallbackCount++);
        var token = new CancellationToken(cancelled);
        if (expected is null) Assert.ThrowsAny<Exception>(() => engine.Transcribe(new float[16], "Русский", token));
        else Assert.Equal(expected, engine.Transcribe(new float[16], "Русский", token));
        Assert.Equal(contexts, string.Join(" ", created));
        Assert.Equal(fallbacks, fallbackCount);
    }

    private static string SourceFile([CallerFilePath] string path = "") => path;

    [Fact]
    public void WhisperReturnsEmptyTextForSilence()
    {
        // From this source file, since the build output may sit outside the repository.
        string root = SourceFile();
        while (!File.Exists(Path.Combine(root, "package.json"))) root = Path.GetDirectoryName(root)!;
        using var engine = new WhisperEngine(Path.Combine(root, "..", "shared", "models", "for-tests-ggml-tiny.bin"));
        Assert.Equal("", engine.Transcribe(new float[16000], "Русский", CancellationToken.None));
    }

    // Stereo 48 kHz: left cycles 0, 0.3, 0.6 and right stays 0.3, so every 3-frame span averages to 0.3.
    [Theory]
    [InlineData(32)]
    [InlineData(16)]
    public void PcmNormalizerMixesAndResamplesTo16kMono(int bits)
    {
        float[] interleaved = new float[4800 * 2];
        for (int f = 0; f < 4800; f++) { interleaved[2 * f] = f % 3 * 0.3f; interleaved[2 * f + 1] = 0.3f; }
        byte[] pcm = bits == 32 ? MemoryMarshal.AsBytes(interleaved.AsSpan()).ToArray()
            : MemoryMarshal.AsBytes(interleaved.Select(s => (short)Math.Round(s * 32767)).ToArray().AsSpan()).ToArray();
        float[] mono = PcmNormalizer.ToMono16k(pcm, 48000, 2, bits);
        Assert.Equal(1600, mono.Length);
        Assert.All(mono, s => Assert.Equal(0.3f, s, 0.001f));
        Assert.Equal(Math.Sqrt(0.12), PcmNormalizer.Level(pcm, bits), 0.001);
    }
}
