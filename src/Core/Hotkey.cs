namespace ObreZa.Core;

/// <summary>
/// One chord. <c>Key == 0</c> makes it modifiers-only.
/// </summary>
public sealed record Hotkey(KeyModifiers Modifiers, uint Key)
{
    /// <summary>
    /// Both defaults must pass Parse, because HotkeyTracker dereferences the result with the
    /// null-forgiving operator.
    /// </summary>
    public const string DefaultHold = "Ctrl+Win";
    public const string DefaultToggle = "Ctrl+Win+Space";

    /// <summary>
    /// "Ctrl+Win+Space" parses as Ctrl|Win with key 0x20. An empty part such as "Ctrl++A", an
    /// unknown name or a second non-modifier key gives null, and a repeated modifier is merged.
    /// Names are case-insensitive and spaces around parts are ignored.
    /// </summary>
    public static Hotkey? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var modifiers = KeyModifiers.None;
        uint key = 0;
        foreach (string part in text.Split('+'))
        {
            var trimmed = part.Trim();
            if (trimmed.Length == 0) return null;
            if (ModifierOf(trimmed) is { } flag) { modifiers |= flag; continue; }
            // A chord has at most one non-modifier key, and a second one rejects the whole text.
            if (key != 0 || KeyOf(trimmed) is not { } vk) return null;
            key = vk;
        }
        // Unmodified typing keys (letters, digits, Space) refuse themselves: reserving them would swallow every
        // keystroke app-wide. F1–F24 stand alone, which no application wants as text.
        bool function = key is >= 0x70 and <= 0x87;
        // A bare "Ctrl" passes with Key 0, and a bare "F5" passes too. A bare "A" or "Space" gives
        // null.
        return modifiers == KeyModifiers.None && !function ? null : new(modifiers, key);
    }

    /// <summary>
    /// Modifiers always come out in the order Ctrl, Alt, Shift, Win, so "Win+Ctrl" is written back
    /// as "Ctrl+Win". Every name KeyOf knows parses back, but the "Key{n}" fallback does not.
    /// </summary>
    public override string ToString() => string.Join("+", Parts());

    /// <summary>Key names through <see cref="KeyNames"/> where it has one, joined with spaces for display.</summary>
    public string Display => string.Join(" + ", Parts().Select(part => KeyNames?.Invoke("Key_" + part) is { Length: > 0 } name ? name : part));
    /// <summary>
    /// A null delegate or an empty result keeps the raw part. Lookups use "Key_" plus the part,
    /// such as "Key_Ctrl" or "Key_F5".
    /// </summary>
    public static Func<string, string?>? KeyNames { get; set; }
    /// <summary>
    /// These are the same names as Display, joined without spaces.
    /// </summary>
    public string Gesture => string.Join("+", Parts().Select(part => KeyNames?.Invoke("Key_" + part) is { Length: > 0 } name ? name : part));

    private IEnumerable<string> Parts()
    {
        if (Modifiers.HasFlag(KeyModifiers.Ctrl)) yield return "Ctrl";
        if (Modifiers.HasFlag(KeyModifiers.Alt)) yield return "Alt";
        if (Modifiers.HasFlag(KeyModifiers.Shift)) yield return "Shift";
        if (Modifiers.HasFlag(KeyModifiers.Win)) yield return "Win";
        if (Key != 0) yield return NameOf(Key);
    }

    private static KeyModifiers? ModifierOf(string part) => part.ToLowerInvariant() switch
    {
        "ctrl" or "control" => KeyModifiers.Ctrl,
        "alt" => KeyModifiers.Alt,
        "shift" => KeyModifiers.Shift,
        "win" or "windows" => KeyModifiers.Win,
        _ => null,
    };

    private static uint? KeyOf(string part)
    {
        string lower = part.ToLowerInvariant();
        switch (lower)
        {
            case "space": return 0x20;
            case "insert": return 0x2D;
            case "pause": return 0x13;
            case "scrolllock": return 0x91;
        }
        // Letter VK codes equal the uppercase ASCII code, so "a" becomes 0x41.
        if (lower.Length == 1 && lower[0] is >= 'a' and <= 'z') return char.ToUpperInvariant(lower[0]);
        // Digit VK codes equal the ASCII code, so "7" becomes 0x37.
        if (lower.Length == 1 && lower[0] is >= '0' and <= '9') return lower[0];
        // "f12" becomes 0x70 + 11 = 0x7B. "f0" and "f25" fall through to null.
        if (lower.Length is 2 or 3 && lower[0] == 'f' && int.TryParse(lower[1..], out int n) && n is >= 1 and <= 24) return (uint)(0x70 + n - 1);
        return null;
    }

    public static string NameOf(uint vk) => vk switch
    {
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        0x20 => "Space",
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",
        0x2D => "Insert",
        0x13 => "Pause",
        0x91 => "ScrollLock",
        _ => $"Key{vk}",
    };

    /// <summary>Which modifier a key press contributes while held.</summary>
    public static KeyModifiers ModifierOfKey(uint vk) =>
        vk is 0x10 or 0xA0 or 0xA1 ? KeyModifiers.Shift
        : vk is 0x11 or 0xA2 or 0xA3 ? KeyModifiers.Ctrl
        : vk is 0x12 or 0xA4 or 0xA5 ? KeyModifiers.Alt
        : vk is 0x5B or 0x5C ? KeyModifiers.Win
        : KeyModifiers.None;
}

