using System.Net.Http;
using ObreZa.Foundation;

namespace ObreZa.Direct;

/// <summary>Asks the maker's site (update.json under Website.Base) whether a newer version is out.</summary>
public sealed class UpdateChecker
{
    /// <summary>
    /// One client for all the site's services. Its timeout bounds the wait for an answer; a
    /// download reads its body past it.
    /// </summary>
    internal static HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Offline when the site can't be reached; Error when its answer isn't a manifest.</summary>
    public async Task<UpdateCheck> CheckAsync(Version current, string windowsVersion, CancellationToken stop)
    {
        // Only the two version numbers go with the check, as Update_Note promises.
        var address = new Uri(Website.Base, $"update.json?version={current}&windows={Uri.EscapeDataString(windowsVersion)}");
        string manifest;
        try
        {
            using var response = await Http.GetAsync(address, stop);
            if (!response.IsSuccessStatusCode) return new(UpdateStatus.Error, null);
            manifest = await response.Content.ReadAsStringAsync(stop);
        }
        // The client's own timeout also throws TaskCanceledException; the caller's stop passes through.
        catch (Exception x) when ((x is HttpRequestException or TaskCanceledException) && !stop.IsCancellationRequested)
        {
            return new(UpdateStatus.Offline, null);
        }
        return UpdateManifest.Read(manifest) is not { } update ? new(UpdateStatus.Error, null)
            : UpdateManifest.IsNewer(update.Version, current) ? new(UpdateStatus.Available, update)
            : new(UpdateStatus.UpToDate, null);
    }
}
