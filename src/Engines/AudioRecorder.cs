// SKELETON (issue 3 replaces this file)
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

public sealed class AudioRecorder : IAudioRecorder
{
    public event Action<double>? LevelChanged;
    public event Action? AudioStarted;
    public void Start(string inputId) => throw new NotImplementedException();
    public float[] Stop() => throw new NotImplementedException();
}
