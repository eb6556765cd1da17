/*
 * Builds settings pages from small factory methods that return plain WPF elements. Page stacks
 * elements inside the page margin, Group puts a GroupTitle over a Card, and a Card holds Rows or
 * LinkLines. About makes a Page headed by the logo, name and version. Switch and LinkLine replace
 * the control chrome with templates parsed from XAML strings on first use and cached in
 * thread-static fields, so every later switch or link on that thread shares one template. Colours
 * are Palette brushes assigned as each element is built, and Switch reassigns them whenever its
 * state changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using ObreZa.Foundation;

namespace ObreZa.Settings;

/// <summary>The plain building blocks of the settings pages; SettingsKit and the pages compose them.</summary>
internal static class SettingsParts
{
    // Parsed once per thread, like CoffeeLink's: a template belongs to the thread that made it.
    [ThreadStatic] private static ControlTemplate? s_switch, s_link;

    /// <summary>
    /// The 24 left margin matches the settings panel's title margin, so page content lines up under
    /// the title; the top is 0 because the title already sits above.
    /// </summary>
    public static StackPanel Page(params UIElement[] content)
    {
        var page = new StackPanel { Margin = new Thickness(24, 0, 24, 24) };
        foreach (var element in content) page.Children.Add(element);
        return page;
    }

    public static TextBlock GroupTitle(string text) =>
        new() { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 20, 0, 8) };

    /// <summary>
    /// The card's padding is only 4 vertically; each Row adds 10 above and below, so rows sit 20
    /// apart inside the card.
    /// </summary>
    public static Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows) stack.Children.Add(row);
        return new Border
        {
            Background = Palette.Panel, BorderBrush = Palette.PanelBorder, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(16, 4, 16, 4), Child = stack,
        };
    }

    /// <summary>
    /// Title and description stacked in the first column, the control in the second. Both columns
    /// are flexible, so long descriptions and a wrapping control share a narrow window.
    /// </summary>
    public static Grid Row(string title, string? description = null, UIElement? control = null)
    {
        var row = new Grid { Margin = new Thickness(0, 10, 0, 10) };
        // Two star columns split the row equally: in a row 500 wide each half is 250, and the
        // title and description wrap inside the left half.
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        // Without a description the stack holds only the title, which then centres vertically
        // against the control.
        if (description is not null)
        {
            var sub = Sub(description);
            sub.Margin = new Thickness(0, 2, 0, 0);
            text.Children.Add(sub);
        }
        row.Children.Add(text);
        // Only a FrameworkElement gets the alignment and margin: right-aligned so a narrow control
        // sits at the row's right edge, and 16 in from the left to keep it off the text. Any other
        // UIElement is still placed in column 1 below, unchanged.
        if (control is FrameworkElement element)
        {
            element.HorizontalAlignment = HorizontalAlignment.Right;
            element.VerticalAlignment = VerticalAlignment.Center;
            element.Margin = new Thickness(16, 0, 0, 0);
        }
        if (control is not null)
        {
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
        }
        return row;
    }

    /// <summary>A CheckBox drawn as a switch: a track that fills with the accent and a knob that moves right.</summary>
    public static CheckBox Switch()
    {
        // The first call on a thread parses the template, and later calls reuse it from s_switch.
        // It draws a 40×20 rounded track with a 12-pixel knob held 4 from the left, and the
        // IsChecked trigger moves the knob to the right. The track and knob take Background,
        // BorderBrush and Foreground through TemplateBinding, which is how Paint recolours them.
        var toggle = new CheckBox
        {
            Template = s_switch ??= (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"CheckBox\">" +
                "<Border Width=\"40\" Height=\"20\" CornerRadius=\"10\" BorderThickness=\"1\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\">" +
                "<Ellipse Name=\"Knob\" Width=\"12\" Height=\"12\" Margin=\"4,0\" HorizontalAlignment=\"Left\" Fill=\"{TemplateBinding Foreground}\" /></Border>" +
                "<ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Knob\" Property=\"HorizontalAlignment\" Value=\"Right\" /></Trigger>" +
                "<Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.4\" /></Trigger></ControlTemplate.Triggers></ControlTemplate>"),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // The colours come from Palette in code, since the template can't reach it.
        void Paint()
        {
            // Only true counts as on, so a null IsChecked paints as off, matching the template,
            // whose trigger fires on True alone.
            var on = toggle.IsChecked == true;
            toggle.Background = on ? Palette.Accent : Brushes.Transparent;
            toggle.BorderBrush = on ? Palette.Accent : Palette.SecondaryText;
            toggle.Foreground = on ? Brushes.White : Palette.SecondaryText;
        }
        // Setting IsChecked in code raises Checked or Unchecked too, so a caller that sets the
        // state after this returns still gets the right colours.
        toggle.Checked += (_, _) => Paint();
        toggle.Unchecked += (_, _) => Paint();
        // This first call paints the unchecked state before any event has fired.
        Paint();
        return toggle;
    }

    /// <summary>
    /// The same small secondary text as Sub, with its own margin so it stands as a separate line.
    /// </summary>
    public static TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Palette.SecondaryText, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 6, 0, 0),
    };

    /// <summary>
    /// Sub carries no margin, so Row sets one on it and other callers place it by their own layout.
    /// </summary>
    public static TextBlock Sub(string text) =>
        new() { Text = text, FontSize = 12, Foreground = Palette.SecondaryText, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The handler gets no sender or arguments, so one Action can serve any button.
    /// </summary>
    public static Button Button(string title, Action click)
    {
        var button = new Button { Content = title, MinWidth = 80 };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A link row. By default (RowIsLink) the text is the link; LabelAndLink shows the text as a
    /// label and the address as the link. External links, which leave the app, carry the
    /// open-in-new glyph; the address, when there is one, is the tooltip.
    /// </summary>
    public static Grid LinkLine(string text, Action open, string? address, bool enabled, LinkRowStyle? style, bool external)
    {
        // A null style counts as RowIsLink, since only LabelAndLink switches the layout.
        var labelled = style == LinkRowStyle.LabelAndLink;
        var line = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        line.ColumnDefinitions.Add(new ColumnDefinition());
        // The link's column is Auto, so in LabelAndLink it takes the link's own width and the
        // label wraps in the rest.
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A disabled link is drawn in the secondary text colour, and the Button's IsEnabled of
        // false keeps Click from firing.
        var colour = enabled ? Palette.Accent : Palette.SecondaryText;
        // In LabelAndLink the link shows the address, or the text when address is null; otherwise
        // it shows the text.
        var words = new TextBlock { Text = labelled ? address ?? text : text, TextWrapping = TextWrapping.Wrap, Foreground = colour };
        var content = new DockPanel();
        // The glyph is docked right before the words are added, so the words, as last child, fill
        // the remaining space and the glyph follows them at the right.
        if (external)
        {
            var glyph = new TextBlock { Text = "\uE8A7", FontFamily = Ui.IconFont, FontSize = 12, Foreground = colour,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(glyph, Dock.Right);
            content.Children.Add(glyph);
        }
        content.Children.Add(words);
        // The template drops the button chrome for a bare Border. Its Transparent background,
        // unlike no background, takes mouse hits in the gaps between letters, so hover and click
        // work across the whole link.
        var link = new Button
        {
            Content = content, IsEnabled = enabled, ToolTip = address, Padding = new Thickness(0, 4, 0, 4),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = labelled ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Template = s_link ??= (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">" +
                "<Border Background=\"Transparent\" Padding=\"{TemplateBinding Padding}\">" +
                "<ContentPresenter VerticalAlignment=\"Center\" /></Border></ControlTemplate>"),
        };
        // The accessible name is always the text, even where the address is what is shown.
        AutomationProperties.SetName(link, text);
        // Only the words are underlined on hover, not the glyph.
        link.MouseEnter += (_, _) => words.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => words.TextDecorations = null;
        link.Click += (_, _) => open();
        // The label goes in column 0 and the link in column 1; without the label the link stays
        // alone in column 0.
        if (labelled)
        {
            line.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(link, 1);
        }
        line.Children.Add(link);
        return line;
    }

    /// <summary>The About page's head (logo, name, version, description) and its groups; the caller adds to it.</summary>
    public static StackPanel About(ImageSource logo, string name, string version, string description, params UIElement[] groups)
    {
        // The head puts a 64-pixel logo beside the name and version. The description follows with
        // a 12 top margin, then the groups in order, all inside one Page.
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = name, FontSize = 24, FontWeight = FontWeights.SemiBold });
        titles.Children.Add(Sub(version));
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new Image { Source = logo, Width = 64, Height = 64, Margin = new Thickness(0, 0, 16, 0) });
        head.Children.Add(titles);
        return Page([head, new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) }, .. groups]);
    }

    /// <summary>
    /// The title sits above the card, so a group is one heading and one card of items.
    /// </summary>
    public static StackPanel Group(string title, params UIElement[] items) =>
        new() { Children = { GroupTitle(title), Card(items) } };
}
