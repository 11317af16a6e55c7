using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PishuVsluh.Services;

/// <summary>
/// The licence and trial state of this computer: tokens from the licence server, kept in the folder
/// and accepted only when LicenseValidation or TrialValidation verifies them.
/// </summary>
public sealed class LicenseStore : INotifyPropertyChanged
{
    private const string DefaultServer = "https://app.example/api/license";
    /// <summary>Points the store at another licence server, such as the stand-in in stubs/.</summary>
    public const string ServerVariable = "PISHU_LICENSE_SERVER";
    private const string Lost = "Нет связи с сервером лицензий. Проверьте подключение к интернету и попробуйте ещё раз.";
    private const string Unverified = "Ответ сервера лицензий не прошёл проверку.";

    public static LicenseStore Shared { get; } = new(null, null, null, null, null);

    private readonly HttpClient _http;
    private readonly string _folder;
    private readonly IReadOnlyDictionary<string, byte[]> _keys;
    private readonly Func<DateTimeOffset> _clock;
    private readonly string _server;
    private LicensePayload? _license;
    private TrialPayload? _trial;
    private bool _checkedOnline;
    private int _pending;

    /// <param name="folder">Null gives %LocalAppData%\PishuVsluh\license.</param>
    /// <param name="trustedKeys">Public keys by kid. The product's signing keys are not part of this
    /// source, so the program passes null and trusts no key; only a test hands in a key it made.</param>
    public LicenseStore(HttpClient? http, string? folder, IReadOnlyDictionary<string, byte[]>? trustedKeys, Func<DateTimeOffset>? clock, string? server)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PishuVsluh", "license");
        _keys = trustedKeys ?? new Dictionary<string, byte[]>();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        server ??= Environment.GetEnvironmentVariable(ServerVariable);
        _server = (string.IsNullOrEmpty(server) ? DefaultServer : server).TrimEnd('/');
        Directory.CreateDirectory(_folder);
        var idPath = Path.Combine(_folder, "device-id");
        DeviceId = File.Exists(idPath) ? File.ReadAllText(idPath).Trim() : "";
        if (DeviceId.Length == 0) File.WriteAllText(idPath, DeviceId = Guid.NewGuid().ToString("N"));
        Load();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string DeviceId { get; }
    public bool Active => _license != null;
    public bool MayDictate => TrialAccess.Allows(true, Active, Now < _trial?.ServerNow, _trial?.ExpiresAt, Now, _checkedOnline, _pending > 0);
    public string Message { get; private set; } = "";

    public string TrialSummary
    {
        get
        {
            if (Active) return "Лицензия активна.";
            if (_trial == null) return _pending > 0 ? "Проверяем пробный период…" : "Пробный период не удалось проверить.";
            if (Now < _trial.ServerNow) return "Пробный период не удалось проверить: часы компьютера отстают. Проверьте дату и время.";
            var left = TimeSpan.FromMilliseconds(_trial.ExpiresAt - Now);
            return left > TimeSpan.Zero ? $"Пробный период: осталось {(int)left.TotalHours} ч {left.Minutes} мин" : "Пробный период закончился.";
        }
    }

    private double Now => _clock().ToUnixTimeMilliseconds();

    /// <summary>Asks the server for this device's trial and keeps the token only if it verifies.</summary>
    public Task SyncTrial() => Run(async () =>
    {
        // Only the answer of this check counts as checked online: a refused or lost check must not
        // leave an earlier success standing.
        _checkedOnline = false;
        var token = await Post("/trial", new { deviceId = DeviceId }, "Сервер лицензий отказал в пробном периоде.");
        if (token == null) return;
        if (TrialValidation.Decode(token, DeviceId, _keys, false) is not { } trial) { Message = Unverified; return; }
        Save("trial.token", token);
        (_trial, _checkedOnline, Message) = (trial, true, "Пробный период проверен.");
    });

    public Task Activate(string key) => Run(async () =>
    {
        var token = await Post("/activate", new { key = key.Trim(), deviceId = DeviceId }, "Сервер лицензий отказал: ключ не принят.");
        if (token == null) return;
        if (LicenseValidation.Decode(token, DeviceId, _keys, false) is not { } license) { Message = Unverified; return; }
        Save("license.token", token);
        (_license, Message) = (license, "Лицензия активирована.");
    });

    /// <summary>Re-reads the stored tokens, then renews the licence, or the trial when there is no
    /// licence. A refresh already under way is not repeated (the main window calls this on every activation).</summary>
    public async Task Refresh()
    {
        if (_pending > 0) return;
        Load();
        if (!Active) { await SyncTrial(); return; }
        await Run(async () =>
        {
            var token = await Post("/refresh", new { deviceId = DeviceId, token = Read("license.token") }, "Сервер лицензий отказал в продлении лицензии.");
            if (token == null) return;
            if (LicenseValidation.Decode(token, DeviceId, _keys, false) is not { } license) { Message = Unverified; return; }
            Save("license.token", token);
            (_license, Message) = (license, "Лицензия проверена.");
        });
    }

    private void Load()
    {
        _license = Read("license.token") is { } license ? LicenseValidation.Decode(license, DeviceId, _keys, false) : null;
        _trial = Read("trial.token") is { } trial ? TrialValidation.Decode(trial, DeviceId, _keys, false) : null;
        Changed();
    }

    private string? Read(string name) => File.Exists(Path.Combine(_folder, name)) ? File.ReadAllText(Path.Combine(_folder, name)).Trim() : null;
    private void Save(string name, string token) => File.WriteAllText(Path.Combine(_folder, name), token);

    /// <summary>Marks a server operation as pending while it runs, so MayDictate and TrialSummary
    /// tell of the check, and announces the result.</summary>
    private async Task Run(Func<Task> operation)
    {
        Interlocked.Increment(ref _pending);
        Changed();
        try { await operation(); }
        finally { Interlocked.Decrement(ref _pending); Changed(); }
    }

    /// <summary>Returns the answer's token, or null with Message telling of the refusal or the lost connection.</summary>
    private async Task<string?> Post(string path, object body, string refused)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(_server + path, body);
            // A 4xx answer is the server's decision; anything else that fails is a connection problem.
            if ((int)response.StatusCode is >= 400 and < 500) { Message = refused; return null; }
            response.EnsureSuccessStatusCode();
            var token = (await response.Content.ReadFromJsonAsync<Answer>())?.Token;
            if (token == null) Message = Unverified;
            return token;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException)
        {
            AppLog.Error("license " + path, error);
            Message = error is JsonException ? Unverified : Lost;
            return null;
        }
    }

    private void Changed()
    {
        foreach (var name in new[] { nameof(Active), nameof(MayDictate), nameof(TrialSummary), nameof(Message) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private sealed record Answer(string? Token);
}

public static class TestReport
{
    /// <summary>Appends the line to test-report.txt beside AppLog's app.log.</summary>
    public static void Line(string line)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PishuVsluh");
        Directory.CreateDirectory(folder);
        File.AppendAllText(Path.Combine(folder, "test-report.txt"), line + "\n");
    }
}
