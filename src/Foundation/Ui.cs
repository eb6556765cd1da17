using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObreZa.Foundation;

/// <summary>The icon font: Windows 11's, falling back to Windows 10's, which share their code points.</summary>
internal static class Ui
{
    public static FontFamily IconFont { get; } = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static Style IconStyle { get; } = new(typeof(TextBlock))
    {
        Setters =
        {
            new Setter(TextBlock.FontFamilyProperty, IconFont),
            new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center),
        },
    };
}
