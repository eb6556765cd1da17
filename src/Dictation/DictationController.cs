using System.Windows.Threading;
using ObreZa.Audio;
using ObreZa.Core;
using ObreZa.Foundation;
using ObreZa.Resources;
using ObreZa.Settings;

namespace ObreZa.Dictation;

/// <summary>
/// Joins the shortcut hook, the dictation session and the capsule. Everything here runs on the UI
/// thread: the hook's signals and the session's events are sent over to it.
/// </summary>
internal sealed class DictationController : IDisposable
{
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private readonly HotkeyTracker _tracker = new();
    private readonly HotkeyHook _hook;
    private readonly Pill _pill = new();
    /// <summary>One session at a time, from its start until it has finished typing.</summary>
    private DictationSession? _session;

    public DictationController()
    {
        ReadShortcuts();
        SettingsWindow.Changed += ReadShortcuts;
        // While a message is up, Escape is taken to dismiss it.
        _pill.MessageShown += shown => _tracker.EscapeDismisses = shown;
        _hook = new HotkeyHook(_tracker, signal => _ui.BeginInvoke(() => On(signal)));
    }

    public bool IsDictating => _session is { TranslateTo: null };
    public bool IsTranslating => _session is { TranslateTo: not null };

    /// <summary>The tray's start and stop items, which work as a toggle in either mode.</summary>
    public void ToggleFromMenu(bool translate) => On(translate ? HotkeySignal.ToggleTranslate : HotkeySignal.Toggle);

    private void ReadShortcuts()
    {
        var p = Preferences.Shared;
        var defaults = new HotkeyTracker();
        _tracker.Mode = p.Mode;
        _tracker.Hold = Hotkey.Parse(p.HoldKeys) ?? defaults.Hold;
        _tracker.Toggle = Hotkey.Parse(p.ToggleKeys) ?? defaults.Toggle;
        _tracker.TranslateHold = Hotkey.Parse(p.TranslateHoldKeys) ?? defaults.TranslateHold;
        _tracker.TranslateToggle = Hotkey.Parse(p.TranslateToggleKeys) ?? defaults.TranslateToggle;
    }

    private void On(HotkeySignal signal)
    {
        bool recording = _tracker.Recording;
        switch (signal)
        {
            case HotkeySignal.HoldBegan: Begin(false); break;
            // Completing the translate chord within a plain hold turns it into a translating one.
            case HotkeySignal.HoldTranslateBegan:
                if (recording && _session is { TranslateTo: null } plain) { _session = null; _tracker.Recording = false; plain.Cancel(); }
                Begin(true);
                break;
            case HotkeySignal.Toggle or HotkeySignal.ToggleTranslate when recording: Stop(); break;
            case HotkeySignal.Toggle: Begin(false); break;
            case HotkeySignal.ToggleTranslate: Begin(true); break;
            case HotkeySignal.Stop when recording: Stop(); break;
            case HotkeySignal.Abort or HotkeySignal.Escape when recording: _tracker.Recording = false; _session!.Cancel(); break;
            case HotkeySignal.Escape: _pill.Dismiss(); break;
        }
    }

    private void Stop()
    {
        _tracker.Recording = false;
        _session!.Stop();
    }

    private void Begin(bool translate)
    {
        // A session still typing finishes first; its text must not mix with the next one's.
        if (_session is not null) return;
        var p = Preferences.Shared;
        if (KeyStore.Key is not { } key)
        {
            _pill.ShowMessage(new OpenAIProblem(ProblemKind.NoKey).Message, null, () => SettingsWindow.ShowSingle(SettingsSection.OpenAI));
            return;
        }
        if (Microphone.Names().Count == 0) { _pill.ShowMessage(Strings.Capsule_NoMicrophone, null, null); return; }

        var target = translate ? Translation.Languages.FirstOrDefault(l => l.Code == p.TranslateTo) ?? Translation.Languages[0] : null;
        var session = new DictationSession(new Microphone(p.Microphone), new SendInputOutput(), OpenAI.ApiBase, key, target,
            new FileTranscription(p.DictationLanguage == "auto" ? null : p.DictationLanguage));
        session.Level += level => Later(session, () => _pill.SetLevel(level));
        session.Live += text => Later(session, () => { if (Preferences.Shared.ShowWords) _pill.SetLive(text); });
        session.Translated += text => Later(session, () => _pill.SetTranslation(text));
        session.Finishing += () => Later(session, _pill.ShowFinishing);
        session.Finished += result => Later(session, () => Finished(result));
        try { session.Start(); }
        catch (Exception)
        {
            _pill.ShowMessage(Strings.Capsule_MicrophoneFailed_windows, null, null);
            return;
        }
        _session = session;
        _tracker.Recording = true;
        _pill.ShowListening(target is null ? null : SettingsWindow.TargetName(target));
    }

    /// <summary>On the UI thread, and only while the session is still the current one: a plain
    /// hold replaced by a translating one may still speak.</summary>
    private void Later(DictationSession session, Action action) =>
        _ui.BeginInvoke(() => { if (ReferenceEquals(session, _session)) action(); });

    private void Finished(SessionResult result)
    {
        _session = null;
        _tracker.Recording = false;
        switch (result.Outcome)
        {
            case Outcome.Done: _pill.Done(); break;
            case Outcome.Cancelled: _pill.Dismiss(); break;
            default:
                var message = result.Problem?.Message
                    ?? (result.Typing == TypeResult.WindowChanged ? Strings.Capsule_WindowChanged : Strings.Capsule_CantType_windows);
                _pill.ShowMessage(message, result.Text.Length > 0 ? result.Text : null, null);
                break;
        }
    }

    public void Dispose() => _hook.Dispose();
}
