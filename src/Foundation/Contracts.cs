using System;

namespace ObreZa.Foundation;

/// <summary>
/// Records compare by value, so reassigning an equal copy saves nothing.
/// </summary>
public sealed record UpdateAlert(string Version, DateTimeOffset Date);

/// <summary>Everything the update check learned in its last run.</summary>
public sealed record StoredUpdate(
    string Version,
    string Download,
    string Notes,
    string? File = null,
    long Length = 0,
    string? Sha256 = null,
    string? Signature = null,
    bool Critical = false);
