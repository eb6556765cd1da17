// A stand-in for OpenAI's API, for local runs and tests: only the calls the program makes (models,
// whole-file transcription, the realtime transcription socket, translation through responses),
// written from the program's own calls. The speech and translation work is done by the delegates given.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObreZa.Stubs;

/// <summary>Speech to text: the model asked for, a WAV, and the form's language and prompt when sent.</summary>
public delegate string Recognizer(string model, byte[] wav, string? language, string? prompt);

/// <summary>Text into the language of the code; null when that target can't be done.</summary>
public delegate string? Translator(string text, string targetCode);

public sealed class OpenAIStub(WebApplication app) : IAsyncDisposable
{
    /// <summary>The service's own minimum for a commit: 100 ms of 24 kHz 16-bit mono.</summary>
    private const int MinCommitBytes = 24_000 * 2 * 100 / 1000;

    /// <summary>The address it listens on, with the trailing slash the program's API base has.</summary>
    public Uri Base { get; } = new(app.Urls.First().TrimEnd('/') + "/");

    /// <summary>Started on <paramref name="url"/>; port 0 takes a free one, which <see cref="Base"/> tells.</summary>
    public static async Task<OpenAIStub> StartAsync(string url, string key, Recognizer recognize, Translator translate)
    {
        var app = Build(["--urls", url, "--Logging:LogLevel:Default", "Warning"], key, recognize, translate);
        await app.StartAsync();
        return new OpenAIStub(app);
    }

