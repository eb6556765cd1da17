namespace ObreZa.Direct;

/// <summary>
/// An offered update. Without an installer it can only be downloaded from the site.
/// </summary>
public sealed record UpdateInfo(Version Version, Uri Download, Uri Notes, UpdateInstaller? Installer, bool Critical);
