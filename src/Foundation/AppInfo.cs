using System.IO;
using ObreZa.Resources;

namespace ObreZa.Foundation;

public static class AppInfo
{
    /// <summary>Where settings.json is kept; tests point it at a folder of their own.</summary>
    public static string SettingsFolder { get; internal set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObreZa");

    public static string SettingsTitle => Strings.Settings_WindowTitle;

    /// <summary>The assembly's version as major.minor.build, the form update manifests compare.</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public const string Copyright = "© BelsaRel";
}
