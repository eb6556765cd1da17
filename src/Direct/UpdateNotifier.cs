using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ObreZa.Foundation;
using ObreZa.Resources;
using ObreZa.Settings;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;

namespace ObreZa.Direct;

public sealed class UpdateNotifier
{
    /// <summary>
    /// Falls back to 1.0 when the assembly carries no version, so comparisons against stored offers
    /// always have a value.
    /// </summary>
    public static Version CurrentVersion { get; } = UpdateManifest.Normalize(
        typeof(UpdateNotifier).Assembly.GetName().Version ?? new Version(1, 0));

    private const int AcceptsNotifications = 5;

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    private UpdateChecker _checker;
    private Func<bool> _isBusy;
    private AlertDialog _dialog;
    /// <summary>
    /// The first check after launch is always due, whatever LastUpdateCheck says.
    /// </summary>
    private bool _checkedSinceLaunch;
    /// <summary>
    /// Set while a tray check is running, so repeated menu clicks start only one check.
    /// </summary>
    private bool _menuCheck;

    public UpdateNotifier(UpdateChecker checker, Func<bool> isBusy)
    {
        _checker = checker;
        _isBusy = isBusy;
    }

    /// <summary>Replace the running copy the moment an update with an installer is found.</summary>
    public bool InstallsAtOnce { get; init; }

    /// <summary>Yesterday's discovery, if it still applies.</summary>
    public UpdateInfo Available
    {
        get
        {
            var stored = Preferences.Shared.AvailableUpdate;
            // An offer that is unparseable, or not newer than this build, is treated as no update.
            if (stored == null || UpdateManifest.ParseVersion(stored.Version) is not { } v
                || !UpdateManifest.IsNewer(v, CurrentVersion))
                return null;
            // Rebuild from the stored pair, and offer an installer only if the file it names
            // is where the manifest would put it and its signature is valid base64.
            UpdateInstaller installer = null;
            // Length 0 is what CheckAsync stores when there was no installer. Bad base64 throws
            // FormatException and drops only the installer; the update is still offered as a
            // download.
            if (stored is { File: { } file, Length: > 0, Sha256: { } sum, Signature: { } sig }
                && Uri.TryCreate(file, UriKind.Absolute, out var installerFile)
                && UpdateManifest.Link(file, UpdateManifest.DefaultDownload) == installerFile)
                try { installer = new(installerFile, stored.Length, sum, Convert.FromBase64String(sig)); }
                catch (FormatException) { }
            return new(v, UpdateManifest.Link(stored.Download, UpdateManifest.DefaultDownload),
                UpdateManifest.Link(stored.Notes, UpdateManifest.DefaultNotes), installer, stored.Critical);
        }
    }

