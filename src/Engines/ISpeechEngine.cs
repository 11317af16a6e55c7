/*
 * A disposable recogniser that turns samples and a language into text.
 */
namespace PishuVsluh.Engines;

public interface ISpeechEngine : IDisposable
{
    string Transcribe(float[] samples, string language, CancellationToken token);
}
