using NAudio.Wave;

namespace ObreZa.Audio;

/// <summary>A capture device, recorded through NAudio's waveIn.</summary>
public sealed class Microphone(string name) : IAudioSource
{
    private readonly WaveIn _device = new() { WaveFormat = new WaveFormat(24_000, 16, 1), DeviceNumber = NumberOf(name) };

    /// <summary>The capture devices by the names Windows gives them, which Preferences.Microphone holds.</summary>
    public static IReadOnlyList<string> Names() =>
        Enumerable.Range(0, WaveIn.DeviceCount).Select(i => WaveIn.GetCapabilities(i).ProductName).ToList();

    /// <summary>
    /// -1 is the wave mapper, the system default: taken for an empty name, and for a device no longer
    /// there, so a dictation still records.
    /// </summary>
    private static int NumberOf(string name) => name.Length == 0 ? -1 : Names().ToList().IndexOf(name);

    /// <exception cref="NAudio.MmException">The device couldn't be opened.</exception>
    public void Start(Action<byte[]> chunk, Action<Exception?> ended)
    {
        // The device reuses its buffer, so each chunk is a copy.
        _device.DataAvailable += (_, e) => { if (e.BytesRecorded > 0) chunk(e.BufferSpan.ToArray()); };
        _device.RecordingStopped += (_, e) => ended(e.Exception);
        _device.StartRecording();
    }

    public void Stop() => _device.StopRecording();

    public void Dispose() => _device.Dispose();
}
