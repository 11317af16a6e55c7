// SKELETON (issue 5 replaces this file)
using System.Windows;
using PishuVsluh.Models;

namespace PishuVsluh.Services;

public sealed class GlobalHotkeyService : IDisposable
{
    public const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008, ModNoRepeat = 0x4000;
    public GlobalHotkeyService(AppModel model, SettingsStore settings) => throw new NotImplementedException();
    public (uint Modifiers, uint Vk) CurrentShortcut => throw new NotImplementedException();
    public string RegistrationError { get; private set; } = "";
    public void Attach(Window window) => throw new NotImplementedException();
    public void InstallKeyboardHook() => throw new NotImplementedException();
    public bool IsDictationTriggerKey(uint vk) => throw new NotImplementedException();
    public static string KeyName(uint vk) => throw new NotImplementedException();
    public void SuspendForEditing() => throw new NotImplementedException();
    public void ResumeAfterEditing() => throw new NotImplementedException();
    public bool SetShortcut(uint modifiers, uint vk) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
