namespace ObreZa.Audio;

/// <summary>
/// Where a dictation's audio comes from: PCM at 24 kHz, 16-bit, mono, the format RealtimeMessages
/// declares. An interface so tests can feed a session without a device.
/// </summary>
public interface IAudioSource : IDisposable
{
    /// <param name="ended">Called when recording stops: with the exception when the device failed,
    /// else with null.</param>
    void Start(Action<byte[]> chunk, Action<Exception?> ended);
    void Stop();
}
