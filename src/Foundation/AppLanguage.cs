using System.Globalization;
using ObreZa.Core;
using ObreZa.Resources;

namespace ObreZa.Foundation;

public static class AppLanguage
{
    /// <summary>The interface languages whose strings ship: a Strings.xx.resx added means a row here.</summary>
    public static IReadOnlyList<(string Name, string Code)> Languages { get; } = [("English", "en")];

    /// <summary>
    /// The translation target matching the system's language: by culture or a parent (zh-TW gives
    /// zh-Hant), else by language alone (pt-PT gives pt-BR), else English.
    /// </summary>
    public static string DefaultTranslateTarget()
    {
        var system = CultureInfo.InstalledUICulture;
        for (var c = system; c.Name.Length > 0; c = c.Parent)
            if (Translation.Languages.Any(l => l.Code == c.Name)) return c.Name;
        return Translation.Languages.FirstOrDefault(l => l.Code.Split('-')[0] == system.TwoLetterISOLanguageName)?.Code ?? "en";
    }

    /// <summary>A text of the interface by its resource name, or null when there is none.</summary>
    public static string? Text(string name) => Strings.ResourceManager.GetString(name, Strings.Culture);
}
