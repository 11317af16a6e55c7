// SKELETON (issue 6 replaces this file)
using System.Net.Http;
using System.ComponentModel;

namespace PishuVsluh.Services;

public sealed class LicenseStore : INotifyPropertyChanged
{
    /// <summary>Folder %LocalAppData%\PishuVsluh\license.</summary>
    public static LicenseStore Shared { get; } = null!;
    public LicenseStore(HttpClient? http, string? folder, IReadOnlyDictionary<string, byte[]>? trustedKeys, Func<DateTimeOffset>? clock, string? server)
        => throw new NotImplementedException();
    public event PropertyChangedEventHandler? PropertyChanged;
    public string DeviceId { get; } = "";
    public bool Active { get; }
    public bool MayDictate { get; }
    public string TrialSummary { get; } = "";
    public string Message { get; } = "";
    public Task SyncTrial() => throw new NotImplementedException();
    public Task Activate(string key) => throw new NotImplementedException();
    public Task Refresh() => throw new NotImplementedException();
}

public static class TestReport
{
    /// <summary>Appends the line to test-report.txt beside AppLog's app.log.</summary>
    public static void Line(string line) => throw new NotImplementedException();
}
