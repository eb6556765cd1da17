/*
 * Holds the user's settings in one lazily loaded shared instance persisted as settings.json in the
 * app's settings folder. Every property setter goes through Set, which ignores equal values,
 * rewrites the whole file, then raises PropertyChanged. Load runs System.Text.Json over the file.
 * The deserializer fills the object through those same setters, so s_loading holds off saving
 * meanwhile. Reload swaps in a fresh instance; code still holding the old one keeps the old
 * object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObreZa.Core;
using ObreZa.Direct;

namespace ObreZa.Foundation;

/// <summary>The user's own choices.</summary>
public sealed class Preferences : INotifyPropertyChanged
{
    /// <summary>
    /// Null until Shared is first read or Reload runs.
    /// </summary>
    static Preferences? s_shared;

    public static Preferences Shared => s_shared ??= Load();
    internal static void Reload() => s_shared = Load();

    public event PropertyChangedEventHandler? PropertyChanged;

    HotkeyMode _mode;
    string _holdKeys = Hotkey.DefaultHold;
    string _toggleKeys = Hotkey.DefaultToggle;
    string _microphone = "";
    string _translateHoldKeys = "Ctrl+Win+Shift";
    string _translateToggleKeys = "Ctrl+Win+Shift+Space";
    string _translateTo = AppLanguage.DefaultTranslateTarget();
    string _dictationLanguage = "auto";
    bool _showWords = false;
    string _language = "";
    bool _checkForUpdates = true;
    bool _reviewSent;
    StoredUpdate? _availableUpdate;
    string? _announcedUpdate;
    bool _countInstallation = true;
    string? _installId;
    string? _lastInstallCount;
    UpdateAlert? _criticalUpdateAlert;
    DateTimeOffset? _lastUpdateCheck;
    ReviewDraft? _reviewDraft;
    /// <summary>
    /// Static because the deserializer creates its own instance, whose setters must see the flag.
    /// </summary>
    static bool s_loading;

    public HotkeyMode Mode { get => _mode; set => Set(ref _mode, value); }
    public string HoldKeys { get => _holdKeys; set => Set(ref _holdKeys, value); }
    public string ToggleKeys { get => _toggleKeys; set => Set(ref _toggleKeys, value); }
    public string TranslateHoldKeys { get => _translateHoldKeys; set => Set(ref _translateHoldKeys, value); }
    public string TranslateToggleKeys { get => _translateToggleKeys; set => Set(ref _translateToggleKeys, value); }
    public string TranslateTo { get => _translateTo; set => Set(ref _translateTo, value); }
    /// <summary>
    /// Blank or whitespace input is stored as "auto", so assigning "" stores "auto".
    /// </summary>
    public string DictationLanguage { get => _dictationLanguage; set => Set(ref _dictationLanguage, string.IsNullOrWhiteSpace(value) ? "auto" : value); }
    public bool ShowWords { get => _showWords; set => Set(ref _showWords, value); }

    /// <summary>Friendly name of the capture device to use; empty means the system default.</summary>
    public string Microphone { get => _microphone; set => Set(ref _microphone, value ?? ""); }

    /// <summary>Which UI language — a culture name, or "" for the system language.</summary>
    public string Language { get => _language; set => Set(ref _language, value); }

    /// <summary>Master switch for background update checks.</summary>
    public bool CheckForUpdates { get => _checkForUpdates; set => Set(ref _checkForUpdates, value); }

    /// <summary>What the last check found; null when there is nothing newer.</summary>
    public StoredUpdate? AvailableUpdate { get => _availableUpdate; set => Set(ref _availableUpdate, value); }

    /// <summary>Whether a review has been sent.</summary>
    public bool ReviewSent { get => _reviewSent; set => Set(ref _reviewSent, value); }

    /// <summary>The update version the user was already told about.</summary>
    public string? AnnouncedUpdate { get => _announcedUpdate; set => Set(ref _announcedUpdate, value); }

    /// <summary>Whether this installation may be counted.</summary>
    public bool CountInstallation { get => _countInstallation; set => Set(ref _countInstallation, value); }

    public string? InstallId { get => _installId; set => Set(ref _installId, value); }
    public string? LastInstallCount { get => _lastInstallCount; set => Set(ref _lastInstallCount, value); }

    public UpdateAlert? CriticalUpdateAlert { get => _criticalUpdateAlert; set => Set(ref _criticalUpdateAlert, value); }

    public DateTimeOffset? LastUpdateCheck { get => _lastUpdateCheck; set => Set(ref _lastUpdateCheck, value); }

    /// <summary>Unfinished review, kept between launches.</summary>
    public ReviewDraft? ReviewDraft { get => _reviewDraft; set => Set(ref _reviewDraft, value); }

    public static string Folder => AppInfo.SettingsFolder;
    internal static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// Enums such as Mode are written by member name rather than number, and the file is indented.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// A missing file, or JSON that deserializes to null, falls through to defaults. Any exception
    /// copies the file to settings.damaged.json, replacing an earlier copy, then also returns
    /// defaults.
    /// </summary>
    static Preferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                s_loading = true;
                try
                {
                    if (JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath), Json) is { } p)
                        return p;
                }
                finally { s_loading = false; }
            }
        }
        catch
        {
            // A damaged file is a lesser evil than a crash at startup.
            try { File.Copy(FilePath, Path.Combine(Folder, "settings.damaged.json"), true); } catch { }
        }
        // Building defaults runs no setter, so nothing is written until a property first changes.
        return new Preferences();
    }

    /// <summary>
    /// Writing to a .tmp file and then moving it over the real one means a failure mid-write leaves
    /// the previous settings file whole. Errors are swallowed, so an unsaved change lives only in
    /// memory.
    /// </summary>
    void Save()
    {
        if (s_loading) return;   // the deserializer is inside the property setters

        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, FilePath, true);
        }
        catch
        {
            // Settings are a convenience; losing them never stops the app.
        }
    }

    /// <summary>
    /// StoredUpdate and UpdateAlert are records and compare by value, so assigning an equal record
    /// neither saves nor notifies. CallerMemberName supplies the property's name for the event.
    /// </summary>
    void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // Saving before notifying means handlers run after the write has been attempted.
        Save();
        PropertyChanged?.Invoke(this, new(name));
    }
}
