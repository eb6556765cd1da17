// A stand-in for the maker's site, for local runs and tests: only the services the program calls
// (the update manifest and its installer, reviews, installation counting), written from the
// program's own calls. The installer it serves is signed with the private half of the program's
// update-signing pair; reviews and counts are appended to files in its data folder.
using System.Security.Cryptography;
using System.Text.Json;

namespace ObreZa.Stubs;

public sealed class SiteStub(WebApplication app) : IAsyncDisposable
{
    /// <summary>
    /// The private half of the update-signing pair (ECDSA P-256, PKCS#8). The program holds only the
    /// public half, in UpdateInstaller.
    /// </summary>
    private const string SigningKey =
        "MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQg11ggLe9gSiLPrcG/wyOOIsYGudL4TyljM8pKXYrFh2+hRANCAASzV0JJlj/7A3Z8nAVaKLQhuRTT52sW7ThmVP82ZQGzA2pNpykERJqB+B0z0pID8Pmw0p3E+4HySl3HQNfU9eGV";

    /// <summary>The address it listens on, with the trailing slash the program's site address has.</summary>
    public Uri Base { get; } = new(app.Urls.First().TrimEnd('/') + "/");

    /// <summary>Started on <paramref name="url"/>; port 0 takes a free one, which <see cref="Base"/> tells.
    /// The options are those of the command line (--version, --installer, --critical, --data).</summary>
    public static async Task<SiteStub> StartAsync(string url, params string[] options)
    {
        var app = Build(["--urls", url, "--Logging:LogLevel:Default", "Warning", .. options]);
        await app.StartAsync();
        return new SiteStub(app);
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var data = Directory.CreateDirectory(config["data"] ?? Path.Combine(AppContext.BaseDirectory, "data")).FullName;
        var version = config["version"];
        var installer = config["installer"] is { } path ? Sign(path) : null;
        var app = builder.Build();

        // The program sends its own version and Windows's as the query; every caller gets the same offer.
        app.MapGet("update.json", (HttpRequest request) =>
        {
            if (version is null) return Results.NotFound();
            // Links under the address the program used, which is where it accepts them.
            var site = $"{request.Scheme}://{request.Host}{request.PathBase}/";
            return Results.Json(new
            {
                version,
                download = site,
                notes = site + "whats-new/",
                critical = config.GetValue<bool>("critical"),
                installer = installer is null ? null : new
                {
                    file = site + "download/" + Uri.EscapeDataString(installer.Name),
                    length = installer.Bytes.LongLength,
                    sha256 = installer.Sha256,
                    signature = installer.Signature,
                },
            });
        });
        app.MapGet("download/{name}", (string name) => installer is not null && name == installer.Name
            ? Results.File(installer.Bytes, "application/octet-stream") : Results.NotFound());

        var gate = new Lock();
        void Keep(string file, object entry)
        {
            lock (gate) File.AppendAllText(Path.Combine(data, file), JsonSerializer.Serialize(entry) + "\n");
        }

        // The review form's own checks; a refusal names the field, which the form marks.
        app.MapPost("api/review", (Review review) =>
        {
            var field = string.IsNullOrWhiteSpace(review.Name) ? "name"
                : review.Rating is < 1 or > 5 ? "rating"
                : (review.Text?.Trim().Length ?? 0) is < 20 or > 2000 ? "text"
                : null;
            if (field is not null) return Results.BadRequest(new { field });
            Keep("reviews.jsonl", new { review.Name, review.Rating, review.Text, review.Windows, Received = DateTimeOffset.UtcNow });
            return Results.NoContent();
        });

        app.MapPost("api/install", (Installation installation) =>
        {
            if (string.IsNullOrWhiteSpace(installation.Id) || string.IsNullOrWhiteSpace(installation.Version))
                return Results.BadRequest(new { field = "id" });
            Keep("installs.jsonl", new { installation.Id, installation.Version, installation.Windows, Received = DateTimeOffset.UtcNow });
            return Results.NoContent();
        });
        return app;
    }

    /// <summary>Signs the SHA-256 of the file, which is what the program verifies.</summary>
    private static Served Sign(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var hash = SHA256.HashData(bytes);
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(SigningKey), out _);
        return new(Path.GetFileName(path), bytes, Convert.ToHexString(hash), Convert.ToBase64String(key.SignHash(hash)));
    }

    private sealed record Served(string Name, byte[] Bytes, string Sha256, string Signature);
    private sealed record Review(string? Name, int Rating, string? Text, string? Windows);
    private sealed record Installation(string? Id, string? Version, string? Windows);

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