/// <summary>What the tracker made of a key event.</summary>
public enum HotkeySignal
{
    None,
    /// <summary>A hold chord matched; dictation starts now.</summary>
    HoldBegan,
    /// <summary>A translate hold chord matched; translated dictation starts now.</summary>
    HoldTranslateBegan,
    /// <summary>A key of the held chord was released: finish.</summary>
    Stop,
    /// <summary>Another key pressed within 500 ms of a hold start: discard quietly.</summary>
    Abort,
    Toggle,
    ToggleTranslate,
    Escape,
}

/// <summary>
/// Turns raw key events into hold and toggle signals for four configurable chords, and says which key events
/// the hook should swallow.
/// </summary>
/// <remarks>
/// <para><b>Hold.</b> A hold begins when its chord matches and stops when any key of the chord is released.</para>
/// <para><b>Toggle.</b> A toggle fires once on the key-down of its chord.</para>
/// <para><b>500 ms abort.</b> Any other key pressed within 500 ms of a hold start aborts it, so a shortcut that
/// merely shares the chord's modifiers does not start a dictation.</para>
/// <para><b>Swallowing.</b> A chord's own key is eaten on press and on release, so the paired key-up cannot
/// leak into the focused application.</para>
/// </remarks>
public sealed class HotkeyTracker
{
    public const uint Escape = 0x1B;

    /// <summary>Push-to-talk chord.</summary>
    public Hotkey Hold { get; set; } = Hotkey.Parse(Hotkey.DefaultHold)!;
    public Hotkey Toggle { get; set; } = Hotkey.Parse(Hotkey.DefaultToggle)!;
    /// <summary>Optional push-to-talk chord for the translated insert.</summary>
    public Hotkey? TranslateHold { get; set; } = Hotkey.Parse("Ctrl+Win+Shift");
    public Hotkey? TranslateToggle { get; set; } = Hotkey.Parse("Ctrl+Win+Shift+Space");

    public HotkeyMode Mode { get; set; } = HotkeyMode.Hold;
    /// <summary>While dictating, Escape is swallowed and signalled.</summary>
    public bool Recording { get; set; }
    /// <summary>Also swallow and signal Escape while something else is on screen to dismiss.</summary>
    public bool EscapeDismisses { get; set; }
    /// <summary>Physical down-state, used in Feed to drop keys whose release was never seen.</summary>
    public Func<uint, bool>? StillDown { get; set; }

    /// <summary>
    /// These are the keys held as far as seen events tell. Modifiers is derived from this set, and
    /// both generic and left/right VK codes count.
    /// </summary>
    private readonly HashSet<uint> _down = [];
    /// <summary>
    /// These are the keys whose press was swallowed. Their auto-repeats and their release are
    /// swallowed too, and Up removes the entry.
    /// </summary>
    private readonly HashSet<uint> _swallowUp = [];
    private bool _holding;
    private bool _translating;
    /// <summary>
    /// This is in the caller's millisecond clock. With the default timeMs of 0, every key during a
    /// hold counts as sooner than 500 ms.
    /// </summary>
    private long _holdStart;
    private const long AbortWindowMs = 500;

    public KeyModifiers Modifiers
    {
        get { var m = KeyModifiers.None; foreach (var vk in _down) m |= Hotkey.ModifierOfKey(vk); return m; }
    }

    /// <summary>True while a Win key is held.</summary>
    public bool WinDown => Modifiers.HasFlag(KeyModifiers.Win);

