// SKELETON (issue 4 replaces this file)
using System.Net.Http;
using PishuVsluh.Models;

namespace PishuVsluh.Services;

public static class ModelManifest
{
    public sealed class ManifestFile
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>Reads and validates the manifest of a model from the program's download server.</summary>
    public static Task<IReadOnlyList<ManifestFile>> Load(LocalModelChoice choice, CancellationToken token, HttpClient? client = null) => throw new NotImplementedException();

    public static bool VerifyFile(string path, ManifestFile file, CancellationToken token) => throw new NotImplementedException();
}
