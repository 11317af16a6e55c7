/*
 * Writes timestamped log lines, checks a JSON update feed, and shows update results in dialogs.
 * AppLog appends to a per-user log file. Check downloads the feed with a size and time limit,
 * turns it into a PublicRelease, validates it and keeps it only when it is newer than the running
 * assembly. Check then optionally shows a dialog on the UI thread. That dialog either hands the
 * release to Install or reports the message. AudioInputSnapshot pairs a list of inputs with the id
 * chosen automatically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using PishuVsluh.Controls;
using PishuVsluh.Models;

namespace PishuVsluh.Services;

public static class AppLog
{
    /// <summary>
    /// The lock makes appends from several threads of this process happen one at a time, so lines
    /// never interleave.
    /// </summary>
    private static readonly object Gate = new();
    private static string Path => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PishuVsluh", "app.log");
    public static void Info(string message)
    {
        // Every failure is swallowed, so logging can never throw into the caller.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}\n");
            }
        }
        catch { }
    }
    public static void Error(string operation, Exception error) => Info(FormatError(operation, error));
    /// <summary>
    /// Only the exception type name and its HResult in eight hex digits are recorded; the message
    /// and stack trace are not.
    /// </summary>
    internal static string FormatError(string operation, Exception error)
        => $"{operation}: {error.GetType().Name} hr=0x{error.HResult:X8}";
}

public sealed class PublicRelease
{
    public int Build { get; set; }
    public string Platform { get; set; } = "";
    public string Arch { get; set; } = "";
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }

    /// <summary>
    /// Accepts only a positive build, Windows x64, and a version of exactly three numeric parts.
    /// The URL must be absolute https on the fixed host and default port, with no user info or
    /// fragment, and point to an .exe under /downloads/.
    /// </summary>
    public void Validate()
    {
        if (Build <= 0 || Platform != "windows" || Arch != "x64"
            || !Regex.IsMatch(Version, @"^\d+\.\d+\.\d+$")
            || !Uri.TryCreate(Url, UriKind.Absolute, out var uri) || uri.Scheme != "https"
            || uri.Host != "app.example" || !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0
            || !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal)
            || !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("bad_release_metadata");
    }

    public void ValidateInstaller()
    {
        Validate();
        // Size must fall between 1 byte and 512 MiB (536,870,912 bytes), and the hash must be 64
        // hex digits in either case.
        if (Size is < 1 or > 512L * 1024 * 1024 || !Regex.IsMatch(Sha256, "^[a-fA-F0-9]{64}$"))
            throw new InvalidOperationException("bad_installer_metadata");
    }

    /// <summary>
    /// Example: feed 1.2.0 against installed 1.1.9 is newer; feed 1.2.0 build 7 against installed
    /// 1.2.0 build 5 is newer through the build tie-break.
    /// </summary>
    public bool IsNewerThan(string version, int build)
        => System.Version.Parse(Version) > System.Version.Parse(version) || (Version == version && Build > build);
}

public static class AppUpdates
{
    private const string DefaultFeed = "https://app.example/downloads/windows-latest.json";
    public static string FeedUrl => DefaultFeed;
    public static string InstalledVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "—";
    public static int InstalledBuild => Assembly.GetExecutingAssembly().GetName().Version?.Revision ?? 0;

    public static async Task<(PublicRelease? Release, string Message)> Check(bool showDialog = false)
    {
        PublicRelease? release = null;
        string message;
        try
        {
            using var http = UpdateDownload.CreateClient();
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var request = new HttpRequestMessage(HttpMethod.Get, FeedUrl);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            // Only headers are awaited here, so the body is read by hand below; the same 20-second
            // token limits both steps.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // A missing feed means nothing is published yet, not an error, so it gets its own
            // message and skips validation.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                message = "Обновления для Windows пока не опубликованы. Вы можете скачать новую версию на app.example.";
                if (showDialog) ShowDialog(null, message);
                return (null, message);
            }
            response.EnsureSuccessStatusCode();
            await using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
            // The buffer is one byte larger than the 16 KiB limit. A 16,385-byte body fills it,
            // count exceeds 16,384, and the throw turns into the generic failure.
            var data = new byte[16 * 1024 + 1];
            var count = 0;
            while (count < data.Length && await body.ReadAsync(data.AsMemory(count), timeout.Token) is var read && read > 0) count += read;
            if (count > 16 * 1024) throw new InvalidOperationException();
            release = JsonSerializer.Deserialize<PublicRelease>(data.AsSpan(0, count), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException();
            release.Validate();
            // The release survives only when newer; otherwise it is cleared so callers see no
            // update.
            if (release.IsNewerThan(InstalledVersion, InstalledBuild))
            {
                message = "Доступна версия " + release.Version + ".";
            }
            else
            {
                message = "У вас последняя версия — " + InstalledVersion + ".";
                release = null;
            }
        }
        catch
        {
            // Network errors, timeout, non-success status, oversized body, bad JSON and failed
            // validation all end here with no release.
            message = "Не удалось проверить обновления. Проверьте подключение к интернету и попробуйте ещё раз.";
            release = null;
        }
        // Every outcome except a missing feed reaches this dialog, because that case already
        // returned.
        if (showDialog) ShowDialog(release, message);
        return (release, message);
    }

    public static void Install(PublicRelease release)
    {
        // Does nothing when the running application is not App.
        if (Application.Current is not App app) return;
        app.ShowMainWindow();
        new UpdateDialog(release, app) { Owner = app.MainWindow }.ShowDialog();
    }

    private static void ShowDialog(PublicRelease? available, string message)
    {
        var app = Application.Current as App;
        // Invoke runs the lambda on the UI thread and waits; with no App instance nothing is
        // shown.
        app?.Dispatcher.Invoke(() =>
        {
            var owner = app?.MainWindow;
            // A missing or hidden main window is shown first and then read again, so the dialog
            // has a visible owner.
            if (owner == null || !owner.IsVisible) { app?.ShowMainWindow(); owner = app?.MainWindow; }
            if (available != null) { Install(available); return; }
            new ConfirmationDialog("Обновления", message, "Закрыть") { Owner = owner }.ShowDialog();
        });
    }
}

public sealed record AudioInputSnapshot(List<AudioInput> Inputs, string AutomaticId)
{
    /// <summary>
    /// Falls back to the no-microphone label when no input has the automatic id, including when the
    /// list is empty.
    /// </summary>
    public string AutomaticName => Inputs.FirstOrDefault(input => input.Id == AutomaticId)?.Name ?? "Нет микрофона";
}
