using System.IO;
using System.Runtime.Intrinsics.X86;
using PishuVsluh.Engines;

namespace PishuVsluh.Models;

/// <summary>The local models offered: a Whisper ggml model and the Parakeet sherpa-onnx transducer.</summary>
public enum LocalModelChoice { Whisper, Parakeet }

public static class LocalModelChoiceExtensions
{
    public static IReadOnlyList<LocalModelChoice> AllCases() => [LocalModelChoice.Whisper, LocalModelChoice.Parakeet];

    public static string ShortTitle(this LocalModelChoice choice) => choice == LocalModelChoice.Whisper ? "Whisper" : "Parakeet";

    /// <summary>True when the x86 processor lacks AVX2, so Whisper loads its no-AVX library.</summary>
    public static bool WhisperNeedsBaselineCpu => X86Base.IsSupported && !Avx2.IsSupported;

    /// <summary>appFolder\models\&lt;model&gt;; appFolder is SettingsStore.Folder (%LocalAppData%\PishuVsluh).</summary>
    public static string Folder(this LocalModelChoice choice, string appFolder)
        => Path.Combine(appFolder, "models", choice.ToString().ToLowerInvariant());

    /// <summary>The file names the engine reads from the model's folder (the manifest lists the same names),
    /// in the order CreateEngine passes them.</summary>
    public static IReadOnlyList<string> FileNames(this LocalModelChoice choice) => choice == LocalModelChoice.Whisper
        ? ["ggml-model.bin"]
        : ["encoder.onnx", "decoder.onnx", "joiner.onnx", "tokens.txt"];

    /// <summary>Creates the model's engine from the files in folder.</summary>
    public static ISpeechEngine CreateEngine(this LocalModelChoice choice, string folder)
    {
        string[] paths = [.. choice.FileNames().Select(name => Path.Combine(folder, name))];
        return choice == LocalModelChoice.Whisper ? new WhisperEngine(paths[0]) : new SherpaEngine(paths[0], paths[1], paths[2], paths[3]);
    }
}
