// The dictation indicator's state machine, wave and fade, held apart from the
// window so what is reviewed is the behaviour, not a rectangle's opacity. The
// window only looks at what this decided, and minimal motion is this file's
// business, not the view's.
namespace ObreZa.Dictation;

/// What the indicator is showing this moment.
internal sealed class CapsuleModel
{
    /// <summary>
    /// Shape needs exactly Bars entries.
    /// </summary>
    public const int Bars = 9;
    public const double MinBar = 3, MaxBar = 22;
    public const double BarWidth = 3, BarGap = 3;

    /// How long Done stays on screen before the capsule goes.
    public const double DoneFade = 0.2;

    /// How long a cancelled recording takes to clear away.
    public const double CancelFade = 0.1;

    /// The catch-up time constant: each step closes 1 - e^(-dt/EaseTime) of what is left.
    public const double EaseTime = 0.07;

    /// Each bar's share of the full height, tallest in the middle.
    private static readonly double[] Shape = [0.45, 0.65, 0.85, 1, 0.9, 1, 0.85, 0.65, 0.45];

    public CapsuleModel()
    {
        // Bars start at rest height.
        Array.Fill(_heights, MinBar);
    }

    public CapsuleState State { get; private set; }

    /// No breathing, flicker or wave.
    public bool ReducedMotion { get; set; }

    /// The target level.
    public double Level { get; private set; }

    private double _eased;

    private readonly double[] _heights = new double[Bars];
    public IReadOnlyList<double> Heights => _heights;

    /// The capsule's own opacity -- what the fade has left of it.
    public double Opacity { get; private set; }

    /// Whether a fade is running, which the window reschedules on.
    public bool Fading => _fadeLength > 0;
    private double _fadeLeft, _fadeLength;

    /// How much bigger the capsule is drawn right now; always 1 under reduced motion.
    public double Pulse => ReducedMotion ? 1 : 1 + 0.12 * _eased;

    /// Under reduced motion the level shows as how many bars are lit, brighter for louder.
    public int Lit => (int)Math.Round(Math.Clamp(Level, 0, 1) * Bars);

    /// How brightly each bar is lit right now.
    public double BarOpacity(int bar)
    {
        if (ReducedMotion)
            return State == CapsuleState.Listening && bar < Lit ? 1 : 0.35;
        return State == CapsuleState.Finishing ? 0.7 : 1;
    }

    /// A fresh recording: listening, level zero, bars at rest.
    public void Listen()
    {
        State = CapsuleState.Listening;
        Level = _eased = 0;
        Array.Fill(_heights, MinBar);
        StopFade();
        Settle();
    }

    /// The microphone's level, clamped to 0..1.
    public void SetLevel(double level)
    {
        Level = Math.Clamp(level, 0, 1);
        // Under reduced motion the bars jump straight to their targets, with no ticks needed.
        if (ReducedMotion) Settle();
    }

    /// Recording released: hold at idle level and let drain.
    public void Finish()
    {
        // Only a recording that is listening can move to Finishing.
        if (State != CapsuleState.Listening) return;
        State = CapsuleState.Finishing;
        Level = 0;
        if (ReducedMotion) Settle();
    }

    /// Done: the capsule fades out over DoneFade; under reduced motion it goes at once.
    public void Done()
    {
        // Done has no effect from Message or Hidden.
        if (State is CapsuleState.Finishing or CapsuleState.Listening) Hide(DoneFade);
    }

    /// The faded exit: a cancelled recording clears away over CancelFade.
    public void Cancel()
    {
        if (State != CapsuleState.Hidden) Hide(CancelFade);
    }

    /// The overlay says something for a moment: the wave yields.
    public void ShowMessage()
    {
        // StopFade runs after the state change, so it restores Opacity to 1 and cancels any fade
        // in progress.
        State = CapsuleState.Message;
        StopFade();
        Settle();
    }

    /// One frame: the clock, and wall seconds since the last one. Ease toward the
    /// target rather than applying it. Exponential, so it does not depend on how
    /// often the window asks.
    public void Tick(double time, double elapsed)
    {
        if (_fadeLength > 0)
        {
            _fadeLeft -= elapsed;
            // The fade is linear. With DoneFade at 0.2, a 0.05 s frame leaves opacity at 0.75.
            Opacity = Math.Max(0, _fadeLeft / _fadeLength);
            // State is set after StopFade, which would otherwise leave Opacity at 1.
            if (_fadeLeft <= 0) { StopFade(); State = CapsuleState.Hidden; Opacity = 0; }
        }
        // The breathing amount, like the heights, eases.
        double blend = ReducedMotion ? 1 : 1 - Math.Exp(-Math.Max(elapsed, 0) / EaseTime);
        _eased += (Level - _eased) * blend;
        for (int i = 0; i < Bars; i++)
            _heights[i] += (Target(i, time) - _heights[i]) * blend;
    }

    /// Each bar's own target height, computed where the state is rather than read off the UI.
    private double Target(int i, double time)
    {
        if (ReducedMotion)
            return MinBar + (MaxBar - MinBar) * 0.55 * Shape[i];
        return State switch
        {
            // Multiply the level by the shape, a gain and an alternating sine, then clamp.
            CapsuleState.Listening => MinBar + (MaxBar - MinBar) * Math.Clamp(
                Level * 1.35 * Shape[i]
                * (0.7 + 0.3 * Math.Sin(time * 9 + i * 1.4)), 0, 1),
            // The releasing hold: a slower figure near idle level, so the line visibly
            // quiets before Done settles it rather than freezing.
            CapsuleState.Finishing => MinBar + 3 * (0.5 + 0.5 * Math.Sin(time * 7 - i * 0.8)),
            _ => MinBar,
        };
    }

    /// Starts a fade of `fade` seconds; under reduced motion the capsule hides at once.
    private void Hide(double fade)
    {
        // Reduced motion skips the fade and hides at once.
        if (ReducedMotion) { StopFade(); State = CapsuleState.Hidden; Opacity = 0; return; }
        _fadeLength = _fadeLeft = fade;
    }

    private void StopFade()
    {
        _fadeLength = _fadeLeft = 0;
        // Reads the state at call time. Callers that set Hidden afterwards must set Opacity
        // themselves.
        Opacity = State == CapsuleState.Hidden ? 0 : 1;
    }

    /// The non-animated states: settled to the line, its meter where the level is.
    private void Settle()
    {
        // A hidden capsule stays invisible.
        if (State != CapsuleState.Hidden) Opacity = 1;
        for (int i = 0; i < Bars; i++) _heights[i] = Target(i, 0);
        // Pulse matches the level at once instead of easing toward it.
        _eased = Level;
    }
}
