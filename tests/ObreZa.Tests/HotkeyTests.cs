/*
 * Tests Hotkey, which parses chord text like "Ctrl+Win+Space" into modifiers plus one key code and
 * formats it back, and HotkeyTracker. HotkeyTracker is fed key events one by one (virtual-key
 * code, down or up, optional milliseconds) and returns a signal plus whether to swallow the key.
 * In hold mode the chord starts a hold and releasing any of its keys stops it. Another key within
 * 500 ms aborts the hold, and Shift within that window turns it into a translate hold. Toggle mode
 * fires on a key pressed with the chord. Escape is taken only while recording or dismissing.
 */
using ObreZa.Core;
using Xunit;

namespace ObreZa.Tests;

public class HotkeyTests
{
    /// <summary>
    /// Names ignore case and surrounding spaces, Ctrl and Control are the same modifier, and a
    /// chord of modifiers only has key 0; keys are given as Windows virtual-key codes.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Win+Space", KeyModifiers.Ctrl | KeyModifiers.Win, 0x20u)]
    [InlineData(" ctrl + WIN ", KeyModifiers.Ctrl | KeyModifiers.Win, 0u)]
    [InlineData("Ctrl+Control+A", KeyModifiers.Ctrl, 0x41u)]
    [InlineData("F12", KeyModifiers.None, 0x7Bu)]
    [InlineData("Alt+7", KeyModifiers.Alt, 0x37u)]
    public void Parse_reads_chords(string text, KeyModifiers modifiers, uint key) =>
        Assert.Equal(new Hotkey(modifiers, key), Hotkey.Parse(text));

    /// <summary>
    /// Refused: an empty part, an unknown name, two non-modifier keys, a letter or Space with no
    /// modifier, and a function key past F24. F12 on its own is accepted.
    /// </summary>
    [Theory]
    [InlineData("Ctrl++A")]
    [InlineData("Ctrl+Banana")]
    [InlineData("Ctrl+A+B")]
    [InlineData("A")]
    [InlineData("Space")]
    [InlineData("Ctrl+F25")]
    [InlineData("")]
    public void Parse_refuses_what_is_not_a_chord(string text) => Assert.Null(Hotkey.Parse(text));

    [Fact]
    public void ToString_orders_modifiers_and_only_known_names_parse_back()
    {
        // ToString always orders modifiers Ctrl, Alt, Shift, Win, whatever order the text had.
        Assert.Equal("Ctrl+Alt+Shift+Win+F5", Hotkey.Parse("Win+Shift+F5+Alt+Ctrl")!.ToString());
        var unknown = new Hotkey(KeyModifiers.Ctrl, 0x99);
        // 0x99 is 153, which has no name, so it prints as Key153 and that text does not parse
        // back.
        Assert.Equal("Ctrl+Key153", unknown.ToString());
        Assert.Null(Hotkey.Parse(unknown.ToString()));
    }
}

public class HotkeyTrackerTests
{
    /// <summary>
    /// Virtual-key codes of the left Ctrl, left Win and left Shift keys, Space and A.
    /// </summary>
    const uint Ctrl = 0xA2, Win = 0x5B, Shift = 0xA0, Space = 0x20, A = 0x41;

    [Fact]
    public void Hold_begins_on_the_chord_and_stops_when_a_key_of_it_goes_up()
    {
        var tracker = new HotkeyTracker();
        // The default chord is Ctrl+Win, so the hold begins on the second key down; no key is
        // swallowed in hold mode.
        Assert.Equal((HotkeySignal.None, false), tracker.Feed(Ctrl, true, 1000));
        Assert.Equal((HotkeySignal.HoldBegan, false), tracker.Feed(Win, true, 1010));
        Assert.Equal((HotkeySignal.None, false), tracker.Feed(Win, true, 1020));   // auto-repeat
        Assert.Equal((HotkeySignal.Stop, false), tracker.Feed(Ctrl, false, 3000));
        Assert.Equal((HotkeySignal.None, false), tracker.Feed(Win, false, 3010));
    }

