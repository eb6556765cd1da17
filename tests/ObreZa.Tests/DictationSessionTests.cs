using System.Text;
using Microsoft.AspNetCore.Builder;
using ObreZa.Audio;
using ObreZa.Core;
using ObreZa.Dictation;
using ObreZa.Stubs;
using Xunit;

namespace ObreZa.Tests;

/// <summary>Whole dictations, as the controller starts them, against the OpenAI stand-in in process.</summary>
public class DictationSessionTests : IAsyncLifetime
{
    private const string Key = "sk-test-known";
    private OpenAIStub _stub = null!;
    private bool _fileFails;
    /// <summary>
    /// Tests read what was typed from here and can move the focus to another handle mid-session.
    /// </summary>
    private readonly Target _window = new();

    private TimeSpan _socketDelay;
    private readonly TaskCompletionSource _socketClosed = new();

    /// <summary>The stand-in, with its socket handshake held back by <see cref="_socketDelay"/> and its end reported.</summary>
    public async Task InitializeAsync()
    {
        var app = OpenAIStub.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"], Key,
            (model, _, _, _) => model != OpenAI.FileModel ? "Streamed words." : _fileFails ? throw new IOException("busy") : "Whole recording.",
            (text, code) => $"{code}: {text}");
        app.Use(async (context, next) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { await next(); return; }
            // The delay comes before the handshake, so a long one lets the session finish before
            // its socket connects.
            await Task.Delay(_socketDelay);
            // Closed or cut off, the connection is over either way.
            try { await next(); } finally { _socketClosed.TrySetResult(); }
        });
        await app.StartAsync();
        _stub = new OpenAIStub(app);
    }

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    /// <summary>A third of a second of speech, then the half second of quiet that commits it.</summary>
    private sealed class Speech : IAudioSource
    {
        public void Start(Action<byte[]> chunk, Action<Exception?> ended)
        {
            // Three loud chunks, then five silent ones. The source never calls ended.
            for (int i = 0; i < 8; i++) chunk(Tone(i < 3 ? (short)8000 : (short)0));
        }
        public void Stop() { }
        public void Dispose() { }

        private static byte[] Tone(short amplitude)
        {
            var pcm = new byte[4800];
            // Each step of 4 bytes writes one 2-byte amplitude; the other 2 bytes stay zero.
            for (int i = 0; i < pcm.Length; i += 4) BitConverter.TryWriteBytes(pcm.AsSpan(i), amplitude);
            return pcm;
        }
    }

    /// <summary>The window that had the focus; typing into any other is refused as SendInputOutput does.</summary>
    private sealed class Target : ITextOutput
    {
        public nint Focused = 1;
        public readonly StringBuilder Typed = new();
        public nint Foreground() => Focused;
        public bool ModifiersDown() => false;
        public TypeResult Type(nint target, string text)
        {
            if (target != Focused) return TypeResult.WindowChanged;
            Typed.Append(text);
            return TypeResult.Typed;
        }
    }

    private async Task<SessionResult> Dictate(string key = Key, TargetLanguage? translateTo = null, Action<DictationSession>? then = null)
    {
        var session = new DictationSession(new Speech(), _window, _stub.Base, key, translateTo);
        var finished = new TaskCompletionSource<SessionResult>();
        // Subscribed before Start, so a result raised early is not lost.
        session.Finished += finished.SetResult;
        session.Start();
        (then ?? (s => s.Stop()))(session);
        // A session that never finishes fails the test after 30 seconds instead of hanging it.
        return await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task A_dictation_types_the_whole_recordings_transcript_into_the_target_window()
    {
        var result = await Dictate();
        Assert.Equal(new SessionResult(Outcome.Done, "Whole recording.", null, TypeResult.Typed), result);
        Assert.Equal("Whole recording.", _window.Typed.ToString());
    }

    [Fact]
    public async Task A_translated_dictation_types_the_translation()
    {
        var result = await Dictate(translateTo: Translation.Languages.Single(l => l.Code == "es"));
        Assert.Equal((Outcome.Done, "es: Whole recording."), (result.Outcome, result.Text));
        Assert.Equal("es: Whole recording.", _window.Typed.ToString());
    }

    [Fact]
    public async Task A_failed_whole_file_pass_falls_back_to_the_streamed_text()
    {
        _fileFails = true;
        var result = await Dictate();
        // The streamed words are typed, and Transcribed is expected true once the whole-file pass
        // throws.
        Assert.Equal(new SessionResult(Outcome.Done, "Streamed words.", null, TypeResult.Typed, Transcribed: true), result);
        Assert.Equal("Streamed words.", _window.Typed.ToString());
    }

    [Fact]
    public async Task A_socket_that_connects_after_the_session_ended_is_closed_all_the_same()
    {
        _socketDelay = TimeSpan.FromSeconds(3);
        Assert.Equal(Outcome.Done, (await Dictate()).Outcome);
        await _socketClosed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Cancel_types_nothing()
    {
        Assert.Equal(Outcome.Cancelled, (await Dictate(then: s => s.Cancel())).Outcome);
        Assert.Equal("", _window.Typed.ToString());
    }

    [Fact]
    public async Task A_refused_key_fails_with_BadKey_and_types_nothing()
    {
        var result = await Dictate(key: "sk-other");
        Assert.Equal((Outcome.Failed, ProblemKind.BadKey), (result.Outcome, result.Problem?.Kind));
        Assert.Equal("", _window.Typed.ToString());
    }

    [Fact]
    public async Task A_window_change_fails_and_keeps_the_text_to_copy()
    {
        // Focus moves to handle 2 after Start; the test expects the typing refused and the text
        // kept in the result.
        var result = await Dictate(then: s => { _window.Focused = 2; s.Stop(); });
        Assert.Equal(new SessionResult(Outcome.Failed, "Whole recording.", null, TypeResult.WindowChanged), result);
        Assert.Equal("", _window.Typed.ToString());
    }
}
