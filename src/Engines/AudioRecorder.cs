using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace PishuVsluh.Engines;

/// <summary>The capture that AppModel drives; tests pass their own.</summary>
public interface IAudioRecorder
{
    /// <summary>Level 0..1 of the latest captured buffer; raised on the capture thread.</summary>
    event Action<double>? LevelChanged;
    /// <summary>Raised once after Start, when the first audio arrives.</summary>
    event Action? AudioStarted;
    /// <summary>Starts capturing from the input with this endpoint id; "" is Windows' default capture device.</summary>
    void Start(string inputId);
    /// <summary>Stops capturing and returns what was captured as mono 16 kHz samples in [-1, 1].</summary>
    float[] Stop();
}

/// <summary>
/// Shared-mode WASAPI capture in the endpoint's own mix format; the raw bytes are kept and
/// normalized once, on Stop.
/// </summary>
public sealed class AudioRecorder : IAudioRecorder
{
    private readonly MemoryStream _data = new();
    private WasapiRecorder? _recorder;
    private WaveFormat _format = new();
    private bool _audioStarted;

    public event Action<double>? LevelChanged;
    public event Action? AudioStarted;

    public void Start(string inputId)
    {
        using var enumerator = new MMDeviceEnumerator();
        // Role.Console is the endpoint Windows calls the default device, the one AudioInputs reports.
        using var device = inputId.Length > 0 ? enumerator.GetDevice(inputId) : enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        var recorder = new WasapiRecorderBuilder().WithDevice(device).Build();
        _format = recorder.WaveFormat;
        _data.SetLength(0);
        _audioStarted = false;
        recorder.DataAvailable += (buffer, flags, _, _) =>
        {
            // A Bluetooth headset may deliver nothing for seconds after the stream starts.
            if (buffer.IsEmpty) return;
            // WASAPI says a packet flagged silent is to be read as zeros, whatever the bytes hold.
            if (flags.HasFlag(AudioClientBufferFlags.Silent)) buffer = new byte[buffer.Length];
            _data.Write(buffer);
            LevelChanged?.Invoke(PcmNormalizer.Level(buffer, _format.BitsPerSample));
            if (!_audioStarted) { _audioStarted = true; AudioStarted?.Invoke(); }
        };
        _recorder = recorder;
        recorder.StartRecording();
    }

    public float[] Stop()
    {
        if (_recorder is not { } recorder) return [];
        _recorder = null;
        // Dispose joins the capture thread, so every DataAvailable has run when it returns.
        // RecordingStopped is not awaited: it is posted to the synchronization context of the thread
        // that built the recorder, which would deadlock a Stop called on the UI thread.
        recorder.Dispose();
        return PcmNormalizer.ToMono16k(_data.GetBuffer().AsSpan(0, (int)_data.Length), _format.SampleRate, _format.Channels, _format.BitsPerSample);
    }
}