    [Fact]
    public void Another_key_within_500_ms_aborts_and_later_it_does_not()
    {
        var tracker = new HotkeyTracker();
        tracker.Feed(Ctrl, true, 1000);
        tracker.Feed(Win, true, 1000);
        // A arrives 200 ms after the hold began, inside the 500 ms window, so the hold is aborted.
        Assert.Equal((HotkeySignal.Abort, false), tracker.Feed(A, true, 1200));
        Assert.Equal((HotkeySignal.None, false), tracker.Feed(Ctrl, false, 1300));   // the aborted hold gives no Stop

        // Releases A and Win so that no key is left held before the second round.
        foreach (var key in new[] { A, Win }) tracker.Feed(key, false, 1300);
        tracker.Feed(Ctrl, true, 2000);
        Assert.Equal(HotkeySignal.HoldBegan, tracker.Feed(Win, true, 2000).Signal);
        // A arrives 600 ms after the hold began, past the window, so the hold continues untouched.
        Assert.Equal((HotkeySignal.None, false), tracker.Feed(A, true, 2600));
    }

    [Fact]
    public void Shift_within_the_window_upgrades_the_hold_to_translate()
    {
        var tracker = new HotkeyTracker();
        tracker.Feed(Ctrl, true, 0);
        tracker.Feed(Win, true, 0);
        Assert.Equal(HotkeySignal.HoldTranslateBegan, tracker.Feed(Shift, true, 100).Signal);
        // Shift has become part of the chord, so releasing it stops the hold.
        Assert.Equal(HotkeySignal.Stop, tracker.Feed(Shift, false, 900).Signal);
    }

    [Fact]
    public void Toggle_chords_fire_on_key_down_and_swallow_their_key_and_its_release()
    {
        // Without timestamps Feed uses its default time, which toggle mode has no need for.
        var tracker = new HotkeyTracker { Mode = HotkeyMode.Toggle };
        tracker.Feed(Ctrl, true);
        tracker.Feed(Win, true);
        Assert.Equal((HotkeySignal.Toggle, true), tracker.Feed(Space, true));
        Assert.Equal((HotkeySignal.None, true), tracker.Feed(Space, true));   // its auto-repeat
        Assert.Equal((HotkeySignal.None, true), tracker.Feed(Space, false));
        Assert.Equal((HotkeySignal.None, false), tracker.Feed(Ctrl, false));   // releases never signal in toggle mode
        // Win has never been released, so Ctrl+Win+Shift is held when Space comes, giving the
        // translate variant.
        tracker.Feed(Ctrl, true);
        tracker.Feed(Shift, true);
        Assert.Equal((HotkeySignal.ToggleTranslate, true), tracker.Feed(Space, true));
    }

    [Fact]
    public void Escape_is_taken_only_while_recording_or_dismissing()
    {
        var tracker = new HotkeyTracker();
        // Idle, Escape passes through to other programs unswallowed.
        Assert.Equal((HotkeySignal.None, false), tracker.Feed(HotkeyTracker.Escape, true));
        tracker.Feed(HotkeyTracker.Escape, false);

        tracker.Feed(Ctrl, true);
        tracker.Feed(Win, true);
        tracker.Recording = true;
        // While recording, Escape is signalled and swallowed, its release is swallowed too, and
        // the hold ends without a Stop.
        Assert.Equal((HotkeySignal.Escape, true), tracker.Feed(HotkeyTracker.Escape, true, 1000));
        Assert.Equal((HotkeySignal.None, true), tracker.Feed(HotkeyTracker.Escape, false, 1010));
        Assert.Equal((HotkeySignal.None, false), tracker.Feed(Ctrl, false, 1020));   // no Stop after Escape

        tracker.Recording = false;
        tracker.EscapeDismisses = true;
        Assert.Equal((HotkeySignal.Escape, true), tracker.Feed(HotkeyTracker.Escape, true));
    }

    [Fact]
    public void Keys_whose_release_was_never_seen_are_dropped()
    {
        var held = new HashSet<uint>();
        // The tracker asks StillDown whether the keys it thinks are held really are; Shift is
        // missing from the set, so it is forgotten and a plain hold begins.
        var tracker = new HotkeyTracker { StillDown = held.Contains };
        tracker.Feed(Shift, true);   // released while the hook wasn't looking
        held.Add(Ctrl);
        tracker.Feed(Ctrl, true);
        held.Add(Win);
        Assert.Equal(HotkeySignal.HoldBegan, tracker.Feed(Win, true).Signal);
    }
}