    public async void Start(CancellationToken stop)
    {
        // Anything newer may already be in place, installed by a run since the last check.
        ForgetInstalled(Preferences.Shared, CurrentVersion);

        try
        {
            // Let launch finish before the first check; after that, check hourly.
            await Task.Delay(TimeSpan.FromSeconds(InstallsAtOnce ? 5 : 60), stop);
            while (!stop.IsCancellationRequested)
            {
                var now = DateTimeOffset.UtcNow;
                // Due on the first tick since launch, when no check is recorded, after a day, or
                // when the clock is behind the stored stamp. The last case stops a future-dated
                // stamp from blocking checks indefinitely.
                bool dueNow = _checkedSinceLaunch && Preferences.Shared.LastUpdateCheck is { } last
                    ? now - last >= TimeSpan.FromDays(1) || now < last
                    : true;
                try
                {
                    // Preferences can be written by Settings between an hour sleep and this tick.
                    if (Preferences.Shared.CheckForUpdates || InstallsAtOnce)
                    {
                        if (dueNow)
                            await CheckAsync(true, stop);
                        else if (Available is { Critical: true } u && ShouldAnnounce(u, false))
                            // Nothing to check, but a critical update may still be waiting for its announcement.
                            await AnnounceAsync(u, stop);
                    }
                }
                catch (Exception x) when (x is not OperationCanceledException) { }
                await Task.Delay(TimeSpan.FromHours(1), stop);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Clears the stored offer when it is unparseable or no longer newer than current. Returns true
    /// only when something was cleared.
    /// </summary>
    internal static bool ForgetInstalled(Preferences preferences, Version current)
    {
        var pending = preferences.AvailableUpdate;
        if (pending == null) return false;
        if (UpdateManifest.ParseVersion(pending.Version) is { } offered
            && UpdateManifest.IsNewer(offered, current))
            return false;
        preferences.AvailableUpdate = null;
        return true;
    }

    /// <param name="announce">Whether a newly found update may be announced to the user.</param>
    public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
    {
        var check = await _checker.CheckAsync(CurrentVersion, ThisPC.WindowsVersion, stop);
        // Offline and error results record nothing, so the next hourly tick is still due and tries
        // again.
        if (check.Status is not (UpdateStatus.UpToDate or UpdateStatus.Available)) return check;

        Preferences.Shared.LastUpdateCheck = DateTimeOffset.UtcNow;
        // Read before setting the flag so ShouldAnnounce can tell the first check after launch.
        bool first = !_checkedSinceLaunch;
        _checkedSinceLaunch = true;
        if (check.Status == UpdateStatus.Available && check.Update is { } up)
        {
            var inst = up.Installer;
            // Stored as plain strings; the signature goes in as base64 for Available to decode
            // again.
            Preferences.Shared.AvailableUpdate = new(Format(up.Version),
                up.Download.AbsoluteUri, up.Notes.AbsoluteUri,
                inst?.File.AbsoluteUri, inst?.Length ?? 0, inst?.Sha256,
                inst == null ? null : Convert.ToBase64String(inst.Signature), up.Critical);
            // Installing at once replaces any announcement.
            if (InstallsAtOnce && inst is not null) { SelfUpdate.Shared.Install(up); return check; }
            if (announce && ShouldAnnounce(up, first)) await AnnounceAsync(up, stop);
        }
        else Preferences.Shared.AvailableUpdate = null;
        return check;
    }

    private static bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch)
    {
        var alert = Preferences.Shared.CriticalUpdateAlert;
        return UpdateAnnouncement.ShouldAnnounce(Format(update.Version), update.Critical,
            Preferences.Shared.AnnouncedUpdate,
            alert is null ? default((string, DateTimeOffset)?) : (alert.Version, alert.Date),
            firstCheckSinceLaunch, DateTimeOffset.UtcNow);
    }

    /// <summary>Waits until the app is idle and the user takes notices, then shows the
    /// update unless it was shown meanwhile.</summary>
    private async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
    {
        // Taken before waiting, so a critical alert counts as shown only if it was put up after
        // this decision.
        var decided = DateTimeOffset.UtcNow;
        // Polls every 30 seconds with no limit; only cancellation ends the wait early.
        while (_isBusy() || !UserAcceptsNotices())
            await Task.Delay(TimeSpan.FromSeconds(30), stop);

        var offered = Format(update.Version);
        bool shown = update.Critical
            ? Preferences.Shared.CriticalUpdateAlert is { } alert && alert.Version == offered && alert.Date >= decided
            : Preferences.Shared.AnnouncedUpdate == offered;
        // The wait can be long, so the preference is checked again, along with whether a later
        // check has replaced or cleared this offer.
        if (!shown && Preferences.Shared.CheckForUpdates && Available?.Version == update.Version)
            Show();
    }

    /// <summary>Settings' Updates section: button, spinner and status line.</summary>
    public UIElement[] SettingsSection()
    {
        var spinner = new Spinner(16) { VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        var checkNow = new Button { Content = Strings.Update_CheckNow, MinWidth = 80 };
        Button updateNow = new() { Content = Strings.Update_Now, MinWidth = 80, Margin = new(8, 0, 0, 0) };
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent)
            updateNow.Style = accent;

        void Refresh() => updateNow.Visibility = Available is null ? Visibility.Collapsed : Visibility.Visible;
        Refresh();

        updateNow.Click += (_, _) =>
        {
            if (Available is not { } u) return;
            if (u.Installer is null) ThisPC.Open(u.Download);
            else SelfUpdate.Shared.Install(u);
        };

        var row = SettingsKit.Row(Available is { } pending
            ? string.Format(Strings.Update_Available, Format(pending.Version))
            : "Voice " + AppInfo.Version, null, SettingsKit.Buttons(spinner, checkNow, updateNow));
        // The row's own text line reports the check, spoken as it lands.
        var status = (TextBlock)((StackPanel)row.Children[0]).Children[0];
        // Polite, so a screen reader reads the result without cutting off current speech.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);

        async Task CheckAndSay()
        {
            checkNow.IsEnabled = false;
            spinner.Visibility = Visibility.Visible;
            status.Text = Strings.Update_Checking;
            UpdateCheck u;
            // No announcement here because the result is written into the row. Any exception reads
            // as a server error.
            try { u = await CheckAsync(false); } catch { u = new(UpdateStatus.Error, null); }
            finally { spinner.Visibility = Visibility.Collapsed; checkNow.IsEnabled = true; }

            status.Text = u.Status switch
            {
                UpdateStatus.Available => string.Format(Strings.Update_Available, Format(u.Update!.Version)),
                UpdateStatus.UpToDate => string.Format(Strings.Update_UpToDate, AppInfo.Version),
                UpdateStatus.Offline => Strings.Update_ErrorOffline,
                _ => Strings.Update_ErrorServer,
            };
            Refresh();
            if (u.Status == UpdateStatus.Available) Show();
        }
        checkNow.Click += async (_, _) => await CheckAndSay();

        return
        [
            SettingsKit.Header(Strings.Update_Section),
            SettingsKit.Card(
                SettingsKit.SwitchRow(Strings.Update_CheckAutomatically, "CheckForUpdates"),
                row),
            SettingsKit.Footer(Strings.Update_Note),
        ];
    }

    /// <summary>Three parts, or four when there is a revision.</summary>
    public static string Format(Version version)
        => version.Revision > 0 ? version.ToString(4) : version.ToString(3);

    /// <summary>Show the available-update panel, if there is one to show; one window at a time.</summary>
    public async void Show()
    {
        if (Available is not { } update) return;
        var offered = Format(update.Version);
        // Recorded before the open-dialog check, so bringing an existing dialog forward also
        // counts as announced.
        Preferences.Shared.AnnouncedUpdate = offered;
        // A critical update records when it was put in front of the user.
        if (update.Critical) Preferences.Shared.CriticalUpdateAlert = new(offered, DateTimeOffset.UtcNow);
        if (_dialog != null) { _dialog.BringToFront(); return; }

        _dialog = update.Installer is null
            ? new(Strings.Update_Title,
                string.Format(Strings.Update_Text, offered, AppInfo.Version),
                [Strings.Update_Download, Strings.About_WhatsNew, Strings.Update_Later], 2, 0)
            : new(update.Critical
                  ? string.Format(Strings.Update_CriticalTitle, offered)
                  : string.Format(Strings.Update_InstallTitle, offered),
                update.Critical
                  ? string.Format(Strings.Update_CriticalText, AppInfo.Version)
                  : string.Format(Strings.Update_InstallText, AppInfo.Version),
                  [Strings.Update_Install, Strings.About_WhatsNew, Strings.Update_Later], 2, 0);
        var choice = await _dialog.Present();
        // Cleared once the dialog closes so the next Show builds a new one.
        _dialog = null;
        // Choice 0 is Install or Download and 1 is What's New; anything else, including Later,
        // does nothing.
        if (choice == 0) { if (update.Installer is null) ThisPC.Open(update.Download); else SelfUpdate.Shared.Install(update); }
        else if (choice == 1) ThisPC.Open(update.Notes);
    }

    /// <summary>Tray item: check now and say the answer out loud, whatever it is.</summary>
    public async void CheckFromMenu()
    {
        if (_menuCheck) return;
        _menuCheck = true;
        try
        {
            UpdateCheck check;
            try { check = await CheckAsync(false); }
            catch (Exception) { check = new(UpdateStatus.Error, null); }

            // An available update gets the update panel instead of a result box.
            if (check.Status == UpdateStatus.Available) { Show(); return; }

            var (title, text) = CheckResult(check.Status);
            _ = await new AlertDialog(title, text, [Strings.Dialog_OK], 0, 0).Present();
        }
        finally { _menuCheck = false; }
    }

    /// <summary>What a deliberate "Check for Updates" tells the user. Up-to-date and
    /// failed are two different answers: the first needs no action, the second needs theirs.
    /// Anything that isn't a definite yes says "couldn't."</summary>
    internal static (string Title, string Text) CheckResult(UpdateStatus status) => status switch
    {
        UpdateStatus.UpToDate => (Strings.Update_UpToDateTitle,
                                  string.Format(Strings.Update_UpToDateText, AppInfo.Version)),
        UpdateStatus.Offline => (Strings.Update_CheckFailedTitle, Strings.Update_ErrorOffline),
        _ => (Strings.Update_CheckFailedTitle, Strings.Update_ErrorServer),
    };

    /// <summary>Whether Windows says the user takes notices now (not presenting, not busy,
    /// not Do Not Disturb). If the state can't be read, notices are allowed.</summary>
    private static bool UserAcceptsNotices()
    {
        // A nonzero HRESULT or a failed native call allows notices, so an unreadable state never
        // blocks announcements.
        try { return SHQueryUserNotificationState(out var q) != 0 || q == AcceptsNotifications; }
        catch (Exception) { return true; }
    }
}
