using PishuVsluh.Models;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace PishuVsluh.Engines;

/// <summary>
/// Creates the native context lazily on first use. It tries the GPU unless cpuOnly is set and
/// switches to the CPU at most once.
/// </summary>
public sealed class WhisperEngine : ISpeechEngine
{
    private readonly Func<bool, ISpeechEngine> _createContext;
    private readonly Action? _onCpuFallback;
    private ISpeechEngine? _context;
    private bool _cpuOnly;
    private bool _disposed;

    public WhisperEngine(string modelPath) : this(modelPath, cpuOnly: false, onCpuFallback: null) { }
    internal WhisperEngine(string modelPath, bool cpuOnly, Action? onCpuFallback)
        : this(useGpu => new NativeContext(modelPath, useGpu), cpuOnly, onCpuFallback) { }
    internal WhisperEngine(Func<bool, ISpeechEngine> createContext, bool cpuOnly = false, Action? onCpuFallback = null)
    {
        _createContext = createContext;
        _cpuOnly = cpuOnly;
        _onCpuFallback = onCpuFallback;
    }
    /// <summary>
    /// One second of silence at 16 kHz loads the model and runs a full pass before real input
    /// arrives.
    /// </summary>
    public void Warmup(CancellationToken token) => Transcribe(new float[PcmNormalizer.TargetRate], "Русский", token);
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ISpeechEngine? context = _context;
        _context = null;
        context?.Dispose();
    }

    private sealed class NativeContext : ISpeechEngine
    {
        private readonly WhisperFactory _factory;

        public NativeContext(string modelPath, bool useGpu)
        {
            // When the baseline CPU is needed, only the no-AVX library may load and the GPU
            // request is overridden.
            if (LocalModelChoiceExtensions.WhisperNeedsBaselineCpu)
            {
                RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.CpuNoAvx];
                useGpu = false;
            }
            _factory = WhisperFactory.FromPath(modelPath, new() { UseGpu = useGpu });
            Services.AppLog.Info($"whisper library={RuntimeOptions.LoadedLibrary} gpuRequested={useGpu}");
        }

        public string Transcribe(float[] samples, string language, CancellationToken token)
        {
            // WithNoContext keeps each call independent of the text from the previous call.
            var builder = _factory.CreateBuilder()
                .WithNoContext()
                .WithThreads(Math.Max(2, Environment.ProcessorCount / 2));
            builder = language switch
            {
                "Русский" => builder.WithLanguage("ru"),
                "English" => builder.WithLanguage("en"),
                _ => builder.WithLanguageDetection()
            };
            using var processor = builder.Build();
            var pieces = new List<string>();
            foreach (SegmentData segment in processor.ProcessAsync(samples, token).ToBlockingEnumerable(token))
                pieces.Add(segment.Text);
            return string.Join(" ", pieces).Trim();
        }

        public void Dispose() => _factory.Dispose();
    }

    /// <summary>
    /// An exception on the GPU context triggers one rebuild on the CPU; an empty result is silence and
    /// is returned as it is. After cancellation, or once on the CPU, exceptions propagate.
    /// </summary>
    public string Transcribe(float[] samples, string language, CancellationToken token)
    {
        _context ??= _createContext(!_cpuOnly);
        try
        {
            return _context.Transcribe(samples, language, token) ?? "";
        }
        catch when (!token.IsCancellationRequested && !_cpuOnly)
        {
        }
        if (token.IsCancellationRequested || _cpuOnly) return "";
        _context.Dispose();
        _context = _createContext(false);
        _cpuOnly = true;
        _onCpuFallback?.Invoke();
        return _context.Transcribe(samples, language, token) ?? "";
    }
}
