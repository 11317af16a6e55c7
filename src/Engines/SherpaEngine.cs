using System.Runtime.InteropServices;

namespace PishuVsluh.Engines;

/// <summary>
/// Runs a sherpa-onnx offline transducer model (encoder, decoder, joiner, tokens) on the CPU
/// through its C API. The recognizer handle is owned here and released by Dispose.
/// </summary>
public sealed class SherpaEngine : ISpeechEngine
{
    public const int LanguageEnglish = 0;
    public const int LanguageRussian = 18;

    private nint _recognizer;

    public SherpaEngine(string encoder, string decoder, string joiner, string tokens)
    {
        // Starting from default leaves every unset field zero or a null pointer, so only the
        // fields assigned below reach the native side.
        Interop.SherpaOnnxOfflineRecognizerConfig config = default;
        config.FeatConfig.SampleRate = PcmNormalizer.TargetRate;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Transducer.Encoder = Utf8(encoder);
        config.ModelConfig.Transducer.Decoder = Utf8(decoder);
        config.ModelConfig.Transducer.Joiner = Utf8(joiner);
        config.ModelConfig.Tokens = Utf8(tokens);
        // Uses half the logical cores but never fewer than 2: 12 cores give 6 threads, 2 cores
        // give 2.
        config.ModelConfig.NumThreads = Math.Max(2, Environment.ProcessorCount / 2);
        config.ModelConfig.Debug = 0;
        config.ModelConfig.Provider = Utf8("cpu");
        config.LmConfig.Model = nint.Zero;
        config.DecodingMethod = Utf8("greedy_search");
        config.MaxActivePaths = 4;
        config.HotwordsFile = nint.Zero;
        config.HotwordsScore = 0f;
        config.RuleFsts = nint.Zero;
        config.RuleFars = nint.Zero;
        config.BlankPenalty = 0f;
        // The native strings are freed as soon as the create call returns or throws, so none of
        // them leak. A zero handle is checked only afterwards.
        try { _recognizer = SherpaOnnxCreateOfflineRecognizer(ref config); }
        finally { FreeStringPointers(ref config); }
        if (_recognizer == nint.Zero) throw new InvalidOperationException("Не удалось загрузить модель Parakeet. Файлы повреждены или не подходят этой сборке.");
    }

    /// <summary>
    /// Null maps to a null pointer. Every other result is an unmanaged allocation that
    /// FreeStringPointers must release.
    /// </summary>
    private static nint Utf8(string? s) => s is null ? nint.Zero : Marshal.StringToCoTaskMemUTF8(s);

    /// <summary>
    /// This must free exactly the fields the constructor filled through Utf8. A new string field
    /// has to be added to both places.
    /// </summary>
    private static void FreeStringPointers(ref Interop.SherpaOnnxOfflineRecognizerConfig config)
    {
        void Free(nint p) { if (p != nint.Zero) Marshal.FreeCoTaskMem(p); }
        Free(config.ModelConfig.Transducer.Encoder);
        Free(config.ModelConfig.Transducer.Decoder);
        Free(config.ModelConfig.Transducer.Joiner);
        Free(config.ModelConfig.Tokens);
        Free(config.ModelConfig.Provider);
        Free(config.DecodingMethod);
    }

    public string Transcribe(float[] samples, int? languageHint, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A fresh stream is created on every call and destroyed in the finally block, even when
        // the call is cancelled.
        nint stream = SherpaOnnxCreateOfflineStream(_recognizer);
        if (stream == nint.Zero) throw new InvalidOperationException("Не удалось создать поток распознавания.");
        try
        {
            // The samples must be 16 kHz, the same rate as FeatConfig.
            SherpaOnnxAcceptWaveformOffline(stream, PcmNormalizer.TargetRate, samples, samples.Length);
            // Cancellation is checked only between native calls, so a decode that is already
            // running is not interrupted.
            token.ThrowIfCancellationRequested();
            SherpaOnnxDecodeOfflineStream(_recognizer, stream);
            token.ThrowIfCancellationRequested();
            nint res = SherpaOnnxGetOfflineStreamResult(stream);
            if (res == nint.Zero) return "";
            try
            {
                // This reads the pointer-sized field at offset 0 of the native result as the text
                // pointer.
                nint textPtr = Marshal.ReadIntPtr(res);
                return textPtr == nint.Zero ? "" : Marshal.PtrToStringUTF8(textPtr) ?? "";
            }
            finally { SherpaOnnxDestroyOfflineRecognizerResult(res); }
        }
        finally { SherpaOnnxDestroyOfflineStream(stream); }
    }

    /// <summary>
    /// Only "Русский" and "English" map to a language constant. Any other string passes null.
    /// </summary>
    string ISpeechEngine.Transcribe(float[] samples, string language, CancellationToken token)
        => Transcribe(samples, language switch { "Русский" => LanguageRussian, "English" => LanguageEnglish, _ => null }, token);

    /// <summary>
    /// Zeroing the handle makes a second Dispose a no-op.
    /// </summary>
    public void Dispose()
    {
        if (_recognizer != nint.Zero) { SherpaOnnxDestroyOfflineRecognizer(_recognizer); _recognizer = nint.Zero; }
    }

    [DllImport("sherpa-onnx-c-api", CallingConvention = CallingConvention.Cdecl)] private static extern nint SherpaOnnxCreateOfflineRecognizer(ref Interop.SherpaOnnxOfflineRecognizerConfig config);
    [DllImport("sherpa-onnx-c-api", CallingConvention = CallingConvention.Cdecl)] private static extern void SherpaOnnxDestroyOfflineRecognizer(nint recognizer);
    [DllImport("sherpa-onnx-c-api", CallingConvention = CallingConvention.Cdecl)] private static extern nint SherpaOnnxCreateOfflineStream(nint recognizer);
    [DllImport("sherpa-onnx-c-api", CallingConvention = CallingConvention.Cdecl)] private static extern void SherpaOnnxDestroyOfflineStream(nint stream);
    [DllImport("sherpa-onnx-c-api", CallingConvention = CallingConvention.Cdecl)] private static extern void SherpaOnnxAcceptWaveformOffline(nint stream, int sampleRate, float[] samples, int n);
    [DllImport("sherpa-onnx-c-api", CallingConvention = CallingConvention.Cdecl)] private static extern void SherpaOnnxDecodeOfflineStream(nint recognizer, nint stream);
    [DllImport("sherpa-onnx-c-api", CallingConvention = CallingConvention.Cdecl)] private static extern nint SherpaOnnxGetOfflineStreamResult(nint stream);
    [DllImport("sherpa-onnx-c-api", CallingConvention = CallingConvention.Cdecl)] private static extern void SherpaOnnxDestroyOfflineRecognizerResult(nint result);
}
