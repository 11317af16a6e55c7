using System.Windows;
using System.Windows.Interop;
using PishuVsluh.Interop;

namespace PishuVsluh.Services;

/// <summary>
/// Gives the app's windows the dark or light Windows title bar, the one part the theme dictionaries
/// can't reach.
/// </summary>
public static class ThemeManager
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private static bool _dark, _hooked;

    public static void NotifyChanged(bool dark)
    {
        _dark = dark;
        if (!_hooked)
        {
            // Windows opened later take the remembered value once they are loaded (their handle exists then).
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => Apply((Window)sender)));
            _hooked = true;
        }
        foreach (Window window in Application.Current.Windows) Apply(window);
    }

    private static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        int value = _dark ? 1 : 0;
        Win32.DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref value, sizeof(int));
    }
}
