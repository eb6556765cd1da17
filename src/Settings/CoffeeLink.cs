using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using ObreZa.Foundation;
using ObreZa.Resources;

namespace ObreZa.Settings;

/// <summary>
/// A "buy me a coffee" link: a transparent, accent-coloured button. Open can be
/// replaced through its initializer instead of launching the browser.
/// </summary>
internal sealed class CoffeeLink : Button
{
    // Links on the same thread share one parsed template; each instance gets its own visual tree.
    [ThreadStatic] private static ControlTemplate? s_template;
    private readonly TextBlock _text;

    /// <summary>
    /// This is read again on every use. The tooltip keeps the address from construction, but a
    /// click uses the culture current at click time.
    /// </summary>
    public static string Address => Website.CoffeeUrl(System.Globalization.CultureInfo.CurrentUICulture);
    internal Action<string> Open { get; init; } = Website.Open;

    public CoffeeLink()
    {
        // The template is only a transparent Border and a ContentPresenter, so there is no button
        // chrome or pressed look. The underline set on MouseEnter is the only hover cue. A WPF
        // object belongs to the thread that created it, which is why the template is cached per
        // thread.
        Template = s_template ??= (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">" +
            "<Border Background=\"Transparent\" Padding=\"{TemplateBinding Padding}\">" +
            "<ContentPresenter VerticalAlignment=\"Center\" /></Border></ControlTemplate>");
        Cursor = System.Windows.Input.Cursors.Hand;
        HorizontalAlignment = HorizontalAlignment.Left;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        // Padding reaches the Border through the template's TemplateBinding.
        Padding = new Thickness(0, 2, 0, 2);
        // A stroked mug in the accent colour rather than the full-colour emoji.
        var mug = new Path
        {
            Data = Mug,
            StrokeThickness = 1.7,
            Stretch = System.Windows.Media.Stretch.Fill,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // A resource reference, unlike a fixed brush, follows theme changes while the link is
        // open.
        mug.SetResourceReference(Shape.StrokeProperty, "AccentTextFillColorPrimaryBrush");
        // The Viewbox scales the 24×24 canvas down to 16×16, a factor of 2/3. The 1.7 stroke
        // therefore draws at about 1.13 px.
        var icon = new Viewbox { Width = 16, Height = 16, Child = new Canvas { Width = 24, Height = 24, Children = { mug } },
            Margin = new Thickness(0, 0, 8, 0) };
        _text = new TextBlock { Text = Strings.Settings_BuyCoffee, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center };
        _text.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        // DockPanel's last child fills the remaining width, so the text wraps beside the icon
        // instead of below it.
        var panel = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        panel.Children.Add(icon);
        panel.Children.Add(_text);
        Content = panel;
        ToolTip = Address;
        // The content is a panel, not a string, so the accessible name is set explicitly.
        AutomationProperties.SetName(this, Strings.Settings_BuyCoffee);
        MouseEnter += (_, _) => _text.TextDecorations = System.Windows.TextDecorations.Underline;
        MouseLeave += (_, _) => _text.TextDecorations = null;
        Click += (_, _) => Open(Address);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new LinkPeer(this);

    private static Geometry Freeze(Geometry geometry)
    {
        // A frozen geometry can be shared by every instance on any thread, unlike the per-thread
        // template.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>The mug outline, drawn on a 24×24 canvas.</summary>
    private static readonly Geometry Mug = Freeze(Geometry.Parse(
        "M4.5 8h11v6a5 5 0 0 1-5 5h-1a5 5 0 0 1-5-5z M15.5 9.5h1.3a2.4 2.4 0 0 1 0 4.8h-1.6 M10 15.6l-2.1-2a1.25 1.25 0 0 1 2.1-1.4 1.25 1.25 0 0 1 2.1 1.4z"));

    /// <summary>Reports Hyperlink, not Button — links and push-buttons are not the same object to assistive tech.</summary>
    private sealed class LinkPeer(Button owner) : ButtonAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Hyperlink;
        protected override string GetClassNameCore() => "Hyperlink";
    }
}

/// <summary>Helpers that build the Settings window's parts — page, group
/// titles, cards, rows, switches.</summary>
internal static class SettingsKit
{
    /// <summary>A settings page of stacked sections, named by its title for assistive tech.</summary>
    public static StackPanel Page(string title, params UIElement[] content)
    {
        var page = SettingsParts.Page(content);
        AutomationProperties.SetName(page, title);
        return page;
    }
    public static TextBlock Header(string text) => SettingsParts.GroupTitle(text);
    public static Border Card(params UIElement[] rows) => SettingsParts.Card(rows);

    public static Grid Row(string title, string? description = null, UIElement? control = null, string? glyph = null)
    {
        var row = SettingsParts.Row(title, description, control);
        if (glyph is not null)
        {
            // This relies on the layout SettingsParts.Row builds. The first child must be a
            // StackPanel whose first child is the title TextBlock, or the casts throw.
            var textStack = (StackPanel)row.Children[0];
            var titleBlock = (TextBlock)textStack.Children[0];
            textStack.Children.RemoveAt(0);
            var inline = new StackPanel { Orientation = Orientation.Horizontal };
            inline.Children.Add(new TextBlock { Text = glyph, Style = Ui.IconStyle, FontSize = 16, Width = 28 });
            inline.Children.Add(titleBlock);
            textStack.Children.Insert(0, inline);
            // Only the element right after the title is indented. Its 28 px left margin matches
            // the glyph width, so it lines up under the title text.
            if (textStack.Children.Count > 1)
                ((FrameworkElement)textStack.Children[1]).Margin = new Thickness(28, 1, 0, 0);
        }
        return row;
    }

    public static Grid SwitchRow(string title, string path, string? description = null) =>
        Row(title, description, Switch(path));
    public static CheckBox Switch(string path)
    {
        var toggle = SettingsParts.Switch();
        // TwoWay binding resolves the path against the DataContext inherited by the switch.
        toggle.SetBinding(ToggleButton.IsCheckedProperty,
            new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay });
        return toggle;
    }

    /// <summary>The themed dropdown, bound to a property; an unknown value shows unselected.</summary>
    public static ComboBox Choice<T>(string path, IEnumerable<(string Label, T Value)> items, double width = 180)
    {
        // The bound value is matched against each item's Tag. A value with no equal Tag leaves
        // nothing selected.
        var combo = new ComboBox { MinWidth = width, SelectedValuePath = "Tag" };
        foreach (var (label, value) in items)
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        combo.SetBinding(Selector.SelectedValueProperty,
            new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay });
        return combo;
    }

