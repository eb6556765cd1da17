using System.Globalization;
using ObreZa.Foundation;

namespace ObreZa.Direct;

/// <summary>The parts only the directly distributed edition has: its own updates, the review and
/// suggestion links, and installation counting.</summary>
public static class DirectApp
{
    /// <summary>Null until Start; the tray and the General page then find it set.</summary>
    public static UpdateNotifier? Updates { get; private set; }

    /// <summary>The suggestions page sits under the home page, so it follows the interface language too.</summary>
    public static void SuggestFeature() => Website.Open(
        new Uri(new Uri(Website.Url(Website.Page.Home, CultureInfo.CurrentUICulture)), "suggest/").AbsoluteUri);

    /// <summary>Called by App once the tray is up.</summary>
    public static void Start()
    {
        // An update is never announced in the middle of a dictation.
        Updates = new UpdateNotifier(new UpdateChecker(), () => App.Dictation is { IsDictating: true } or { IsTranslating: true });
        Updates.Start(CancellationToken.None);
        Count();
        // Switched on in Settings: counted now, so the installation ID shows at once.
        Preferences.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Preferences.CountInstallation)) Count();
        };
    }

    private static void Count() => _ = InstallationIdSettings.CountAsync(Preferences.Shared, AppInfo.Version);
}
