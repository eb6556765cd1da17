/*
 * Lays out a two-column grid. The left side is 220 wide, with the app's logo, name and version
 * docked at the top, the caller's footer at the bottom and the section list filling the rest. The
 * right side has the page title above, a close button below and the current page between. Choosing
 * a list entry, by click or through Select, raises SelectionChanged, which calls Show; Show builds
 * a page's content on first use and caches it by Key. Nothing is selected at construction, so the
 * right side stays empty until a caller selects a section.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ObreZa.Foundation;

namespace ObreZa.Settings;

/// <summary>
/// The settings window's content: the app and its sections at the left, the selected page at the
/// right, each page built the first time it is shown.
/// </summary>
internal sealed class SettingsPanel : Grid
{
    /// <summary>
    /// These three are built once and reused: Show rewrites _title's text and swaps _shown's child,
    /// while the list only changes its selection.
    /// </summary>
    private readonly ListBox _sections = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly TextBlock _title = new() { FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(24, 20, 24, 4) };
    private readonly Border _shown = new();
    /// <summary>Kept per page, so a page returned to keeps its controls and scroll position.</summary>
    private readonly Dictionary<string, ScrollViewer> _built = [];

    /// <summary>
    /// Raised by the close button only; the panel closes nothing itself, and with no handler the
    /// click does nothing.
    /// </summary>
    public event Action? CloseRequested;

    public SettingsPanel(IReadOnlyList<SettingsPage> pages, string closeText, UIElement footer, ImageSource logo, string name, string version)
    {
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        ColumnDefinitions.Add(new ColumnDefinition());

        var app = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 20, 16, 12) };
        app.Children.Add(new Image { Source = logo, Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0) });
        app.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        app.Children.Add(new TextBlock { Text = version, FontSize = 12, Foreground = Palette.SecondaryText,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        // Each entry keeps its SettingsPage in Tag, which SelectionChanged and Select read back by
        // pattern or cast, so Tag must stay a SettingsPage. The automation name is set to the
        // title alone because the visible content also holds the icon glyph.
        foreach (var page in pages)
        {
            var entry = new StackPanel { Orientation = Orientation.Horizontal };
            entry.Children.Add(new TextBlock { Text = page.Glyph, FontFamily = Ui.IconFont, FontSize = 16, Width = 28,
                VerticalAlignment = VerticalAlignment.Center });
            entry.Children.Add(new TextBlock { Text = page.Title, VerticalAlignment = VerticalAlignment.Center });
            var item = new ListBoxItem { Content = entry, Tag = page, Padding = new Thickness(8) };
            AutomationProperties.SetName(item, page.Title);
            _sections.Items.Add(item);
        }
        // The pattern match skips a null selection: Select with an unknown key clears the
        // highlight, but the previous title and page stay shown.
        _sections.SelectionChanged += (_, _) => { if (_sections.SelectedItem is ListBoxItem { Tag: SettingsPage page }) Show(page); };
        _sections.Margin = new Thickness(8, 0, 8, 0);
        if (footer is FrameworkElement f) f.Margin = new Thickness(20, 8, 16, 16);

        // A DockPanel's last child fills what is left, so app and footer are added first and the
        // list last; the right side relies on the same order for _shown.
        var side = new DockPanel();
        DockPanel.SetDock(app, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        side.Children.Add(app);
        side.Children.Add(footer);
        side.Children.Add(_sections);
        Children.Add(side);

        var close = new Button { Content = closeText, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(24, 12, 24, 16) };
        close.Click += (_, _) => CloseRequested?.Invoke();
        var right = new DockPanel { Background = Palette.Backdrop };
        DockPanel.SetDock(_title, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        right.Children.Add(_title);
        right.Children.Add(close);
        right.Children.Add(_shown);
        // The left side needs no call, as column 0 is the default.
        SetColumn(right, 1);
        Children.Add(right);
    }

    /// <summary>Selects the section with this key; the page follows through SelectionChanged.</summary>
    public void Select(string key) =>
        _sections.SelectedItem = _sections.Items.Cast<ListBoxItem>().FirstOrDefault(i => ((SettingsPage)i.Tag).Key == key);

    private void Show(SettingsPage page)
    {
        _title.Text = page.Title;
        // Build runs only the first time a Key is shown; two pages with the same Key would both
        // show the first one's content. Disabling the horizontal scroll bar gives the content the
        // viewport's width, so long text wraps instead of scrolling sideways.
        if (!_built.TryGetValue(page.Key, out var viewer))
            _built[page.Key] = viewer = new ScrollViewer
            {
                Content = page.Build(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
        // Putting back the cached ScrollViewer keeps its scroll offset from the last visit.
        _shown.Child = viewer;
    }
}
