using System.Runtime.CompilerServices;
using System.Windows;

namespace ObreZa.Foundation;

/// <summary>
/// WPF throws when a window that is closing is closed, shown or hidden again, and has no way to
/// ask whether it is; so each window is watched from the first time it passes through here.
/// </summary>
internal static class WindowClosing
{
    private static readonly ConditionalWeakTable<Window, StrongBox<bool>> s_closing = new();

    /// <summary>Set once the program is on its way out, so nothing new is opened.</summary>
    public static bool Quitting { get; set; }

    public static bool IsClosingOrClosed(Window window) => Watch(window).Value;

    public static void CloseSafely(Window window)
    {
        if (!IsClosingOrClosed(window)) window.Close();
    }

    /// <summary>The one window of its kind: the current one while it lives, else a new one; then configured.</summary>
    public static void ShowSingle<T>(Func<T?> current, Func<T> create, Action<T> configure) where T : Window
    {
        var window = current();
        if (window is null || IsClosingOrClosed(window))
        {
            window = create();
            Watch(window);
        }
        configure(window);
    }

    private static StrongBox<bool> Watch(Window window) => s_closing.GetValue(window, w =>
    {
        var closing = new StrongBox<bool>();
        w.Closing += (_, e) => closing.Value = !e.Cancel;
        w.Closed += (_, _) => closing.Value = true;
        return closing;
    });
}
