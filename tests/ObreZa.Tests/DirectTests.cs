/*
 * Tests the update check, installer verification, manifest rules, announcement timing, review
 * sending and installation counting against a local site that SiteFixture starts once for the
 * class. The fixture writes a random installer, serves version 1.2.0 on a free port, and has the
 * site record reviews and installs under Data. Each test's constructor points the static
 * Website.Base and AppInfo.SettingsFolder at that site, and Dispose puts the earlier values back.
 * Because these are process-wide statics, the "Site" collection turns off parallel runs, so no two
 * tests can swap them under each other.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ObreZa.Direct;
using ObreZa.Foundation;
using ObreZa.Stubs;
using Xunit;

namespace ObreZa.Tests;

/// <summary>Website.Base and the settings folder are process-wide, so these tests run alone.</summary>
[CollectionDefinition("Site", DisableParallelization = true)]
public sealed class SiteCollection;

/// <summary>The site stand-in, offering 1.2.0 with a random installer.</summary>
public sealed class SiteFixture : IAsyncLifetime
{
    /// <summary>
    /// A fresh temporary folder per fixture, holding the installer, the site's data and the
    /// settings; DisposeAsync deletes it recursively.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("obreza-site-").FullName;
    /// <summary>
    /// Passed to the site as --data; the review and install tests read the .jsonl files the site
    /// appends here.
    /// </summary>
    public string Data => Path.Combine(Folder, "data");
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit awaits before any test reads it.
    /// </summary>
    public SiteStub Site { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var installer = Path.Combine(Folder, "ObreZa-1.2.0-setup.exe");
        // 100,000 random bytes give the installer real content to hash and sign, and a different
        // one on every run.
        File.WriteAllBytes(installer, RandomNumberGenerator.GetBytes(100_000));
        // Port 0 lets the system choose a free port; tests read the real address back from
        // Site.Base.
        Site = await SiteStub.StartAsync("http://127.0.0.1:0", "--version", "1.2.0", "--installer", installer, "--data", Data);
    }

    public async Task DisposeAsync()
    {
        await Site.DisposeAsync();
        // The site is disposed first, so it has stopped serving files before the folder under it
        // is removed.
        Directory.Delete(Folder, true);
    }
}

[Collection("Site")]
public sealed class DirectTests : IClassFixture<SiteFixture>, IDisposable
{
    private readonly SiteFixture _site;
    /// <summary>
    /// Field initializers run before the constructor body, so these are the values from before this
    /// test overwrote them.
    /// </summary>
    private readonly (Uri Base, string Settings) _before = (Website.Base, AppInfo.SettingsFolder);

    public DirectTests(SiteFixture site)
    {
        _site = site;
        Website.Base = site.Site.Base;
        // Settings go under the fixture folder, so whatever the code under test saves is deleted
        // along with it.
        AppInfo.SettingsFolder = Path.Combine(site.Folder, "settings");
    }

    /// <summary>
    /// xUnit builds a new instance for every test, so each test restores exactly what its own
    /// constructor replaced.
    /// </summary>
    public void Dispose() => (Website.Base, AppInfo.SettingsFolder) = _before;

    [Fact]
    public async Task A_check_finds_an_update_or_none_and_tells_offline_from_a_bad_answer()
    {
        var checker = new UpdateChecker();
        var found = await checker.CheckAsync(new(1, 1, 0, 0), "10.0.22631", default);
        Assert.Equal((UpdateStatus.Available, new Version(1, 2, 0, 0)), (found.Status, found.Update!.Version));
        Assert.Equal(new Uri(_site.Site.Base, "download/ObreZa-1.2.0-setup.exe"), found.Update.Installer!.File);
        // An equal version gives UpToDate, not Available.
        Assert.Equal(UpdateStatus.UpToDate, (await checker.CheckAsync(new(1, 2, 0, 0), "10.0.22631", default)).Status);

        // The site answers, but there is no manifest at this address.
        Website.Base = new(_site.Site.Base, "elsewhere/");
        // Error and not Offline, because a server did answer, just without a manifest.
        Assert.Equal(UpdateStatus.Error, (await checker.CheckAsync(new(1, 1, 0, 0), "10.0.22631", default)).Status);

        // Takes a free port and then stops listening on it, so the next connection is refused and
        // the check must report Offline.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        Website.Base = new($"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/");
        closed.Stop();
        Assert.Equal(UpdateStatus.Offline, (await checker.CheckAsync(new(1, 1, 0, 0), "10.0.22631", default)).Status);
    }

    [Fact]
    public async Task An_installer_passes_only_as_the_site_signed_it()
    {
        // Version 1.0 is older than 1.2.0, so an update with an installer is expected.
        var installer = (await new UpdateChecker().CheckAsync(new(1, 0), "10.0.22631", default)).Update!.Installer!;
        var path = Path.Combine(_site.Folder, "downloaded.exe");
        await installer.DownloadAsync(path, _ => { });
        Assert.True(installer.Matches(path));

        var tampered = File.ReadAllBytes(path);
        // Flips the lowest bit of the last byte: the length stays the same but the SHA-256
        // changes.
        tampered[^1] ^= 1;
        File.WriteAllBytes(path, tampered);
        Assert.False(installer.Matches(path));
        // A manifest changed to match the tampered file: only the signature can tell.
        Assert.False((installer with { Sha256 = Convert.ToHexString(SHA256.HashData(tampered)) }).Matches(path));
    }

    [Fact]
    public void The_manifest_compares_versions_and_keeps_links_on_the_site()
    {
        Assert.Equal(new Version(1, 2, 0, 0), UpdateManifest.ParseVersion("1.2"));
        Assert.Null(UpdateManifest.ParseVersion("1.2-beta"));
        Assert.True(UpdateManifest.IsNewer(new(1, 2, 0, 1), new(1, 2)));
        Assert.False(UpdateManifest.IsNewer(new(1, 2), new(1, 2, 0, 0)));

        // Link keeps an absolute URL only if it lies under Base's path; anything else gives the
        // fallback.
        Website.Base = new("https://belsarel.com/voice/");
        var fallback = new Uri("https://belsarel.com/voice/fallback/");
        Assert.Equal(new Uri("https://belsarel.com/voice/v/x.exe"), UpdateManifest.Link("https://belsarel.com/voice/v/x.exe", fallback));
        // The path only shares a prefix with "voice/" in its letters, not as a folder, so it is
        // refused.
        Assert.Equal(fallback, UpdateManifest.Link("https://belsarel.com/voicex/x.exe", fallback));
        Assert.Equal(fallback, UpdateManifest.Link("x.exe", fallback));

        // An installer off the site is dropped, and the update still offered; no version, no manifest.
        var offsite = UpdateManifest.Read("""
            {"version":"2.0","download":"https://belsarel.com/voice/","notes":"https://belsarel.com/voice/whats-new/",
             "installer":{"file":"https://example.com/x.exe","length":1,"sha256":"00","signature":"AA=="}}
            """);
        // The off-site installer becomes null, while the version is still read and the update
        // still offered.
        Assert.Equal((new Version(2, 0, 0, 0), null), (offsite!.Version, offsite.Installer));
        Assert.Null(UpdateManifest.Read("""{"download":"https://belsarel.com/voice/"}"""));
    }

    /// <summary>
    /// Columns: critical, version already announced, version and age in hours of the last alert,
    /// first check since launch, expected. A normal update is announced only while not yet
    /// announced. A critical one is announced again unless the same version was alerted an hour
    /// ago. Even then it is announced on the first check after launch. An alert 25 hours old, or
    /// one dated in the future (-1), does not hold it back.
    /// </summary>
    [Theory]
    [InlineData(false, null, null, 0, false, true)]
    [InlineData(false, "1.2.0", null, 0, false, false)]
    [InlineData(true, "1.2.0", "1.2.0", 1, true, true)]
    [InlineData(true, "1.2.0", "1.2.0", 1, false, false)]
    [InlineData(true, "1.2.0", null, 0, false, true)]
    [InlineData(true, "1.2.0", "1.1.0", 1, false, true)]
    [InlineData(true, "1.2.0", "1.2.0", 25, false, true)]
    [InlineData(true, "1.2.0", "1.2.0", -1, false, true)]
    public void An_update_is_announced_once_and_a_critical_one_again(bool critical, string? announced,
        string? alertVersion, int alertHoursAgo, bool firstCheckSinceLaunch, bool expected)
    {
        var now = DateTimeOffset.UtcNow;
        // A null alert version means no alert at all; the negated hours put the alert in the past,
        // or in the future for -1.
        var alert = alertVersion is null ? default((string, DateTimeOffset)?) : (alertVersion, now.AddHours(-alertHoursAgo));
        Assert.Equal(expected, UpdateAnnouncement.ShouldAnnounce("1.2.0", critical, announced, alert, firstCheckSinceLaunch, now));
    }

    [Fact]
    public async Task A_review_is_sent_once_and_a_refused_one_is_not_marked_sent()
    {
        var preferences = new Preferences { ReviewDraft = new("Ana", 5, "It types what I say, at once.") };
        var refused = preferences.ReviewDraft with { Rating = 0 };
        // A zero rating fails the check with the key "rating", and SendAsync returns that key
        // without marking the review sent.
        Assert.Equal("rating", ReviewWindow.Check(refused));
        Assert.Equal("rating", await ReviewWindow.SendAsync(refused, preferences));
        Assert.False(preferences.ReviewSent);

        // Null means success: the draft is cleared, ReviewSent is set, and the site has appended
        // the text to reviews.jsonl.
        Assert.Null(await ReviewWindow.SendAsync(preferences.ReviewDraft, preferences));
        Assert.Equal((true, null), (preferences.ReviewSent, preferences.ReviewDraft));
        Assert.Contains("It types what I say", File.ReadAllText(Path.Combine(_site.Data, "reviews.jsonl")));
    }

    [Fact]
    public async Task An_installation_is_counted_once_per_version_and_never_while_off()
    {
        var installs = Path.Combine(_site.Data, "installs.jsonl");
        // With counting off, no id is created and the site receives nothing, so the file never
        // appears.
        var off = new Preferences { CountInstallation = false };
        await InstallationIdSettings.CountAsync(off, "1.0.0");
        Assert.Null(off.InstallId);
        Assert.False(File.Exists(installs));

        var on = new Preferences();
        // The repeated 1.0.0 is not counted again and 1.1.0 is, giving two lines, each carrying
        // the same generated id.
        await InstallationIdSettings.CountAsync(on, "1.0.0");
        await InstallationIdSettings.CountAsync(on, "1.0.0");
        await InstallationIdSettings.CountAsync(on, "1.1.0");
        var counted = File.ReadAllLines(installs);
        Assert.Equal(2, counted.Length);
        Assert.All(counted, line => Assert.Contains(on.InstallId!, line));
    }
}
