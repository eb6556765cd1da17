/*
 * Supplies the app's theme-aware brushes, choosing colors from WindowHelpers.IsDarkTheme each time
 * a property is read, so a theme switch shows up on the next read. Most properties build a new
 * frozen brush per read. Accent prefers the application's resource and falls back to
 * WindowHelpers.AccentColor.
 */
using System.Windows;
using System.Windows.Media;
using ObreZa.Direct;

namespace ObreZa.Foundation;

public static class Palette
{
    public static bool Dark => WindowHelpers.IsDarkTheme;

    /// <summary>
    /// Alpha 246 or 248 of 255 leaves the panel very slightly see-through.
    /// </summary>
    public static Brush Panel => Frozen(Dark
        ? Color.FromArgb(246, 39, 39, 41)
        : Color.FromArgb(248, 249, 249, 249));

    public static Brush PanelBorder => Frozen(Color.FromArgb(48, 128, 128, 128));

    public static Brush Text => Dark ? Brushes.White : Brushes.Black;

    public static Brush SecondaryText => Frozen(Dark
        ? Color.FromArgb(170, 255, 255, 255)
        : Color.FromArgb(150, 0, 0, 0));

    public static Brush Backdrop => Frozen(Dark
        ? Color.FromRgb(30, 30, 30)
        : Color.FromRgb(230, 230, 230));

    /// <summary>The system accent, so controls still feel native.</summary>
    public static Brush Accent
        => Application.Current?.TryFindResource("AccentFillColorDefaultBrush")
            as SolidColorBrush
           ?? Frozen(WindowHelpers.AccentColor);

    public static Brush Red => Frozen(Color.FromRgb(232, 17, 35));

    /// <summary>
    /// A frozen brush is immutable, so WPF skips change tracking for it and it can be used from any
    /// thread.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
