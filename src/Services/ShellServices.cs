// SKELETON (issue 7 replaces this file with one file per class)
using System.Net.Http;
using PishuVsluh.Models;

namespace PishuVsluh.Services;

public static class UpdateDownload
{
    /// <summary>The HttpClient the update check and the installer download use.</summary>
    public static HttpClient CreateClient() => throw new NotImplementedException();
}

public sealed class TrayIconService : IDisposable
{
    public TrayIconService(AppModel model, App app) => throw new NotImplementedException();
    public void Attach(nint mainWindowHandle) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

public static class ThemeManager
{
    public static void NotifyChanged(bool dark) => throw new NotImplementedException();
}

public static class AutostartService
{
    public static void EnableDefaultOnce(SettingsStore settings, bool enabled) => throw new NotImplementedException();
}
