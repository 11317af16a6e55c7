/*
 * Thin user32 P/Invoke wrappers that restore a window and bring it to the foreground.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PishuVsluh;

internal static class Native
{
    public const int SwRestore = 9;

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    public static extern bool SetForegroundWindow(nint hWnd);

    public static void ActivateWindow(Window window)
    {
        // The handle is zero if the window has no HWND yet.
        SetForegroundWindow(new WindowInteropHelper(window).Handle);
    }
}
