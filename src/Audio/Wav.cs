using System.IO;

namespace ObreZa.Audio;

/// <summary>The file the whole-recording transcription sends.</summary>
public static class Wav
{
    /// <summary>A WAV file around PCM at 24 kHz, 16-bit, mono, the format the microphone records.</summary>
    public static byte[] Write(byte[] pcm)
    {
        var file = new MemoryStream(44 + pcm.Length);
        using var w = new BinaryWriter(file);
        w.Write("RIFF"u8);
        w.Write(36 + pcm.Length);
        w.Write("WAVEfmt "u8);
        w.Write(16);                // the format chunk's length
        w.Write((short)1);          // PCM
        w.Write((short)1);          // mono
        w.Write(24_000);            // samples per second
        w.Write(24_000 * 2);        // bytes per second
        w.Write((short)2);          // bytes per sample
        w.Write((short)16);         // bits per sample
        w.Write("data"u8);
        w.Write(pcm.Length);
        w.Write(pcm);
        w.Flush();
        return file.ToArray();
    }
}
