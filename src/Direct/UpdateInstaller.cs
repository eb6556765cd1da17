using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace ObreZa.Direct;

/// <summary>
/// The installer an update offers, as the manifest describes it: Sha256 in hex, and Signature the
/// maker's ECDSA P-256 signature of that SHA-256.
/// </summary>
public sealed record UpdateInstaller(Uri File, long Length, string Sha256, byte[] Signature)
{
    /// <summary>
    /// The public half of the update-signing pair. Only the maker's site holds the private half, so
    /// a file put in the installer's place is refused even when the manifest's length and hash were
    /// changed to match it.
    /// </summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEs1dCSZY/+wN2fJwFWii0IbkU0+drFu04ZlT/NmUBswNqTacpBESagfgdM9KSA/D5sNKdxPuB8kpdx0DX1PXhlQ==";

    /// <summary>Progress runs from 0 to 1.</summary>
    public async Task DownloadAsync(string path, Action<double> progress, CancellationToken stop = default)
    {
        // Headers only, so the client's timeout covers waiting for the site but not a long download.
        using var response = await UpdateChecker.Http.GetAsync(File, HttpCompletionOption.ResponseHeadersRead, stop);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(stop);
        await using var target = System.IO.File.Create(path);
        var buffer = new byte[81920];
        for (int read; (read = await source.ReadAsync(buffer, stop)) > 0;)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), stop);
            progress((double)target.Length / Length);
        }
    }

    /// <summary>Whether the file at path is this installer: its length, its SHA-256 and the maker's signature.</summary>
    public bool Matches(string path)
    {
        using var file = System.IO.File.OpenRead(path);
        if (file.Length != Length) return false;
        var hash = SHA256.HashData(file);
        if (!Convert.ToHexString(hash).Equals(Sha256, StringComparison.OrdinalIgnoreCase)) return false;
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        return key.VerifyHash(hash, Signature);
    }
}
