namespace ObreZa.Core;

/// <summary>The modifiers of a chord; None is what a key-only chord has.</summary>
[Flags]
public enum KeyModifiers { None = 0, Ctrl = 1, Alt = 2, Shift = 4, Win = 8 }

/// <summary>
/// Hold is zero, so a new Preferences starts in hold-to-talk.
/// </summary>
public enum HotkeyMode { Hold, Toggle }
