using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PishuVsluh.Models;

namespace PishuVsluh.Services;

/// <summary>
/// The values the program keeps between runs, as JSON in one file.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path = "";

    /// <summary>%LocalAppData%\PishuVsluh\settings.json</summary>
    public static SettingsStore Standard()
        => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PishuVsluh", "settings.json"));

    [JsonConstructor]
    private SettingsStore() { }

    /// <summary>Loads path; a missing or unreadable file gives the defaults.</summary>
    public SettingsStore(string path)
    {
        _path = Path.GetFullPath(path);
        Folder = Path.GetDirectoryName(_path)!;
        if (!File.Exists(_path)) return;
        try
        {
            var saved = JsonSerializer.Deserialize<SettingsStore>(File.ReadAllText(_path));
            if (saved is null) return;
            (Appearance, LocalSelected, Model, InputId, Language) = (saved.Appearance, saved.LocalSelected, saved.Model, saved.InputId, saved.Language);
            (ShortcutModifiers, ShortcutKey, AutostartDefaultApplied) = (saved.ShortcutModifiers, saved.ShortcutKey, saved.AutostartDefaultApplied);
        }
        catch (Exception error) { AppLog.Error("settings-load", error); }
    }

    /// <summary>The folder that holds settings.json; the models folder lies in it.</summary>
    [JsonIgnore]
    public string Folder { get; } = "";
    public string Appearance { get; set; } = "Светлая";
    public bool LocalSelected { get; set; }
    public LocalModelChoice Model { get; set; }
    public string InputId { get; set; } = "";
    public string Language { get; set; } = "Русский";
    /// <summary>RegisterHotKey's MOD_ values, Ctrl + Alt by default.</summary>
    public uint ShortcutModifiers { get; set; } = GlobalHotkeyService.ModControl | GlobalHotkeyService.ModAlt;
    public uint ShortcutKey { get; set; } = 0x20;
    /// <summary>AutostartService applied its default once.</summary>
    public bool AutostartDefaultApplied { get; set; }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Written beside and moved over, so a crash mid-write never leaves a half file.
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(this));
            File.Move(_path + ".tmp", _path, true);
        }
        catch (Exception error) { AppLog.Error("settings-save", error); }
    }
}
