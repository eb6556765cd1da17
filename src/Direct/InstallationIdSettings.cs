using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ObreZa.Foundation;
using ObreZa.Resources;
using ObreZa.Settings;

namespace ObreZa.Direct;

/// <summary>The Privacy page's part about counting this installation.</summary>
public static partial class InstallationIdSettings
{
    /// <summary>The counting switch, and the installation ID while there is one to show.</summary>
    public static UIElement[] Section()
    {
        // Read-only but selectable, so the ID can be copied when writing to the maker.
        var id = new TextBox { IsReadOnly = true, MinWidth = 260 };
        var needsCount = SettingsKit.Secondary(Strings.Settings_InstallationIdNeedsCount);
        var row = SettingsKit.Row(Strings.Settings_InstallationId, Strings.Settings_InstallationIdNote,
            new Grid { VerticalAlignment = VerticalAlignment.Center, Children = { id, needsCount } });
        void Refresh()
        {
            var shown = Preferences.Shared is { CountInstallation: true, InstallId: { } value } ? value : null;
            id.Text = shown ?? "";
            id.Visibility = shown is null ? Visibility.Collapsed : Visibility.Visible;
            needsCount.Visibility = shown is null ? Visibility.Visible : Visibility.Collapsed;
        }
        // Follows the switch and the first count while the page is shown; let go when it isn't.
        PropertyChangedEventHandler changed = (_, _) => Refresh();
        row.Loaded += (_, _) => { Refresh(); Preferences.Shared.PropertyChanged += changed; };
        row.Unloaded += (_, _) => Preferences.Shared.PropertyChanged -= changed;
        return
        [
            SettingsKit.Card(
                SettingsKit.SwitchRow(Strings.Settings_CountInstallation, "CountInstallation", Strings.Settings_CountInstallationNote_windows),
                row),
        ];
    }
}
