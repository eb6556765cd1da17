/*
 * Tests the audio and text pipeline: VoiceActivity detects a pause after speech in 24 kHz 16-bit
 * PCM, TranscriptAssembler releases transcripts in commit order, Wav writes a 44-byte header, and
 * Preferences recovers from a damaged file. Tone builds the square-wave PCM the activity test
 * feeds in.
 */
using System.Text;
using ObreZa.Audio;
using ObreZa.Core;
using ObreZa.Direct;
using ObreZa.Foundation;
using Xunit;

namespace ObreZa.Tests;

public class PipelineTests
{
    /// <summary>Milliseconds of a square wave at ±amplitude, 24 kHz 16-bit mono.</summary>
    private static byte[] Tone(short amplitude, int ms)
    {
        // 24,000 samples a second at 2 bytes each is 48 bytes per millisecond; 100 ms is 4,800
        // bytes.
        var pcm = new byte[48 * ms];
        for (var i = 0; i < pcm.Length; i += 2)
            BitConverter.TryWriteBytes(pcm.AsSpan(i), (short)(i % 4 == 0 ? amplitude : -amplitude));
        return pcm;
    }

    [Fact]
    public void VoiceActivity_signals_one_pause_after_half_a_second_of_quiet_following_speech()
    {
        var activity = new VoiceActivity();
        // Amplitude 30 counts as silence and leaves Level at 0; amplitude 8000 lifts it to between
        // 0.7 and 0.9.
        Assert.False(activity.Feed(Tone(30, 1000)));
        Assert.Equal(0, activity.Level);
        Assert.False(activity.Feed(Tone(8000, 100)));
        Assert.InRange(activity.Level, 0.7, 0.9);
        var pauses = Enumerable.Range(0, 10).Select(_ => activity.Feed(Tone(30, 100))).ToList();
        // After speech, the fifth quiet 100 ms chunk (index 4, half a second) reports the pause,
        // and no later chunk reports another.
        Assert.Equal(4, pauses.IndexOf(true));
        Assert.Single(pauses, true);
    }

    [Fact]
    public void TranscriptAssembler_gives_out_segments_in_commit_order_past_failures()
    {
        var assembler = new TranscriptAssembler();
        // The three commits set the order; transcripts for 3 and 2 wait behind 1, showing in Live
        // and counting in Pending. Item 1's failure releases "two" and "three" in order.
        // Transcript 4 arrives before its commit and waits for it.
        foreach (var id in new[] { "1", "2", "3" }) Assert.Empty(assembler.Take(new CommittedEvent(id)));
        Assert.Empty(assembler.Take(new TranscriptEvent("3", "three")));
        Assert.Empty(assembler.Take(new TranscriptEvent("2", "two")));
        Assert.Equal(("two three", 3), (assembler.Live, assembler.Pending));
        Assert.Equal(["two", "three"], assembler.Take(new ItemFailedEvent("1", "bad_audio", "")));
        Assert.Empty(assembler.Take(new TranscriptEvent("4", "four")));
        Assert.Equal(["four"], assembler.Take(new CommittedEvent("4")));
        Assert.Equal(("", 0), (assembler.Live, assembler.Pending));
    }

    [Fact]
    public void Wav_writes_a_24kHz_16bit_mono_header_before_the_samples()
    {
        var wav = Wav.Write([1, 2, 3, 4]);
        Assert.Equal("RIFF|WAVEfmt |data", Encoding.ASCII.GetString(wav, 0, 4) + "|" + Encoding.ASCII.GetString(wav, 8, 8) + "|" + Encoding.ASCII.GetString(wav, 36, 4));
        // Four data bytes: RIFF size 36 + 4 = 40, fmt size 16, 24,000 Hz, 24,000 × 2 = 48,000
        // bytes a second, and a data size of 4.
        Assert.Equal((40, 16, 24_000, 48_000, 4), (BitConverter.ToInt32(wav, 4), BitConverter.ToInt32(wav, 16), BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 28), BitConverter.ToInt32(wav, 40)));
        // PCM format 1, one channel, 2-byte blocks, 16 bits per sample; the samples start at byte
        // 44.
        Assert.Equal(((short)1, (short)1, (short)2, (short)16), (BitConverter.ToInt16(wav, 20), BitConverter.ToInt16(wav, 22), BitConverter.ToInt16(wav, 32), BitConverter.ToInt16(wav, 34)));
        Assert.Equal([1, 2, 3, 4], wav[44..]);
    }

    [Fact]
    public void Preferences_keep_a_damaged_file_aside_and_load_a_saved_change_again()
    {
        // A fresh settings folder, so no earlier file affects the test.
        AppInfo.SettingsFolder = Directory.CreateTempSubdirectory().FullName;
        // Truncated JSON: Reload falls back to the default "Ctrl+Win" and copies the unreadable
        // text to settings.damaged.json.
        File.WriteAllText(Preferences.FilePath, "{ \"HoldKeys\": ");
        Preferences.Reload();
        Assert.Equal("Ctrl+Win", Preferences.Shared.HoldKeys);
        Assert.Equal("{ \"HoldKeys\": ", File.ReadAllText(Path.Combine(AppInfo.SettingsFolder, "settings.damaged.json")));

        Preferences.Shared.HoldKeys = "Ctrl+Alt";
        Preferences.Shared.ReviewDraft = new("Ana", 4, "Quick");
        // Reload can return these values only if the assignments were written to the file.
        Preferences.Reload();
        Assert.Equal(("Ctrl+Alt", new ReviewDraft("Ana", 4, "Quick")), (Preferences.Shared.HoldKeys, Preferences.Shared.ReviewDraft));
    }
}
