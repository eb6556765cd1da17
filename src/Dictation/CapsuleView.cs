using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ObreZa.Foundation;
using ObreZa.Resources;

namespace ObreZa.Dictation;

/// <summary>
/// What the capsule looks like: the level bars with the words under them, or a message with its
/// buttons. It draws what <see cref="CapsuleModel"/> decided and decides nothing itself.
/// </summary>
internal sealed class CapsuleView : Border
{
    private readonly Rectangle[] _bars = new Rectangle[CapsuleModel.Bars];
    private readonly StackPanel _meter = new() { Orientation = Orientation.Horizontal, Height = CapsuleModel.MaxBar, VerticalAlignment = VerticalAlignment.Center };
    private readonly ScaleTransform _pulse = new();
    private readonly TextBlock _target = Line(12), _words = Line(13), _translation = Line(13), _message = Line(13);
    private readonly StackPanel _listening = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 8, 0, 0) };
    private bool _showWords;

    public CapsuleView()
    {
        CornerRadius = new CornerRadius(20);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(16, 9, 16, 9);
        for (int i = 0; i < _bars.Length; i++)
        {
            _bars[i] = new Rectangle { RadiusX = CapsuleModel.BarWidth / 2, RadiusY = CapsuleModel.BarWidth / 2, VerticalAlignment = VerticalAlignment.Center };
            _meter.Children.Add(_bars[i]);
        }
        _meter.RenderTransformOrigin = new Point(0.5, 0.5);
        _meter.RenderTransform = _pulse;   // a render transform, so the pulse never resizes the window
        _target.Margin = new Thickness(10, 0, 0, 0);
        _target.VerticalAlignment = VerticalAlignment.Center;
        _listening.Children.Add(_meter);
        _listening.Children.Add(_target);
        _words.Margin = _translation.Margin = new Thickness(0, 4, 0, 0);
        Child = new StackPanel { MaxWidth = 420, Children = { _listening, _words, _translation, _message, _buttons } };
        AutomationProperties.SetName(this, Strings.Capsule_Listening);
    }

    private static TextBlock Line(double size) => new() { FontSize = size, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };

    /// <summary>The theme and the monitor's scale, taken again each time the capsule appears.</summary>
    public void Apply(bool dark, double scale)
    {
        Background = Palette.Panel;
        BorderBrush = Palette.PanelBorder;
        TextBlock.SetForeground(this, Palette.Text);   // inherited by every line of text inside
        _target.Foreground = Palette.SecondaryText;
        Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Direction = 270, Opacity = dark ? 0.5 : 0.25 };
        // Bars and gaps of whole device pixels stay crisp at 125 % or 150 %.
        double Snap(double size) => Math.Max(1, Math.Round(size * scale)) / scale;
        foreach (var bar in _bars)
        {
            bar.Width = Snap(CapsuleModel.BarWidth);
            bar.Margin = new Thickness(Snap(CapsuleModel.BarGap) / 2, 0, Snap(CapsuleModel.BarGap) / 2, 0);
            bar.Fill = Palette.Text;
        }
    }

    /// <summary>A fresh recording: the bars, the target language when translating, and the words
    /// line when they are to be shown.</summary>
    public void Reset(string? translateInto, bool showWords)
    {
        _showWords = showWords;
        _target.Text = translateInto ?? "";
        _target.Visibility = translateInto is null ? Visibility.Collapsed : Visibility.Visible;
        _words.Text = Strings.Capsule_Listening;
        _words.Visibility = showWords ? Visibility.Visible : Visibility.Collapsed;
        _translation.Text = "";
        _translation.Visibility = _message.Visibility = _buttons.Visibility = Visibility.Collapsed;
        _listening.Visibility = Visibility.Visible;
    }

    public void SetWords(string? text)
    {
        if (_showWords) _words.Text = string.IsNullOrWhiteSpace(text) ? Strings.Capsule_Listening : Tail(text);
    }

    public void SetTranslation(string? text)
    {
        _translation.Text = Tail(text ?? "");
        _translation.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Long dictations show their end, the words just spoken.</summary>
    private static string Tail(string text) => text.Length > 160 ? "…" + text[^160..] : text;

    public void ShowMessage(string message, string? copyText, Action? openSettings, Action dismiss)
    {
        _listening.Visibility = _words.Visibility = _translation.Visibility = Visibility.Collapsed;
        _message.Text = message;
        _message.Visibility = _buttons.Visibility = Visibility.Visible;
        _buttons.Children.Clear();
        if (copyText is not null)
        {
            var copy = NewButton(Strings.Capsule_CopyText, Strings.Common_Copy);
            copy.Click += (_, _) => { Clipboard.SetText(copyText); copy.Content = Strings.Common_Copied; };
            _buttons.Children.Add(copy);
        }
        if (openSettings is not null)
            _buttons.Children.Add(NewButton(Strings.Capsule_OpenSettings, null, openSettings));
        var close = NewButton("\uE711", Strings.Common_Close, dismiss);   // the × glyph
        close.FontFamily = Ui.IconFont;
        _buttons.Children.Add(close);
    }

    private static Button NewButton(string text, string? tip, Action? click = null)
    {
        var button = new Button { Content = text, ToolTip = tip, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0),
            Background = Brushes.Transparent, Foreground = Palette.Text, BorderBrush = Palette.PanelBorder };
        if (tip is not null) AutomationProperties.SetName(button, tip);
        if (click is not null) button.Click += (_, _) => click();
        return button;
    }

    public void Render(CapsuleModel model)
    {
        _pulse.ScaleX = _pulse.ScaleY = model.Pulse;
        for (int i = 0; i < _bars.Length; i++)
        {
            _bars[i].Height = model.Heights[i];
            _bars[i].Opacity = model.BarOpacity(i);
        }
    }
}
