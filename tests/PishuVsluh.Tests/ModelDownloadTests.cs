using System.IO.Pipelines;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using PishuVsluh.Services;

namespace PishuVsluh.Tests;

public class ModelDownloadTests : IDisposable
{
    static readonly byte[] Data = RandomNumberGenerator.GetBytes(300_000);
    const int Half = 100_000;
    readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    string Target => Path.Combine(_folder, "m.bin");
    string Part => Target + ".part";

    public void Dispose() => Directory.Delete(_folder, true);

    static ModelManifest.ManifestFile Manifest(byte[] data) => new()
    {
        Name = "m.bin", Url = "https://app.example/downloads/models/m.bin", Size = data.Length,
        Sha256 = Convert.ToHexString(SHA256.HashData(data)),
    };

    /// <summary>Serves body, answering a Range request with rangeAnswer; shift moves the Content-Range start.</summary>
    sealed class Server(byte[] body, HttpStatusCode rangeAnswer = HttpStatusCode.PartialContent, int shift = 0, bool stall = false) : HttpMessageHandler
    {
        public readonly List<long?> Ranges = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var from = request.Headers.Range?.Ranges.Single().From;
            Ranges.Add(from);
            var response = new HttpResponseMessage(from is null ? HttpStatusCode.OK : rangeAnswer);
            var start = response.StatusCode == HttpStatusCode.PartialContent ? (int)from!.Value : 0;
            // A pipe nobody writes to never ends its body, as a stalled server does.
            response.Content = stall ? new StreamContent(new Pipe().Reader.AsStream())
                : new ByteArrayContent(body, start, body.Length - start);
            if (response.StatusCode == HttpStatusCode.PartialContent)
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(start + shift, body.Length - 1, body.Length);
            return Task.FromResult(response);
        }
    }

    Task Fetch(Server server, Action<long>? progress = null, TimeSpan? idle = null)
        => ModelDownload.Fetch(Manifest(Data), Target, progress ?? (_ => { }), CancellationToken.None, new HttpClient(server), idle);

    [Fact]
    public async Task FreshDownloadVerifiesAndMovesIntoPlace()
    {
        var server = new Server(Data);
        long last = 0;
        await Fetch(server, done => last = done);
        Assert.Equal(Data, File.ReadAllBytes(Target));
        Assert.False(File.Exists(Part));
        Assert.Equal(Data.Length, last);
        Assert.Equal(new long?[] { null }, server.Ranges);
    }

    // 206 appends to the part file; 200 to a range request starts again from zero; 416 asks once more without Range.
    [Theory]
    [InlineData(HttpStatusCode.PartialContent, false)]
    [InlineData(HttpStatusCode.OK, false)]
    [InlineData(HttpStatusCode.RequestedRangeNotSatisfiable, true)]
    public async Task ResumeSendsRangeAndFollowsTheAnswer(HttpStatusCode answer, bool secondRequest)
    {
        File.WriteAllBytes(Part, Data[..Half]);
        var server = new Server(Data, answer);
        await Fetch(server);
        Assert.Equal(Data, File.ReadAllBytes(Target));
        Assert.Equal(secondRequest ? new long?[] { Half, null } : [Half], server.Ranges);
    }

    [Fact]
    public async Task WrongContentRangeThrows()
    {
        File.WriteAllBytes(Part, Data[..Half]);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(new Server(Data, shift: 1)));
        Assert.Contains("диапазон", error.Message);
    }

    [Fact]
    public async Task FailedCheckRetriesFromZeroOnlyAfterResume()
    {
        // A part file with wrong bytes resumes, fails the check and is fetched again from zero.
        File.WriteAllBytes(Part, new byte[Half]);
        var server = new Server(Data);
        await Fetch(server);
        Assert.Equal(Data, File.ReadAllBytes(Target));
        Assert.Equal(new long?[] { Half, null }, server.Ranges);

        // A download from zero that fails the check throws and leaves no part file.
        var corrupt = (byte[])Data.Clone();
        corrupt[^1] ^= 1;
        File.Delete(Target);
        server = new Server(corrupt);
        await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(server));
        Assert.Equal(new long?[] { null }, server.Ranges);
        Assert.False(File.Exists(Part) || File.Exists(Target));
    }

    [Fact]
    public async Task StallPastIdleLimitTimesOut()
        => await Assert.ThrowsAsync<TimeoutException>(() => Fetch(new Server(Data, stall: true), idle: TimeSpan.FromMilliseconds(100)));

    [Theory]
    [InlineData(1, false)]
    [InlineData(0, true)]
    public void VerifyFileRejectsWrongSizeAndHash(int extraSize, bool otherHash)
    {
        File.WriteAllBytes(Target, Data);
        var file = Manifest(otherHash ? Data[1..] : Data);
        file.Size = Data.Length + extraSize;
        Assert.False(ModelManifest.VerifyFile(Target, file, CancellationToken.None));
    }

    [Theory]
    [InlineData("https://app.example/downloads/models/m.bin", "ab", true)]
    [InlineData("http://app.example/downloads/models/m.bin", "ab", false)]
    [InlineData("https://app.example/downloads/models/m.bin", "zz", false)]
    public void ManifestValidationRejectsHttpAndBadHash(string url, string hex, bool valid)
    {
        var json = Encoding.UTF8.GetBytes($$"""[{"name":"m.bin","url":"{{url}}","size":5,"sha256":"{{string.Concat(Enumerable.Repeat(hex, 32))}}"}]""");
        if (valid) Assert.Equal(5, ModelManifest.Parse(json, ["m.bin"]).Single().Size);
        else Assert.Throws<InvalidDataException>(() => ModelManifest.Parse(json, ["m.bin"]));
    }
}
