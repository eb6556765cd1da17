using System.Net.Http;
using System.Net.Http.Json;
using ObreZa.Foundation;

namespace ObreZa.Direct;

/// <summary>Installation counting, kept apart from the settings rows.</summary>
public static partial class InstallationIdSettings
{
    /// <summary>
    /// Counts this installation with the site (api/install under Website.Base) once per version, and
    /// only while the user allows it. The random ID is made at the first count and kept; a count that
    /// fails is tried again at the next launch.
    /// </summary>
    internal static async Task CountAsync(Preferences preferences, string version)
    {
        if (!preferences.CountInstallation || preferences.LastInstallCount == version) return;
        preferences.InstallId ??= Guid.NewGuid().ToString();
        try
        {
            using var response = await UpdateChecker.Http.PostAsJsonAsync(new Uri(Website.Base, "api/install"),
                new { id = preferences.InstallId, version, windows = ThisPC.WindowsVersion });
            if (response.IsSuccessStatusCode) preferences.LastInstallCount = version;
        }
        catch (Exception x) when (x is HttpRequestException or TaskCanceledException) { }
    }
}
