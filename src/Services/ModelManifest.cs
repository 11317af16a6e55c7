using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using PishuVsluh.Models;

namespace PishuVsluh.Services;

public static class ModelManifest
{
    /// <summary>Manifests sit beside the update feed (AppUpdates.FeedUrl), one JSON file per model.</summary>
    const string Folder = "https://app.example/downloads/models/";
    const int MaxBytes = 16 * 1024;

    public sealed class ManifestFile
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>Reads and validates the manifest of a model from the program's download server.</summary>
    public static async Task<IReadOnlyList<ManifestFile>> Load(LocalModelChoice choice, CancellationToken token, HttpClient? client = null)
    {
        using var owned = client is null ? UpdateDownload.CreateClient() : null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, Folder + choice.ToString().ToLowerInvariant() + ".json");
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await (client ?? owned!).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        // As in AppUpdates.Check, filling the one byte over the limit proves the manifest too large.
        var data = new byte[MaxBytes + 1];
        var count = 0;
        while (count < data.Length && await body.ReadAsync(data.AsMemory(count), timeout.Token).ConfigureAwait(false) is var read && read > 0) count += read;
        if (count > MaxBytes) throw Invalid();
        return Parse(data.AsSpan(0, count), choice.FileNames());
    }

    /// <summary>
    /// Accepts only the engine's own file names, in its order, so the server cannot name a path; each URL
    /// must be https on the feed host under /downloads/, as PublicRelease.Validate asks of the installer.
    /// </summary>
    internal static IReadOnlyList<ManifestFile> Parse(ReadOnlySpan<byte> json, IReadOnlyList<string> names)
    {
        ManifestFile[]? files;
        try { files = JsonSerializer.Deserialize<ManifestFile[]>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (JsonException) { files = null; }
        if (files is null || !files.Select(file => file?.Name).SequenceEqual(names) || !files.All(file =>
                file.Size > 0 && file.Sha256 is { Length: 64 } && file.Sha256.All(char.IsAsciiHexDigit)
                && Uri.TryCreate(file.Url, UriKind.Absolute, out var uri) && uri.Scheme == "https"
                && uri.Host == "app.example" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0
                && uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal)))
            throw Invalid();
        return files;
    }

    static InvalidDataException Invalid() => new("Список файлов модели на сервере неверен. Попробуйте позже.");

    public static bool VerifyFile(string path, ManifestFile file, CancellationToken token)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length != file.Size) return false;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = stream.Read(buffer)) > 0)
        {
            token.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
