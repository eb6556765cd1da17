namespace ObreZa.Core;

/// <summary>
/// The service acknowledged that the recording is complete and has created an item for it. In
/// manual mode this is what ends waiting for the transcript — speech has already been detected by
/// then, only transcription remains.
/// </summary>
public sealed record CommittedEvent(string ItemId) : RealtimeEvent("input_audio_buffer.committed");
