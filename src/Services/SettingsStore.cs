// SKELETON (issue 5 replaces this file)
using PishuVsluh.Models;

namespace PishuVsluh.Services;

public sealed class SettingsStore
{
    /// <summary>%LocalAppData%\PishuVsluh\settings.json</summary>
    public static SettingsStore Standard() => throw new NotImplementedException();
    /// <summary>Loads path; a missing or unreadable file gives the defaults.</summary>
    public SettingsStore(string path) => throw new NotImplementedException();
    /// <summary>The folder that holds settings.json; the models folder lies in it.</summary>
    public string Folder { get; } = "";
    public string Appearance { get; set; } = "Светлая";
    public bool LocalSelected { get; set; }
    public LocalModelChoice Model { get; set; }
    public string InputId { get; set; } = "";
    public string Language { get; set; } = "Русский";
    /// <summary>RegisterHotKey's MOD_ values (GlobalHotkeyService.ModControl | ModAlt by default).</summary>
    public uint ShortcutModifiers { get; set; } = 0x0002 | 0x0001;
    public uint ShortcutKey { get; set; } = 0x20;
    /// <summary>AutostartService applied its default once.</summary>
    public bool AutostartDefaultApplied { get; set; }
    public void Save() => throw new NotImplementedException();
}
