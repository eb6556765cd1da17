/*
 * Turns one JSON text message from the realtime service into a typed event record, chosen by its
 * "type" property. Parse reads only string-valued properties. A missing or non-string field
 * becomes an empty string rather than an error. JSON that can't be parsed at all throws
 * JsonException, which the receive loop skips.
 */
namespace ObreZa.Core;

using System.Text.Json;

/// <summary>
/// One message from the realtime service, parsed only as far as this app cares to read it.
/// https://platform.openai.com/docs/api-reference/realtime-server-events — the service adds
/// event types, so anything unrecognised stays <see cref="OtherEvent"/> rather than failing.
/// </summary>
public abstract record RealtimeEvent(string Type)
{
    public static RealtimeEvent Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A message with no string "type" gets "" and so falls through to OtherEvent with an empty
        // name.
        string type = root.TryGetProperty("type", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
        string Str(string name) => root.TryGetProperty(name, out var v)
                                   && v.ValueKind == JsonValueKind.String
                                   ? v.GetString() ?? ""
                                   : "";
        // The "error" object is looked up once per field, and a missing object or field leaves
        // that value empty. For example, {"type":"error","error":{"code":"x"}} yields
        // ErrorEvent("x", "").
        return type switch
        {
            "conversation.item.input_audio_transcription.completed"
                => new TranscriptEvent(Str("item_id"), Str("transcript")),
            "conversation.item.input_audio_transcription.failed" => new ItemFailedEvent(
                Str("item_id"),
                root.TryGetProperty("error", out var error) ? Nested(error, "code") : "",
                root.TryGetProperty("error", out var error2) ? Nested(error2, "message") : ""),
            "input_audio_buffer.committed" => new CommittedEvent(Str("item_id")),
            "error" => new ErrorEvent(
                root.TryGetProperty("error", out var e) ? Nested(e, "code") : "",
                root.TryGetProperty("error", out var e2) ? Nested(e2, "message") : ""),
            _ => new OtherEvent(type),
        };
    }

    /// <summary>
    /// Applies the same string-only rule as Str, one level down inside the "error" object.
    /// </summary>
    private static string Nested(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
