/*
 * Tests the HTTP and realtime service calls against OpenAIStub, which xUnit starts anew for each
 * test on a free port with one known key. The first callback stores each transcription request in
 * _heard and answers with fixed text; the second answers null. The key tests point both checks at
 * a refused port to get a network problem, and the transcription test compares what the stub
 * received with what was sent.
 */
using System.Net;
using System.Net.Sockets;
using ObreZa.Core;
using ObreZa.Stubs;
using Xunit;

namespace ObreZa.Tests;

/// <summary>The program's service calls against the OpenAI stand-in, hosted here with a recognizer of the test's own.</summary>
public class OpenAIServiceTests : IAsyncLifetime
{
    private const string Key = "sk-test-known";
    private OpenAIStub _stub = null!;
    /// <summary>
    /// Set by the stub's callback; stays null until a transcription request arrives.
    /// </summary>
    private (string Model, byte[] Wav, string? Language, string? Prompt)? _heard;

    public async Task InitializeAsync() => _stub = await OpenAIStub.StartAsync("http://127.0.0.1:0", Key,
        (model, wav, language, prompt) => { _heard = (model, wav, language, prompt); return "Hello, Kraków."; },
        (_, _) => null);

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    /// <summary>
    /// The known key gives no problem, another key gives BadKey, and a refused port gives Network,
    /// for both the HTTP check and the realtime check.
    /// </summary>
    [Theory]
    [InlineData(Key, false, null)]
    [InlineData("sk-other", false, ProblemKind.BadKey)]
    [InlineData(Key, true, ProblemKind.Network)]
    public async Task Key_check_accepts_only_the_known_key_on_both_the_models_list_and_the_socket(string key, bool noServer, ProblemKind? kind)
    {
        var apiBase = _stub.Base;
        if (noServer)
        {
            // Gets a free port and stops listening, so connecting to it is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            apiBase = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
            listener.Stop();
        }
        Assert.Equal(kind, (await OpenAIHttp.TestKeyAsync(apiBase, key, CancellationToken.None))?.Kind);
        Assert.Equal(kind, (await RealtimeTranscriber.CheckAsync(apiBase, key, CancellationToken.None))?.Kind);
    }

    /// <summary>
    /// Language and prompt, non-ASCII letters included, are sent unchanged; a blank language and a
    /// null prompt are left out and arrive as null.
    /// </summary>
    [Theory]
    [InlineData("pl", "Kraków, Zoë", "pl", "Kraków, Zoë")]
    [InlineData(" ", null, null, null)]
    public async Task TranscribeAsync_sends_the_form_and_reads_the_text(string? language, string? prompt, string? sentLanguage, string? sentPrompt)
    {
        // A few bytes behind a RIFF tag, compared byte for byte with what the stub received.
        byte[] wav = [.. "RIFF"u8, 1, 2, 3, 250];
        var text = await OpenAIHttp.TranscribeAsync(_stub.Base, Key, wav, CancellationToken.None, new FileTranscription(language, prompt));
        Assert.Equal("Hello, Kraków.", text);
        var heard = _heard!.Value;
        Assert.Equal((OpenAI.FileModel, sentLanguage, sentPrompt), (heard.Model, heard.Language, heard.Prompt));
        Assert.Equal(wav, heard.Wav);
    }
}
