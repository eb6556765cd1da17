using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ObreZa.Core;

/// <summary>
/// One realtime transcription session: audio goes up, transcripts come back, continuously.
/// https://platform.openai.com/docs/api-reference/realtime — the websocket service "does not
/// respond with generated audio", so what's spoken here is transcribed and never spent as speech.
/// https://platform.openai.com/docs/api-reference/realtime-client-events/realtime/transcription_session/update — the
/// owner's configuration: audio/pcm at 24 kHz, the fast transcription model, and no voice
/// activity detection at all — recording still starts and stops on the keyboard, exactly as
/// before, and each utterance is committed there instead of inside the service.
/// </summary>
public sealed class RealtimeTranscriber : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Serializes sends, since a WebSocket takes only one outstanding send at a time and appends
    /// can overlap commits.
    /// </summary>
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Set only once the session update has gone out; disposal waits on it when present.
    /// </summary>
    private Task? _receiving;

    /// <summary>Every event the service sent; raised off the UI thread, so subscribers synchronize.</summary>
    public event Action<RealtimeEvent>? Received;

    /// <summary>
    /// The service went away — closed, dropped, or idled out. The reason is null when the
    /// connection was closed or asked to stop; otherwise it says what broke, because silence
    /// would be the same as pretending it was still there.
    /// </summary>
    public event Action<OpenAIProblem?>? Ended;

    public bool IsOpen => _socket.State == WebSocketState.Open;

    /// <summary>
    /// A ClientWebSocket connects only once, so each session needs a fresh instance.
    /// </summary>
    public async Task ConnectAsync(Uri apiBase, string key, CancellationToken cancel)
    {
        _socket.Options.SetRequestHeader("Authorization", "Bearer " + key);
        _socket.Options.CollectHttpResponseDetails = true;
        // Keeps an idle tunnel from dropping the session while someone is just reading the screen.
        _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        try
        {
            // Caps the handshake at 12 seconds while still honouring the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            await _socket.ConnectAsync(OpenAI.RealtimeUri(apiBase), timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException
                                      or OperationCanceledException)
        {
            if (cancel.IsCancellationRequested) throw;       // being taken down is not a failure
            // Readable because response details are collected; it stays 0 when no HTTP answer
            // arrived at all.
            var status = (int)_socket.HttpStatusCode;
            if (status > 0 && status != 101)                 // the handshake answered and refused it
            {
                throw new OpenAIException(
                    OpenAIProblem.FromStatus(status, null, null));
            }
            throw new OpenAIException(new OpenAIProblem(
                ProblemKind.Network,
                Detail: ex.GetBaseException().Message));
        }
        // Goes out before the loop starts; anything the service sends meanwhile waits in the
        // socket until read.
        await SendAsync(RealtimeMessages.SessionUpdate()).ConfigureAwait(false);
        // Runs until the socket closes, fails or disposal cancels it, then raises Ended once.
        _receiving = Task.Run(ReceiveLoop);
    }

    /// <summary>
    /// Opens a session only to settle whether the key works: the service's answer (a problem, or
    /// session.updated) arrives only after the key has been looked at, so the handshake alone
    /// proves nothing. The listener closes itself again as soon as there is an answer.
    /// https://platform.openai.com/docs/api-reference/realtime-server-events/session/updated — the confirmation
    /// https://platform.openai.com/docs/api-reference/realtime-server-events/error — what the service says instead
    /// </summary>
    public static async Task<OpenAIProblem?> CheckAsync(Uri apiBase, string key,
        CancellationToken cancel)
    {
        // Continuations run asynchronously so the awaiting code does not run inline on the receive
        // loop inside the handler.
        var answer = new TaskCompletionSource<OpenAIProblem?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        await using var session = new RealtimeTranscriber();
        session.Received += e =>
        {
            // The suffix match accepts any event type ending in session.updated.
            if (e is OtherEvent { Name: var name } && name.EndsWith("session.updated", StringComparison.Ordinal))
                answer.TrySetResult(null);
            else if (e is ErrorEvent error)
                answer.TrySetResult(OpenAIProblem.FromEvent(error.Code, error.Message));
        };
        // Whichever of confirmation, error or end arrives first wins; later results are ignored. A
        // close with no reason still counts as a problem.
        session.Ended += problem => answer.TrySetResult(
            problem ?? new OpenAIProblem(ProblemKind.Other,
                Detail: OpenAIProblem.DetailText("Problem_SessionClosed")));
        try
        {
            await session.ConnectAsync(apiBase, key, cancel).ConfigureAwait(false);
        }
        catch (OpenAIException ex)
        {
            // Handshake failures become the answer instead of propagating.
            return ex.Problem;
        }
        // If cancel fires, the delay finishes cancelled without throwing, and the result is the
        // no-answer problem.
        var first = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(10), cancel))
            .ConfigureAwait(false);
        return first == answer.Task
            ? answer.Task.Result
            : new OpenAIProblem(ProblemKind.Other,
                Detail: OpenAIProblem.DetailText("Problem_NoAnswer"));
    }

    /// <summary>https://platform.openai.com/docs/api-reference/realtime-client-events/input_audio_buffer/append</summary>
    public Task AppendAsync(ReadOnlyMemory<byte> pcm) => SendAsync(RealtimeMessages.Append(pcm.Span));

    /// <summary>https://platform.openai.com/docs/api-reference/realtime-client-events/input_audio_buffer/commit</summary>
    public Task CommitAsync() => SendAsync(RealtimeMessages.Commit);

    private async Task SendAsync(string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        // A sender still queued when disposal cancels gets OperationCanceledException.
        await _send.WaitAsync(_stop.Token).ConfigureAwait(false);
        try
        {
            // Checked under the lock: once the socket is no longer open, the message is dropped
            // without error.
            if (_socket.State != WebSocketState.Open) return;
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, _stop.Token)
                         .ConfigureAwait(false);
        }
        finally
        {
            _send.Release();
        }
    }

    private async Task ReceiveLoop()
    {
        // Messages larger than 64 KB arrive in several reads and collect in message until
        // EndOfMessage.
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        OpenAIProblem? problem = null;
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                var result = await _socket.ReceiveAsync(buffer, _stop.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // GetBuffer avoids a copy; only the first Length bytes belong to this message.
                var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                // Keeps the capacity for the next message.
                message.SetLength(0);
                RealtimeEvent parsed;
                try { parsed = RealtimeEvent.Parse(json); }
                catch (JsonException) { continue; }   // a bad frame is not the end of the session
                // Handlers run on this loop; a slow one delays later events, and one that throws
                // ends the session with a Network problem.
                Received?.Invoke(parsed);
            }
        }
        catch (OperationCanceledException) { /* asked to disconnect */ }
        catch (Exception ex)
        {
            // Errors after disposal began are expected and report no problem.
            if (!_stop.IsCancellationRequested)
            {
                problem = new OpenAIProblem(ProblemKind.Network,
                    Detail: ex.GetBaseException().Message);
            }
        }
        // Also reached after a server Close frame, with a null problem.
        Ended?.Invoke(problem);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_socket.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Only the output side is closed, so the loop can read the server's Close and exit
                // by itself.
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done",
                                               timeout.Token).ConfigureAwait(false);
            }
        }
        catch { /* the link is being torn down; an unfinished close is not worth saying anything */ }
        // Cancelled after the close attempt so a pending send or receive stops even if the server
        // never replies.
        _stop.Cancel();
        var receiving = _receiving;
        if (receiving is not null)
        {
            // The loop wakes once the socket closes or the cancellation sticks; don't hang forever.
            await Task.WhenAny(receiving, Task.Delay(2000)).ConfigureAwait(false);
        }
        // Disposed last, after the loop has ended or two seconds have passed.
        _socket.Dispose();
    }
}
