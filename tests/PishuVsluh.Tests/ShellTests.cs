using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using PishuVsluh.Services;

namespace PishuVsluh.Tests;

public class ShellTests
{
    sealed class Body(string text) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => Task.FromResult(new HttpResponseMessage { Content = new StringContent(text) });
    }

    [Fact]
    public void AutostartDefaultIsAppliedOnlyOnce()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        // Already applied: a later launch must leave the user's choice (and the registry) alone.
        AutostartService.EnableDefaultOnce(new SettingsStore(path) { AutostartDefaultApplied = true }, true);
        Assert.False(File.Exists(path));
    }

    [Theory]
    [InlineData("setup", true)]
    [InlineData("setuP", false)] // same size, other hash
    public async Task InstallerIsKeptOnlyWhenSizeAndHashMatch(string body, bool kept)
    {
        var release = new PublicRelease
        {
            Build = 7, Platform = "windows", Arch = "x64", Version = "1.2.3", Url = "https://app.example/downloads/setup.exe",
            Size = 5, Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("setup"))),
        };
        var fetch = UpdateDownload.Fetch(release, new HttpClient(new Body(body)), CancellationToken.None);
        if (!kept)
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => fetch);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "PishuVsluh-1.2.3.7.exe")));
            return;
        }
        var path = await fetch;
        Assert.Equal("setup", File.ReadAllText(path));
        File.Delete(path);
    }
}
