namespace ObreZa.Core;

/// <summary>
/// The finished transcript of one committed item.
/// </summary>
public sealed record TranscriptEvent(string ItemId, string Transcript)
    : RealtimeEvent("conversation.item.input_audio_transcription.completed");