    public static WebApplication Build(string[] args, string key, Recognizer recognize, Translator translate)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.UseWebSockets();
        // Before every route, the socket handshake included, as the service checks the key first.
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != "Bearer " + key)
                await Error(401, "Incorrect API key provided.", "invalid_request_error", "invalid_api_key").ExecuteAsync(context);
            else await next();
        });

        // Every model here gets created 0 and owned_by "system" as fixed values, where the real
        // endpoint gives each model its own Unix creation time and owner.
        app.MapGet("v1/models", () => Results.Json(new
        {
            @object = "list",
            data = new[] { "gpt-transcribe", "gpt-live-transcribe", "gpt-6-luna" }
                .Select(id => new { id, @object = "model", created = 0, owned_by = "system" }),
        }));

        app.MapPost("v1/audio/transcriptions", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form.Files["file"] is not { } file)
                return Error(400, "The file field is required.", "invalid_request_error", null);
            using var wav = new MemoryStream();
            await file.CopyToAsync(wav);
            try { return Results.Json(new { text = recognize(form["model"].ToString(), wav.ToArray(), Field(form, "language"), Field(form, "prompt")) }); }
            catch (Exception ex) { return Error(500, ex.Message, "server_error", null); }
        });

        // Unlike the real service, no model reads the instructions: the target language is only
        // what follows "language code" in them, empty when absent, and the named model is echoed
        // back unused. The real response also carries fields such as created_at and usage, which
        // this one leaves out.
        app.MapPost("v1/responses", async (JsonElement body) =>
        {
            var input = body.TryGetProperty("input", out var i) ? i.GetString() ?? "" : "";
            var code = Regex.Match(body.TryGetProperty("instructions", out var s) ? s.GetString() ?? "" : "", @"language code ([A-Za-z-]+)").Groups[1].Value;
            string? text;
            try { text = translate(input, code); }
            catch (Exception ex) { return Error(500, ex.Message, "server_error", null); }
            if (text is null)
                return Error(400, $"Translation into '{code}' is not available.", "invalid_request_error", "unsupported_language");
            return Results.Json(new
            {
                id = "resp_" + Guid.NewGuid().ToString("N"),
                @object = "response",
                status = "completed",
                model = body.TryGetProperty("model", out var m) ? m.GetString() : null,
                output = new[]
                {
                    new
                    {
                        id = "msg_" + Guid.NewGuid().ToString("N"), type = "message", status = "completed", role = "assistant",
                        content = new[] { new { type = "output_text", text, annotations = Array.Empty<object>() } },
                    }
                },
            });
        });

        app.Map("v1/realtime", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                await Error(400, "Expected a websocket.", "invalid_request_error", null).ExecuteAsync(context);
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await Realtime(socket, recognize, context.RequestAborted);
        });
        return app;
    }

    /// <summary>One transcription session: each commit's audio becomes an item, transcribed before the next message is read.</summary>
    private static async Task Realtime(WebSocket socket, Recognizer recognize, CancellationToken cancel)
    {
        // Appended audio is always treated as 24 kHz 16-bit mono PCM; an audio format set in
        // session.update is ignored, where the real service honours it.
        var model = "";
        var audio = new MemoryStream();
        string? previous = null;
        var message = new MemoryStream();
        var buffer = new byte[64 * 1024];
        Task Send(object e) => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(e), WebSocketMessageType.Text, true, cancel);
        object Failure(string type, string? code, string text) => new { type, code, message = text, param = (string?)null };

        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, cancel);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", cancel);
                break;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            using var doc = JsonDocument.Parse(message.ToArray());
            message.SetLength(0);
            var root = doc.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "session.update":
                    var session = root.GetProperty("session");
                    if (session.TryGetProperty("audio", out var a) && a.TryGetProperty("input", out var input)
                        && input.TryGetProperty("transcription", out var t) && t.TryGetProperty("model", out var m))
                        model = m.GetString() ?? "";
                    await Send(new { type = "session.updated", session });
                    break;
                case "input_audio_buffer.append":
                    audio.Write(Convert.FromBase64String(root.GetProperty("audio").GetString() ?? ""));
                    break;
                case "input_audio_buffer.commit" when audio.Length < MinCommitBytes:
                    var ms = audio.Length * 1000.0 / (24_000 * 2);
                    await Send(new
                    {
                        type = "error",
                        error = Failure("invalid_request_error", audio.Length == 0 ? "input_audio_buffer_commit_empty" : "input_audio_buffer_commit_too_small",
                            $"Error committing input audio buffer: buffer too small. Expected at least 100ms of audio, but buffer only has {ms:0.00}ms of audio."),
                    });
                    break;
                // Each commit is transcribed to the end before the next message is read, and only
                // the completed event is sent. The real service keeps working in the background
                // and, for its streaming transcription models, also sends delta events with
                // partial text.
                case "input_audio_buffer.commit":
                    var item = "item_" + Guid.NewGuid().ToString("N");
                    var pcm = audio.ToArray();
                    audio.SetLength(0);
                    await Send(new { type = "input_audio_buffer.committed", previous_item_id = previous, item_id = item });
                    previous = item;
                    string transcript;
                    try { transcript = recognize(model, Wav(pcm), null, null); }
                    catch (Exception ex)
                    {
                        await Send(new { type = "conversation.item.input_audio_transcription.failed", item_id = item, content_index = 0, error = Failure("server_error", "server_error", ex.Message) });
                        break;
                    }
                    await Send(new { type = "conversation.item.input_audio_transcription.completed", item_id = item, content_index = 0, transcript });
                    break;
                case var other:
                    await Send(new { type = "error", error = Failure("invalid_request_error", "invalid_value", $"Unknown event type '{other}'.") });
                    break;
            }
        }
    }

    /// <summary>OpenAI's error body: the program reads its type and code.</summary>
    private static IResult Error(int status, string message, string type, string? code) =>
        Results.Json(new { error = new { message, type, param = (string?)null, code } }, statusCode: status);

    /// <summary>A form field the program leaves out when blank.</summary>
    private static string? Field(IFormCollection form, string name) => form.TryGetValue(name, out var value) ? value.ToString() : null;

    /// <summary>The committed PCM as the WAV file a recognizer reads: 24 kHz, 16-bit, mono.</summary>
    private static byte[] Wav(byte[] pcm)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(36 + pcm.Length); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(24_000); w.Write(24_000 * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
        w.Flush();
        return stream.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
