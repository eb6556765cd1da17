using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace ObreZa.Foundation;

/// <summary>What windows need from Windows: the apps' light or dark theme, the accent colour, the handle.</summary>
public static class WindowHelpers
{
    /// <summary>Where Windows keeps the apps' and the taskbar's light or dark choice.</summary>
    internal const string Personalize = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>Read from the registry on every call, so a theme switch shows on the next read.</summary>
    public static bool IsDarkTheme => Registry.GetValue(Personalize, "AppsUseLightTheme", 1) is 0;

    /// <summary>The accent Windows draws title bars with (stored as ABGR); the default blue without one.</summary>
    public static Color AccentColor =>
        Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\DWM", "AccentColor", null) is int abgr
            ? Color.FromRgb((byte)abgr, (byte)(abgr >> 8), (byte)(abgr >> 16))
            : Color.FromRgb(0x00, 0x78, 0xD4);

    public static nint Handle(Window window) => new WindowInteropHelper(window).Handle;

    /// <summary>Shows the window, or brings it back from the taskbar, and gives it the focus.</summary>
    public static void Present(this Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
