/*
 * Puts a notification-area icon up and, on a left or right mouse release, shows a context menu
 * from a tiny off-screen topmost window that is created once and reused until it closes. The menu
 * is rebuilt on every open from current preferences and dictation state, so labels, hotkey hints
 * and which items appear follow the live state. TrayImage owns the icon image: it makes and shows
 * one when constructed and replaces it whenever the taskbar theme changes. Dispose hides the icon,
 * closes the menu host, unsubscribes from theme changes and frees the last image.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObreZa.Core;
using ObreZa.Direct;
using ObreZa.Foundation;
using ObreZa.Resources;
using ObreZa.Settings;
using Forms = System.Windows.Forms;

namespace ObreZa.Shell;

/// <summary>The tray icon: a left or right click opens a small menu.</summary>
public sealed class TrayIcon : IDisposable
{
    public const string Tooltip = "Voice";

    private readonly Forms.NotifyIcon _icon;

    /// The invisible window the tray menu is shown from.
    private Window? _menuHost;

    /// The tray icon image, swapped when the taskbar theme changes.
    private readonly TrayImage _image;

    public TrayIcon()
    {
        _icon = new Forms.NotifyIcon { Text = Tooltip };
        // The show callback assigns NotifyIcon.Icon, so the first image is set during TrayImage's
        // constructor, before the icon is made visible.
        _image = new TrayImage(AppIcons.TrayIcon, icon => _icon.Icon = icon);
        // Removed again in Dispose, so Swap stops being called once the image has been disposed.
        AppIcons.TaskbarThemeChanged += _image.Swap;
        _icon.Visible = true;
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button is Forms.MouseButtons.Left or Forms.MouseButtons.Right) ShowMenu();
        };
    }

    public void ShowBalloon(string text) =>
        _icon.ShowBalloonTip(4000, Tooltip, text, Forms.ToolTipIcon.Info);

    private void ShowMenu()
    {
        // While the app is quitting, no menu or host window is created.
        if (WindowClosing.Quitting) return;
        // The saved menu window may have been closed in the meantime.
        if (_menuHost is not null && WindowClosing.IsClosingOrClosed(_menuHost)) _menuHost = null;
        // A 1×1 transparent window far off-screen; it is shown, activated and made the foreground
        // window before the menu opens, so the popup has a foreground owner.
        var host = _menuHost ??= new Window
        {
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Width = 1,
            Height = 1,
            Left = -10_000,
            Top = -10_000,
            Topmost = true,
        };
        host.Show();
        host.Activate();
        Native.SetForegroundWindow(WindowHelpers.Handle(host));
        // The menu is built on each open, so its strings follow the current language.
        var menu = BuildMenu();
        // Hides rather than closes the host so the next click reuses it; the check skips Hide when
        // the host is already closing or closed.
        menu.Closed += (_, _) => { if (!WindowClosing.IsClosingOrClosed(host)) host.Hide(); };
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    /// <summary>The tray menu's items.</summary>
    internal static ContextMenu BuildMenu()
    {
        var menu = new ContextMenu { FontSize = 12, MinWidth = 220 };
        Grid.SetIsSharedSizeScope(menu, true); // shortcut column aligns across rows
        var p = Preferences.Shared;
        // Hold mode selects the hold hotkeys for the gesture hints; otherwise the toggle hotkeys
        // are shown.
        var hold = p.Mode == HotkeyMode.Hold;
        var dictating = App.Dictation?.IsDictating ?? false;
        var translating = App.Dictation?.IsTranslating ?? false;

        // While translating, only the stop-translating item appears; while dictating, only
        // stop-dictating; when idle, both start items appear.
        if (!translating)
        {
            var startItem = Item(dictating ? Strings.Tray_StopDictating : Strings.Tray_StartDictating, "\uE720",
                () => App.Dictation?.ToggleFromMenu(false));
            // A hotkey string that does not parse gives an empty gesture, leaving the shortcut
            // column blank for this row.
            startItem.InputGestureText = Hotkey.Parse(hold ? p.HoldKeys : p.ToggleKeys)?.Gesture ?? "";
            menu.Items.Add(startItem);
        }
        if (!dictating || translating)
        {
            var translateItem = Item(translating ? Strings.Tray_StopTranslating : Strings.Tray_StartTranslating, "\uE8C1",
                () => App.Dictation?.ToggleFromMenu(true));
            translateItem.InputGestureText = Hotkey.Parse(hold ? p.TranslateHoldKeys : p.TranslateToggleKeys)?.Gesture ?? "";
            menu.Items.Add(translateItem);
        }
        menu.Items.Add(Separator());
        menu.Items.Add(Item(Strings.Tray_Settings, null, () => SettingsWindow.ShowSingle()));
        menu.Items.Add(Separator());
        var updates = DirectApp.Updates;
        // When an update has already been found, the item shows it; otherwise the item starts a
        // check, which does nothing if there is no updater.
        if (updates?.Available is not null)
            menu.Items.Add(Item(Strings.Tray_UpdateAvailable, null, () => updates.Show()));
        else
            menu.Items.Add(Item(Strings.Tray_CheckForUpdates, null, () => updates?.CheckFromMenu()));
        menu.Items.Add(Item(Strings.About_WhatsNew, null, () => Website.Open(Website.Page.WhatsNew)));
        // Once a review has been sent, the item stays but is disabled.
        var reviewSent = p.ReviewSent;
        var reviewItem = Item(reviewSent ? Strings.Review_Sent : Strings.Review_Write, null, ReviewWindow.ShowSingle);
        reviewItem.IsEnabled = !reviewSent;
        menu.Items.Add(reviewItem);
        menu.Items.Add(Item(Strings.Idea_Suggest, null, DirectApp.SuggestFeature));
        menu.Items.Add(Item(Strings.Settings_BuyCoffee, null, () => Website.Open(CoffeeLink.Address)));
        menu.Items.Add(Item(Strings.Tray_About, null, () => SettingsWindow.ShowSingle(SettingsSection.About)));
        menu.Items.Add(Separator());
        menu.Items.Add(Item(Strings.Tray_Quit, null, App.Quit));
        return menu;
    }

    private static Separator Separator()
    {
        var separator = new Separator();
        separator.SetResourceReference(FrameworkElement.StyleProperty, "CompactMenuSeparator");
        return separator;
    }

    /// <summary>
    /// The style is a resource reference, so it resolves against the menu's resources at runtime; a
    /// null action leaves the item with no click handler, and a null glyph leaves the icon slot
    /// empty.
    /// </summary>
    internal static MenuItem Item(string title, string? glyph, Action? action = null)
    {
        var item = new MenuItem { Header = title };
        item.SetResourceReference(FrameworkElement.StyleProperty, "CompactMenuItem");
        if (glyph is not null)
            item.Icon = new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (action is not null) item.Click += (_, _) => action();
        return item;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        if (_menuHost is not null) WindowClosing.CloseSafely(_menuHost);
        AppIcons.TaskbarThemeChanged -= _image.Swap;
        _image.Dispose();
    }
}

/// <summary>
/// The notification-area icon image. Swap makes a new one and shows it,
/// then disposes the previous one.
/// </summary>
internal sealed class TrayImage : IDisposable
{
    private readonly Func<System.Drawing.Icon> _make;
    private readonly Action<System.Drawing.Icon> _show;

    public System.Drawing.Icon Current { get; private set; }

    public TrayImage(Func<System.Drawing.Icon> make, Action<System.Drawing.Icon> show)
    {
        _make = make;
        _show = show;
        Current = make();
        show(Current);
    }

    /// <summary>
    /// The new icon is made and shown before the old one is disposed, so the NotifyIcon never holds
    /// a disposed icon; if making it throws, Current and the displayed icon stay unchanged.
    /// </summary>
    public void Swap()
    {
        var previous = Current;
        Current = _make();
        _show(Current);
        previous.Dispose();
    }

    /// <summary>
    /// Only the current image is disposed here; each earlier image was already disposed by Swap.
    /// </summary>
    public void Dispose() => Current.Dispose();
}