    /// <summary>Feed one WM_KEYDOWN or WM_KEYUP; the caller swallows the message entirely when
    /// <c>swallow</c> is true (return 1 from the hook). Swallowing a press also swallows its release.</summary>
    public (HotkeySignal Signal, bool Swallow) Feed(uint vk, bool down, long timeMs = 0)
    {
        if (!down) return Up(vk);

        // Keys we never saw go up (an in-process LL hook starts with whatever is physically held at install) must
        // not count as held, or the first real chord is judged against a ghost.
        if (StillDown is { } still) _down.RemoveWhere(k => k != vk && !still(k));
        // Add fails for a key that is already down, which is how an auto-repeat key-down is
        // recognised.
        bool repeat = !_down.Add(vk);
        if (_swallowUp.Contains(vk)) return (HotkeySignal.None, true);   // auto-repeat of a key we already swallowed and acted on

        // Escape is taken only while dictating or while something is on screen to dismiss; otherwise it passes through.
        if (vk == Escape && (Recording || EscapeDismisses))
        {
            // Clearing the hold means the later release of a chord key gives no Stop after Escape.
            _holding = false; _swallowUp.Add(vk); return (HotkeySignal.Escape, true);
        }

        // Repeats never fire chords.
        if (repeat) return (HotkeySignal.None, false);

        if (Mode == HotkeyMode.Hold)
        {
            if (_holding)
            {
                // Another press of a key of the chord is fine, as is any key once the hold is past 500 ms; any
                // other key sooner aborts (the signal tells the caller to cancel the start).
                if (PartOf(Held, vk) || timeMs - _holdStart > AbortWindowMs) return (HotkeySignal.None, false);
                if (!_translating && Matches(TranslateHold, vk))   // completing the translate chord upgrades the hold in place
                    return Begin(vk, timeMs, translate: true);
                _holding = false;   // a different key arrived: this release should not stop
                return (HotkeySignal.Abort, false);
            }
            // The translate chord is tried first, so it wins if both chords are set the same.
            if (Matches(TranslateHold, vk)) return Begin(vk, timeMs, translate: true);
            if (Matches(Hold, vk)) return Begin(vk, timeMs, translate: false);
            return (HotkeySignal.None, false);
        }

        if ((TranslateToggle is not null && Matches(TranslateToggle, vk)) || Matches(Toggle, vk))
        {
            bool translate = TranslateToggle is not null && Matches(TranslateToggle, vk);
            var chord = translate ? TranslateToggle! : Toggle;
            // A modifiers-only toggle swallows nothing, so its modifier presses still reach the
            // focused application.
            bool swallow = chord.Key != 0 && vk == chord.Key;
            if (swallow) _swallowUp.Add(vk);   // its release is eaten too
            return (translate ? HotkeySignal.ToggleTranslate : HotkeySignal.Toggle, swallow);
        }
        return (HotkeySignal.None, false);
    }

    /// <summary>
    /// TranslateHold is non-null whenever _translating is set, because Begin receives translate
    /// only after Matches succeeds on a non-null TranslateHold.
    /// </summary>
    private Hotkey Held => _translating ? TranslateHold! : Hold;

    private (HotkeySignal Signal, bool Swallow) Begin(uint vk, long timeMs, bool translate)
    {
        _holding = true;
        _translating = translate;
        _holdStart = timeMs;
        bool swallow = Held.Key != 0 && vk == Held.Key;
        if (swallow) _swallowUp.Add(vk);
        return ((translate ? HotkeySignal.HoldTranslateBegan : HotkeySignal.HoldBegan), swallow);
    }

    private (HotkeySignal Signal, bool Swallow) Up(uint vk)
    {
        _down.Remove(vk);
        // The release is swallowed exactly when its press was, in either mode.
        bool swallow = _swallowUp.Remove(vk);
        // Releases end only holds. In toggle mode a release never signals.
        if (Mode == HotkeyMode.Hold && _holding && PartOf(Held, vk))
        {
            _holding = false;
            return (HotkeySignal.Stop, swallow);
        }
        return (HotkeySignal.None, swallow);
    }

    /// <summary>Key-down matching: exactly the chord's modifiers held, and its key pressed when it has one.</summary>
    private bool Matches(Hotkey? hotkey, uint vk)
    {
        // The modifiers must be equal, so with Ctrl+Shift+Win held a Ctrl+Win chord does not
        // match.
        if (hotkey is null || Modifiers != hotkey.Modifiers) return false;
        if (hotkey.Key != 0) return vk == hotkey.Key;
        // Modifiers-only is a press-and-release chord, not a do-nothing one: it matches as presses of its
        // own keys while everything already down is one of them (the default hold chord is Ctrl+Win, so two
        // separate presses arrive here as Ctrl then Win).
        return Hotkey.ModifierOfKey(vk) != KeyModifiers.None && _down.All(k => Hotkey.ModifierOfKey(k) != KeyModifiers.None);
    }

    /// <summary>True when the chord contains this key (so its release ends the hold).</summary>
    private static bool PartOf(Hotkey? hotkey, uint vk) => hotkey is not null &&
        (vk == hotkey.Key || Hotkey.ModifierOfKey(vk) is var modifier && modifier != KeyModifiers.None && hotkey.Modifiers.HasFlag(modifier));   // Ctrl released must end a Ctrl+Win hold; losing ANY chord member ends it
}
