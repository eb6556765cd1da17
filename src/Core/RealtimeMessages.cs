using System.Text.Json;

namespace ObreZa.Core;

/// <summary>
/// Client messages for a transcription-only session.
/// https://platform.openai.com/docs/guides/realtime — transcription sessions accept no output
/// modalities at all, so this session never produces speech and never charges for it. The input
/// format is written out and voice activity detection is switched off here, so the manual mode
/// this project chose stands on its own.
/// </summary>
public static class RealtimeMessages
{
    /// <summary>
    /// The declared format is how the service reads appended bytes, so audio passed to Append must
    /// be PCM at this 24000 rate.
    /// </summary>
    public static string SessionUpdate(string model = OpenAI.RealtimeModel) => JsonSerializer.Serialize(
        new
        {
            type = "session.update",
            session = new
            {
                type = "transcription",
                audio = new
                {
                    input = new
                    {
                        format = new { type = "audio/pcm", rate = 24000 },
                        transcription = new { model },
                        // Turning activity detection off is what makes the session a manual
                        // one: nothing commits on its own, nothing requests a response.
                        turn_detection = (object?)null,
                    }
                }
            }
        });

    /// <summary>
    /// Sent once after an utterance's last append; with detection off, nothing else closes the
    /// buffer.
    /// </summary>
    public const string Commit = """{"type":"input_audio_buffer.commit"}""";

    /// <summary>
    /// Base64 uses only letters, digits, '+', '/' and '=', so splicing it into the JSON string
    /// needs no escaping.
    /// </summary>
    public static string Append(ReadOnlySpan<byte> pcm)
        => """{"type":"input_audio_buffer.append","audio":""" + "\"" + Convert.ToBase64String(pcm) + "\"}";
}
