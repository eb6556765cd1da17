using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ObreZa.Core;

/// <summary>
/// The only service feature this app uses: turning a finished utterance into text.
/// https://platform.openai.com/docs/api-reference/audio/createTranscription — POST /audio/transcriptions.
/// No chat, no images, no tools lists: not used and not described.
/// https://platform.openai.com/api/pricing — transcription is billed by audio.
/// </summary>
public static class OpenAIHttp
{
    // HttpClient is designed to be created once and reused (connection pooling), and the timeout
    // is set once on it rather than per request.
    private static readonly Lazy<HttpClient> Shared = new(() => new HttpClient
    {
        // A long utterance plus queueing on the service's side; this is a hard ceiling,
        // not the expected duration.
        Timeout = TimeSpan.FromSeconds(90),
    });

    /// <summary>
    /// Every request shares this client and so its 90-second ceiling.
    /// </summary>
    public static HttpClient Client => Shared.Value;

    /// <summary>Speech in, text out. Throws <see cref="OpenAIException"/> for anything that isn't.</summary>
    public static async Task<string> TranscribeAsync(Uri apiBase, string key, byte[] wav,
        CancellationToken cancel, FileTranscription? how = null)
    {
        how ??= FileTranscription.Default;
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(how.Model), "model");
        // The json format returns an object whose text field is read below.
        form.Add(new StringContent("json"), "response_format");
        // A blank language or prompt is left out of the form rather than sent empty.
        if (!string.IsNullOrWhiteSpace(how.Language))
            form.Add(new StringContent(how.Language), how.LanguageField);
        if (!string.IsNullOrWhiteSpace(how.Prompt))
            form.Add(new StringContent(how.Prompt), "prompt");
        var audio = new ByteArrayContent(wav);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(audio, "file", "audio.wav");

        using var request = new HttpRequestMessage(HttpMethod.Post, OpenAI.TranscriptionsUri(apiBase))
        {
            Content = form,
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);

        var body = await SendAsync(request, cancel).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(body);
        // A null from Text becomes an empty transcript rather than an error.
        return OpenAIProblem.Text(doc.RootElement, "text") ?? "";
    }

    /// <summary>
    /// Asks for the model list only to learn whether the key is accepted: null when it is,
    /// otherwise the problem the service or the network reported.
    /// </summary>
    public static async Task<OpenAIProblem?> TestKeyAsync(Uri apiBase, string key, CancellationToken cancel)
    {
        // Any successful answer means the key was accepted; the body is ignored.
        using var request = new HttpRequestMessage(HttpMethod.Get, OpenAI.ModelsUri(apiBase));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        try
        {
            await SendAsync(request, cancel).ConfigureAwait(false);
            return null;
        }
        catch (OpenAIException ex)
        {
            return ex.Problem;
        }
    }

    /// <exception cref="OpenAIException">The service answered that it refused, or couldn't be reached at all.</exception>
    internal static async Task<string> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        HttpResponseMessage response;
        try
        {
            // HttpClient reports its own timeout as TaskCanceledException; the filter separates
            // that from the caller's cancellation, which passes through unchanged.
            response = await Client.SendAsync(request, cancel).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancel.IsCancellationRequested)
        {
            // Not the caller backing out: the request failed or ran out of time. Timeout and
            // Cancel() belong to one HttpClient, so leaking the second would end up announcing
            // "cancelled" as though somebody had asked for it.
            throw new OpenAIException(new OpenAIProblem(ProblemKind.Network,
                Detail: ex.GetBaseException().Message));
        }
        using (response)
        {
            // Read for failures too, since the error type and code come from the body.
            var body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return body;
            var (type, code) = OpenAIProblem.ReadError(body);
            // The status plus the body's type and code decide which problem is reported.
            throw new OpenAIException(OpenAIProblem.FromStatus((int)response.StatusCode, type, code));
        }
    }
}
