/*
 * Declares the Win32 constants, structs and P/Invoke signatures behind global hotkeys, a low-level
 * keyboard hook, synthetic key input, key-name lookup, foreground-window handling and a DWM window
 * attribute. Sequential and explicit layouts make the structs match their native counterparts. The
 * SetLastError imports let callers read the failure code through Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;

namespace PishuVsluh.Interop;

/// <summary>
/// The user32, kernel32 and dwmapi declarations that the program's services call.
/// </summary>
internal static class Win32
{
    public const int WhKeyboardLl = 13;
    public const int WmKeyDown = 0x0100, WmKeyUp = 0x0101, WmSysKeyDown = 0x0104, WmSysKeyUp = 0x0105;
    public const int WmHotkey = 0x0312;
    public const uint InputKeyboard = 1;
    public const uint KeyEventFKeyUp = 0x0002;
    public const uint MapVkVkToVsc = 0;
    public const int ErrorAccessDenied = 5, ErrorCancelled = 1223;

    /// <summary>
    /// A delegate passed to SetWindowsHookEx must stay referenced from managed code for as long as
    /// the hook is installed, because the marshalled function pointer does not keep it alive.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct KbdLlHookStruct { public uint VkCode, ScanCode, Flags, Time; public nuint ExtraInfo; }

    /// <summary>
    /// INPUT with its union sized for the largest member (MOUSEINPUT), so cbSize matches the
    /// native struct on 32 and 64 bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Input { public uint Type; public InputUnion Union; }

    /// <summary>
    /// Both members start at offset 0, so the union takes the size of the larger one, MouseInput.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeybdInput Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public nuint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KeybdInput { public ushort Vk, Scan; public uint Flags, Time; public nuint ExtraInfo; }

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll", SetLastError = true)] public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc proc, nint module, uint threadId);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    /// <summary>
    /// The high bit of the result is set while the key is down.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    /// <summary>
    /// size is the byte size of one Input, which Windows checks against its own INPUT size. The
    /// return value is the number of events actually inserted.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] public static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")] public static extern uint MapVirtualKey(uint code, uint mapType);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetKeyNameText(int lParam, [Out] char[] buffer, int size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}
