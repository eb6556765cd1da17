namespace ObreZa.Direct;

/// <summary>When a found update is put in front of the user.</summary>
public static class UpdateAnnouncement
{
    /// <summary>How long a shown critical update waits before it is shown again.</summary>
    private static readonly TimeSpan CriticalRepeat = TimeSpan.FromDays(1);

    /// <summary>
    /// A normal update is announced once per version. A critical one is announced at the first
    /// check after each launch, and otherwise once its last alert is a day old, for another version,
    /// or dated in the future (a clock set back must not silence it).
    /// </summary>
    public static bool ShouldAnnounce(string offered, bool critical, string? announced,
        (string Version, DateTimeOffset Date)? alert, bool firstCheckSinceLaunch, DateTimeOffset now) =>
        !critical ? announced != offered
        : firstCheckSinceLaunch || alert is not { } shown || shown.Version != offered
          || now - shown.Date >= CriticalRepeat || now < shown.Date;
}