    /// <summary>Small grey text under a control.</summary>
    public static TextBlock Footer(string text) => SettingsParts.Note(text);
    /// <summary>One-line grey text under a title.</summary>
    public static TextBlock Secondary(string text, double left = 0, double top = 2)
    {
        var block = SettingsParts.Sub(text);
        // This replaces any margin the block already had.
        block.Margin = new Thickness(left, top, 0, 0);
        return block;
    }
    /// <summary>A text button that runs the action when clicked.</summary>
    public static Button Button(string title, Action click) =>
        SettingsParts.Button(title, click);
    /// <summary>An 18px vertical gap.</summary>
    public static FrameworkElement Spacer() => new Border { Height = 18 };
    /// <summary>Aligns the element to the right, with a gap above it.</summary>
    public static FrameworkElement RightAligned(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Right;
        // This overwrites the element's existing alignment and margin.
        element.Margin = new Thickness(0, 12, 0, 0);
        return element;
    }
    /// <summary>Buttons laid out in a row, with an 8px gap between them.</summary>
    public static StackPanel Buttons(params UIElement?[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in buttons)
        {
            // Null entries are skipped, so optional buttons can be passed directly.
            if (button is null) continue;
            // Every button after the first gets its margin replaced by an 8 px left gap. Elements
            // that are not FrameworkElements get no gap.
            if (panel.Children.Count > 0 && button is FrameworkElement element)
                element.Margin = new Thickness(8, 0, 0, 0);
            panel.Children.Add(button);
        }
        return panel;
    }
}
