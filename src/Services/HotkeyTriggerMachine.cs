/*
 * Tracks a press-and-hold of one key with an exact modifier set: key-down arms it, the same key's
 * key-up disarms it, and each handler returns whether the event belonged to the hotkey.
 */
namespace PishuVsluh.Services;

public sealed class HotkeyTriggerMachine
{
    private readonly uint _vk;
    private readonly bool _needCtrl, _needAlt, _needShift, _needWin;
    private bool _held;

    public HotkeyTriggerMachine(uint vk, bool ctrl, bool alt, bool shift = false, bool win = false)
    { _vk = vk; _needCtrl = ctrl; _needAlt = alt; _needShift = shift; _needWin = win; }

    public bool Held => _held;

    public bool OnKeyDown(uint vk, bool ctrl, bool alt, bool shift, bool win)
    {
        if (vk != _vk) return false;
        // Key auto-repeat while held: keep swallowing, keep the press active.
        if (_held) return true;
        // Modifiers must match exactly, so Ctrl+Shift is rejected when only Ctrl is configured.
        if (ctrl == _needCtrl && alt == _needAlt && shift == _needShift && win == _needWin)
        { _held = true; return true; }
        return false;
    }

    public bool OnKeyUp(uint vk, bool ctrl, bool alt, bool shift, bool win)
    {
        // Release ignores modifier state.
        if (vk != _vk || !_held) return false;
        _held = false;
        return true;
    }

    public void Reset() => _held = false;
}
