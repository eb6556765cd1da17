namespace ObreZa.Audio;

/// <summary>Finds the pauses in speech, where the stream is committed, from the loudness of
/// 24 kHz 16-bit mono chunks.</summary>
public sealed class VoiceActivity
{
    /// <summary>About −40 dBFS: above the hiss of a quiet room, below a soft voice at arm's length.</summary>
    private const double SpeechRms = 0.01;

    /// <summary>Half a second of quiet, in bytes: longer than the gaps between words, short enough
    /// that the live words keep coming.</summary>
    private const int PauseBytes = 24_000 * 2 / 2;

    private bool _speaking;
    private int _quiet;

    /// <summary>The last chunk's loudness, 0..1 on a decibel scale from −60 dBFS to full.</summary>
    public double Level { get; private set; }

    /// <returns>True once per pause, when speech has been followed by half a second of quiet.</returns>
    public bool Feed(byte[] chunk)
    {
        double sum = 0;
        var samples = chunk.Length / 2;
        for (var i = 0; i < samples; i++)
        {
            var s = BitConverter.ToInt16(chunk, i * 2) / 32768.0;
            sum += s * s;
        }
        var rms = samples == 0 ? 0 : Math.Sqrt(sum / samples);
        Level = Math.Clamp(1 + 20 * Math.Log10(Math.Max(rms, 1e-6)) / 60, 0, 1);

        if (rms >= SpeechRms) { _speaking = true; _quiet = 0; return false; }
        // Quiet before any speech is no pause: there is nothing to commit.
        if (!_speaking || (_quiet += chunk.Length) < PauseBytes) return false;
        _speaking = false;
        _quiet = 0;
        return true;
    }
}
