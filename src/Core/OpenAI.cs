namespace ObreZa.Core;

/// <summary>Fixed OpenAI endpoints and model identifiers.</summary>
public static class OpenAI
{
    public const string RealtimeModel = "gpt-live-transcribe";
    public const string FileModel = "gpt-transcribe";
    public const string TranslateModel = "gpt-6-luna";
    public const string KeysPage = "https://platform.openai.com/api-keys";

    public static readonly Uri DefaultApiBase = new("https://api.openai.com/");
    /// <summary>The API base; defaults to OpenAI's.</summary>
    public static Uri ApiBase { get; set; } = DefaultApiBase;

    /// <summary>
    /// The realtime transcription socket on the API host: ws for an http base, wss otherwise, on the base's port.
    /// </summary>
    public static Uri RealtimeUri(Uri apiBase)
    {
        var builder = new UriBuilder(new Uri(apiBase, "v1/realtime")) { Query = "intent=transcription" };
        // Every scheme other than http, https included, becomes wss.
        builder.Scheme = builder.Scheme == "http" ? "ws" : "wss";
        builder.Port = apiBase.IsDefaultPort ? -1 : apiBase.Port;
        return builder.Uri;
    }

    /// <summary>
    /// Without a trailing slash on the base, these relative paths would replace its last path
    /// segment.
    /// </summary>
    public static Uri TranscriptionsUri(Uri apiBase) => new(apiBase, "v1/audio/transcriptions");
    public static Uri ModelsUri(Uri apiBase) => new(apiBase, "v1/models");
    public static Uri ResponsesUri(Uri apiBase) => new(apiBase, "v1/responses");

    /// <summary>
    /// Absolute http(s) only, and always read with a trailing slash (exactly what <see cref="ApiBase"/> assumes),
    /// so "https://eu.api.example" and the same host with a slash are one base and not two. Null for anything
    /// else, including a relative URL, which could not be used to make a request.
    /// </summary>
    public static Uri? ParseApiBase(string? text) =>
        Uri.TryCreate(text?.TrimEnd('/') + "/", UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri : null;
}
