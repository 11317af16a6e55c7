using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace PishuVsluh.Services;

public static class UpdateDownload
{
    /// <summary>The HttpClient the update check and the installer download use.</summary>
    public static HttpClient CreateClient()
    {
        var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PishuVsluh/" + AppUpdates.InstalledVersion);
        return http;
    }

    /// <summary>
    /// Downloads the release's installer to a temporary file and returns its path. The file is kept
    /// only when its size and SHA-256 match the release, so nothing unchecked is ever started.
    /// </summary>
    public static async Task<string> Fetch(PublicRelease release, HttpClient http, CancellationToken token)
    {
        release.ValidateInstaller();
        var path = Path.Combine(Path.GetTempPath(), $"PishuVsluh-{release.Version}.{release.Build}.exe");
        try
        {
            using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            await using (var body = await response.Content.ReadAsStreamAsync(token))
            await using (var file = File.Create(path))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, token)) > 0)
                {
                    // A body longer than announced is refused at once instead of filling the disk.
                    if ((total += read) > release.Size) throw new InvalidOperationException("installer_size");
                    sha.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), token);
                }
                if (total != release.Size || !Convert.ToHexString(sha.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("installer_check");
            }
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }
}
