/*
 * Lets the user record a new global shortcut and saves it through GlobalHotkeyService. The window
 * starts from the current shortcut. While it is open, dictation is cancelled and hotkeys are
 * suspended; they resume when it closes. Pressing the record box starts capture, and the next key
 * with at least one modifier replaces the held combination. Saving registers that combination and
 * keeps the window open if registration fails.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using PishuVsluh.Models;
using PishuVsluh.Services;
namespace PishuVsluh.Windows;

public partial class ShortcutEditorWindow : Window
{
    private readonly AppModel _model;
    private readonly GlobalHotkeyService _hotkeys;
    private uint _modifiers, _vk;
    /// <summary>
    /// _captured means _modifiers and _vk hold a combination to display and save; _capturing means
    /// the box is waiting for keys.
    /// </summary>
    private bool _captured, _capturing;

    public ShortcutEditorWindow(AppModel model, App app) : this(model, app.Hotkeys) { }

    internal ShortcutEditorWindow(AppModel model, GlobalHotkeyService hotkeys)
    {
        _model = model; _hotkeys = hotkeys; InitializeComponent();
        (_modifiers, _vk) = hotkeys.CurrentShortcut;
        // Dropping the no-repeat flag leaves only the four modifiers that display and capture work
        // with.
        _modifiers &= ~GlobalHotkeyService.ModNoRepeat;
        _captured = true; UpdateValue();
        // Loaded and Closed form a pair: editing state, suspended hotkeys and the shortcut label
        // are restored on close however the window closes.
        Loaded += (_, _) => { _model.EditingShortcut = true; _model.CancelDictation(); _hotkeys.SuspendForEditing(); };
        Closed += (_, _) => { _model.EditingShortcut = false; _hotkeys.ResumeAfterEditing(); _model.UpdateShortcutLabel(); };
    }

    private void UpdateValue()
    {
        if (!_captured) return;
        var parts = new List<string>();
        if ((_modifiers & GlobalHotkeyService.ModControl) != 0) parts.Add("Ctrl");
        if ((_modifiers & GlobalHotkeyService.ModAlt) != 0) parts.Add("Alt");
        if ((_modifiers & GlobalHotkeyService.ModShift) != 0) parts.Add("Shift");
        if ((_modifiers & GlobalHotkeyService.ModWin) != 0) parts.Add("Win");
        parts.Add(GlobalHotkeyService.KeyName(_vk));
        RecordValue.Text = string.Join(" + ", parts);
        RecordValue.Visibility = Visibility.Visible; RecordHint.Visibility = Visibility.Collapsed;
        RecordBox.BorderBrush = (System.Windows.Media.Brush)FindResource("Brush.Accent");
    }

    private void BeginCapture(object sender, RoutedEventArgs e)
    {
        _capturing = true;
        RecordValue.Visibility = Visibility.Collapsed;
        RecordHint.Visibility = Visibility.Visible;
        RecordHint.Text = "Нажмите новые клавиши…";
        CaptureStatus.Text = "Например, Ctrl + Alt + Пробел. Esc — отменить ввод.";
        RecordBox.Focus();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held WPF reports Key.System, so the real key comes from SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            e.Handled = true;
            // During capture Esc restores the previous combination's display; otherwise it closes
            // the window.
            if (_capturing) { _capturing = false; UpdateValue(); CaptureStatus.Text = "Ввод отменён. Сочетание не изменено."; }
            else Close();
            return;
        }
        if (key == Key.Tab)
        {
            // Tab is left unhandled so focus still moves, but it ends capture and shows the held
            // combination again.
            _capturing = false; UpdateValue(); return;
        }
        if (!_capturing) return;
        e.Handled = true;
        var vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        // For zero and the listed key codes nothing is stored, and capture keeps waiting for
        // another key.
        if (vk is 0 or 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5) return;
        var modifiers = 0u;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) modifiers |= GlobalHotkeyService.ModControl;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) modifiers |= GlobalHotkeyService.ModAlt;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) modifiers |= GlobalHotkeyService.ModShift;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) modifiers |= GlobalHotkeyService.ModWin;
        // A key without a modifier is refused, and capture stays active.
        if (modifiers == 0) { CaptureStatus.Text = "Добавьте Ctrl, Alt или Shift, чтобы не мешать обычному набору текста."; return; }
        _modifiers = modifiers; _vk = vk; _captured = true; _capturing = false;
        UpdateValue();
        CaptureStatus.Text = "Сочетание выбрано. Нажмите «Сохранить».";
    }

    private void Reset(object sender, RoutedEventArgs e)
    {
        _modifiers = GlobalHotkeyService.ModControl | GlobalHotkeyService.ModAlt;
        _vk = 0x20;
        _capturing = false;
        CaptureStatus.Text = "Выбрано сочетание по умолчанию. Нажмите «Сохранить».";
        _captured = true; UpdateValue();
    }

    private void Done(object sender, RoutedEventArgs e)
    {
        if (_capturing) { CaptureStatus.Text = "Сначала нажмите новое сочетание или Esc, чтобы отменить ввод."; return; }
        // Saving is attempted only for a complete combination; when registration fails the error
        // is shown and the window stays open.
        if (_captured && _vk != 0 && _modifiers != 0 && !_hotkeys.SetShortcut(_modifiers, _vk))
        { CaptureStatus.Text = _hotkeys.RegistrationError; return; }
        Close();
    }
}
