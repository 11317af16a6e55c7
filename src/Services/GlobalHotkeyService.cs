using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using PishuVsluh.Interop;
using PishuVsluh.Models;

namespace PishuVsluh.Services;

/// <summary>
/// The dictation shortcut: RegisterHotKey reserves the combination (and reports when another
/// program holds it); the low-level keyboard hook acts on it and swallows its key events.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    public const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008, ModNoRepeat = 0x4000;
    private const int HotkeyId = 1;

    private readonly AppModel _model;
    private readonly SettingsStore _settings;
    // Windows calls the hook through this delegate; the field keeps it from being collected.
    private readonly Win32.LowLevelKeyboardProc _hookProc;
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private HotkeyTriggerMachine _machine;
    private HwndSource? _source;
    private nint _window, _hook;
    private bool _suspended;

    public GlobalHotkeyService(AppModel model, SettingsStore settings)
    {
        _model = model;
        _settings = settings;
        _hookProc = HookProc;
        _machine = NewMachine();
    }

    public (uint Modifiers, uint Vk) CurrentShortcut => (_settings.ShortcutModifiers, _settings.ShortcutKey);
    public string RegistrationError { get; private set; } = "";

    public void Attach(Window window)
    {
        _window = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(_window);
        _source.AddHook(WndProc);
        if (!Register(_settings.ShortcutModifiers, _settings.ShortcutKey)) AppLog.Info("hotkey: " + RegistrationError);
    }

    public void InstallKeyboardHook()
    {
        _hook = Win32.SetWindowsHookEx(Win32.WhKeyboardLl, _hookProc, Win32.GetModuleHandle(null), 0);
        if (_hook == 0) AppLog.Info($"keyboard hook failed: {Marshal.GetLastWin32Error()}");
    }

    /// <summary>The shortcut's key or one of its modifiers (either side).</summary>
    public bool IsDictationTriggerKey(uint vk)
    {
        var (modifiers, key) = CurrentShortcut;
        return vk == key
            || ((modifiers & ModControl) != 0 && vk is 0x11 or 0xA2 or 0xA3)
            || ((modifiers & ModAlt) != 0 && vk is 0x12 or 0xA4 or 0xA5)
            || ((modifiers & ModShift) != 0 && vk is 0x10 or 0xA0 or 0xA1)
            || ((modifiers & ModWin) != 0 && vk is 0x5B or 0x5C);
    }

    public static string KeyName(uint vk)
    {
        if (vk == 0x20) return "Пробел";
        if (vk is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A) return ((char)vk).ToString();
        if (vk is >= 0x70 and <= 0x87) return "F" + (vk - 0x6F);
        // Page Up through Delete are extended keys; without the flag Windows names the numpad keys.
        var lParam = (int)(Win32.MapVirtualKey(vk, Win32.MapVkVkToVsc) << 16) | (vk is >= 0x21 and <= 0x2E ? 1 << 24 : 0);
        var buffer = new char[64];
        var length = Win32.GetKeyNameText(lParam, buffer, buffer.Length);
        return length > 0 ? new string(buffer, 0, length) : $"0x{vk:X2}";
    }

    /// <summary>«Ctrl + Alt + Пробел», as the shortcut editor shows it.</summary>
    internal static string Label(uint modifiers, uint vk)
    {
        var parts = new List<string>();
        if ((modifiers & ModControl) != 0) parts.Add("Ctrl");
        if ((modifiers & ModAlt) != 0) parts.Add("Alt");
        if ((modifiers & ModShift) != 0) parts.Add("Shift");
        if ((modifiers & ModWin) != 0) parts.Add("Win");
        parts.Add(KeyName(vk));
        return string.Join(" + ", parts);
    }

    /// <summary>Frees the combination so the editor window receives its keys.</summary>
    public void SuspendForEditing()
    {
        _suspended = true;
        _machine.Reset();
        Win32.UnregisterHotKey(_window, HotkeyId);
    }

    public void ResumeAfterEditing()
    {
        _suspended = false;
        if (!Register(_settings.ShortcutModifiers, _settings.ShortcutKey)) AppLog.Info("hotkey: " + RegistrationError);
    }

    /// <summary>Registers the new shortcut and saves it; on failure the old one stays.</summary>
    public bool SetShortcut(uint modifiers, uint vk)
    {
        modifiers &= ~ModNoRepeat;
        if (!Register(modifiers, vk))
        {
            var error = RegistrationError;
            if (!_suspended) Register(_settings.ShortcutModifiers, _settings.ShortcutKey);
            RegistrationError = error;
            return false;
        }
        (_settings.ShortcutModifiers, _settings.ShortcutKey) = (modifiers, vk);
        _settings.Save();
        _machine = NewMachine();
        return true;
    }

    public void Dispose()
    {
        if (_hook != 0) Win32.UnhookWindowsHookEx(_hook);
        _hook = 0;
        if (_window != 0) Win32.UnregisterHotKey(_window, HotkeyId);
        _source?.RemoveHook(WndProc);
    }

    /// <summary>
    /// The hook's decision without Windows: true swallows the key event. The first press of the
    /// shortcut toggles dictation; its auto-repeat and release are swallowed without acting.
    /// </summary>
    internal bool OnKey(bool down, uint vk, bool ctrl, bool alt, bool shift, bool win)
    {
        if (_suspended) return false;
        if (!down) return _machine.OnKeyUp(vk, ctrl, alt, shift, win);
        var repeat = _machine.Held;
        if (!_machine.OnKeyDown(vk, ctrl, alt, shift, win)) return false;
        // Toggling starts or stops the recorder, which may take longer than Windows waits for a
        // low-level hook, so it runs after the hook has returned.
        if (!repeat)
        {
            if (_ui is null) Toggle();
            else _ui.Post(_ => Toggle(), null);
        }
        return true;
    }

    private void Toggle()
    {
        if (_model.Phase == DictationPhase.Recording) _model.StopDictation();
        else _model.StartDictation();
    }

    private HotkeyTriggerMachine NewMachine()
    {
        var modifiers = _settings.ShortcutModifiers;
        return new HotkeyTriggerMachine(_settings.ShortcutKey, (modifiers & ModControl) != 0, (modifiers & ModAlt) != 0,
            (modifiers & ModShift) != 0, (modifiers & ModWin) != 0);
    }

    private bool Register(uint modifiers, uint vk)
    {
        Win32.UnregisterHotKey(_window, HotkeyId);
        if (Win32.RegisterHotKey(_window, HotkeyId, modifiers | ModNoRepeat, vk)) { RegistrationError = ""; return true; }
        RegistrationError = $"Сочетание {Label(modifiers, vk)} уже занято другой программой. Выберите другое.";
        return false;
    }

    private nint HookProc(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<Win32.KbdLlHookStruct>(lParam);
            var message = (int)wParam;
            var down = message is Win32.WmKeyDown or Win32.WmSysKeyDown;
            if ((down || message is Win32.WmKeyUp or Win32.WmSysKeyUp)
                && OnKey(down, key.VkCode, Held(0x11), Held(0x12), Held(0x10), Held(0x5B) || Held(0x5C)))
                return 1;
        }
        return Win32.CallNextHookEx(_hook, code, wParam, lParam);
    }

    private static bool Held(int vk) => Win32.GetAsyncKeyState(vk) < 0;

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The hook swallows the shortcut before Windows turns it into WM_HOTKEY; the message acts
        // only when the hook could not be installed, so one press never toggles twice.
        if (msg == Win32.WmHotkey && wParam == HotkeyId)
        {
            handled = true;
            if (_hook == 0 && !_suspended) Toggle();
        }
        return 0;
    }
}
