// SKELETON (issue 3 replaces this file)
using PishuVsluh.Engines;

namespace PishuVsluh.Models;

public enum LocalModelChoice { Whisper, Parakeet }

public static class LocalModelChoiceExtensions
{
    public static IReadOnlyList<LocalModelChoice> AllCases() => [LocalModelChoice.Whisper, LocalModelChoice.Parakeet];
    public static string ShortTitle(this LocalModelChoice choice) => throw new NotImplementedException();
    /// <summary>True when the processor lacks AVX2, so Whisper loads its no-AVX library.</summary>
    public static bool WhisperNeedsBaselineCpu => throw new NotImplementedException();
    /// <summary>appFolder\models\&lt;model&gt;; appFolder is SettingsStore.Folder (%LocalAppData%\PishuVsluh).</summary>
    public static string Folder(this LocalModelChoice choice, string appFolder) => throw new NotImplementedException();
    /// <summary>The file names the engine reads from the model's folder (the manifest lists the same names).</summary>
    public static IReadOnlyList<string> FileNames(this LocalModelChoice choice) => throw new NotImplementedException();
    /// <summary>Creates the model's engine from the files in folder.</summary>
    public static ISpeechEngine CreateEngine(this LocalModelChoice choice, string folder) => throw new NotImplementedException();
}
