namespace ObreZa.Core;

/// <summary>
/// Transcription failed for one item; the connection itself remains usable.
/// </summary>
public sealed record ItemFailedEvent(string ItemId, string Code, string Message)
    : RealtimeEvent("conversation.item.input_audio_transcription.failed");
