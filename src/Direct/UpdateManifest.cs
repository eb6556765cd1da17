using System.Globalization;
using System.Text.Json;
using ObreZa.Foundation;

namespace ObreZa.Direct;

/// <summary>
/// The site's update manifest and the rules for reading it:
/// {"version":"1.2.0","download":"…","notes":"…","critical":false,
///  "installer":{"file":"…","length":123,"sha256":"hex","signature":"base64"}}; installer is optional.
/// </summary>
public static class UpdateManifest
{
    /// <summary>The site's home page, where the program can always be downloaded.</summary>
    public static Uri DefaultDownload => new(Website.Url(Website.Page.Home, CultureInfo.CurrentUICulture));
    public static Uri DefaultNotes => new(Website.Url(Website.Page.WhatsNew, CultureInfo.CurrentUICulture));

    /// <summary>Missing parts count as 0, so 1.2 and 1.2.0.0 compare equal and Format always has three parts.</summary>
    public static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    public static Version? ParseVersion(string? text) => Version.TryParse(text, out var version) ? Normalize(version) : null;

    public static bool IsNewer(Version offered, Version current) => Normalize(offered) > Normalize(current);

    /// <summary>
    /// The address in text, or fallback when it isn't under the maker's site: a manifest must not
    /// send the user, or the installer download, anywhere else.
    /// </summary>
    public static Uri Link(string? text, Uri fallback) =>
        Uri.TryCreate(text, UriKind.Absolute, out var address) && Website.Base.IsBaseOf(address) ? address : fallback;

    /// <summary>The update a manifest offers; null when the answer isn't a manifest.</summary>
    internal static UpdateInfo? Read(string json)
    {
        Manifest? manifest;
        try { manifest = JsonSerializer.Deserialize<Manifest>(json, JsonSerializerOptions.Web); }
        catch (JsonException) { return null; }
        if (manifest is null || ParseVersion(manifest.Version) is not { } version) return null;
        // An installer off the site is dropped, as Available drops it; the update is still offered
        // as a download.
        var installer = manifest.Installer is { File: { } file, Length: > 0, Sha256: { } sum, Signature: { } signature }
            && Uri.TryCreate(file, UriKind.Absolute, out var at) && Link(file, DefaultDownload) == at
            ? new UpdateInstaller(at, manifest.Installer.Length, sum, signature) : null;
        return new(version, Link(manifest.Download, DefaultDownload), Link(manifest.Notes, DefaultNotes),
            installer, manifest.Critical);
    }

    private sealed record Manifest(string? Version, string? Download, string? Notes, bool Critical, ManifestInstaller? Installer);
    private sealed record ManifestInstaller(string? File, long Length, string? Sha256, byte[]? Signature);
}
