using System.IO;
using System.Collections.Concurrent;
using System.Threading.Channels;
using ObreZa.Audio;
using ObreZa.Core;

namespace ObreZa.Dictation;

/// <summary>One dictation: records, streams the audio for a live transcript, transcribes
/// the whole recording when it ends, and types the text into the target window.</summary>
internal sealed class DictationSession
{
    /// <summary>
    /// At 24,000 samples per second and two bytes each, ten minutes is 600 × 48,000 = 28,800,000
    /// bytes of PCM, the limit OnChunk checks.
    /// </summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromMinutes(10);

    /// <summary>An API minimum, not a guess: the buffer has to hold at least 100 ms
    /// of audio before it checks. Committing sooner throws buffer_too_small and the
    /// session stops taking text.</summary>
    private const int MinCommitBytes = 24_000 * 2 * 100 / 1000;

    /// <summary>How long the final pass may run before the typed text is kept.</summary>
    private static readonly TimeSpan FinishWait = TimeSpan.FromSeconds(15);

    /// <summary>The longest the whole-recording transcription is allowed to run.
    /// Tests lower it to exercise the fall-back quickly.</summary>
    internal static TimeSpan FileWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Guards the recording buffer, the commit counters, _stopping, the assembler, both joiners and
    /// _translateProblem, which the audio, socket, typing and finishing threads all touch.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>How the whole recording is transcribed.</summary>
    private readonly FileTranscription _how;
    private readonly MemoryStream _pcm = new();
    private readonly IAudioSource _source;
    private readonly ITextOutput _output;
    private readonly Uri _apiBase;
    private readonly string? _key;
    private readonly TargetLanguage? _translateTo;
    private OpenAIProblem? _translateProblem;
    private readonly VoiceActivity _activity = new();
    private readonly TranscriptAssembler _assembler = new();
    private readonly TranscriptJoiner _joiner = new();
    private readonly TranscriptJoiner _spoken = new();
    /// <summary>
    /// A null item is a commit marker. The channel is unbounded, so TryWrite under the lock never
    /// waits and fails only once the writer is completed.
    /// </summary>
    private readonly Channel<byte[]?> _outgoing = Channel.CreateUnbounded<byte[]?>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Holds one task per segment in queue order, so translations may finish out of order yet are
    /// typed in the order spoken.
    /// </summary>
    private readonly BlockingCollection<Task<string?>> _typing = new();

    private RealtimeTranscriber? _realtime;

    /// <summary>A fault on the streaming socket, which must never discard the
    /// recording.</summary>
    private OpenAIProblem? _realtimeProblem;

    /// <summary>The single whole-recording pass started when the user stops.</summary>
    private Task<(string? Text, OpenAIProblem? Problem)>? _file;

    private TypeResult _typingResult;
    private long _sinceCommit;
    private int _commitsSent, _commitsSeen;
    private bool _stopping;
    private volatile bool _cancelled;
    private nint _target;
    private Thread? _typer;
    private Task? _sender;
    private int _finished;
    /// <summary>
    /// Continuations run asynchronously because CheckAllDone completes this while holding _lock,
    /// and FinishAsync must not resume inside it.
    /// </summary>
    private readonly TaskCompletionSource _allCommitted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<long> _commitOffsets = [];

    /// <param name="how">How the recording is turned into text once recording ends.</param>
    /// <param name="translateTo">When not <see langword="null"/>, each finished segment goes
    /// to the model first and what is typed is the translation, not the dictation.</param>
    public DictationSession(IAudioSource source, ITextOutput output, Uri apiBase, string? key, TargetLanguage? translateTo = null, FileTranscription? how = null)
    {
        _how = how ?? FileTranscription.Default;
        _translateTo = translateTo;
        _source = source;
        _output = output;
        _apiBase = apiBase;
        _key = key;
    }

    /// <summary>Input level 0..1, for the overlay's bars.</summary>
    public event Action<double>? Level;

    /// <summary>Live transcript as it arrives, for the overlay.</summary>
    public event Action<string>? Live;

    /// <summary>Every segment so far, in the target language. Raised only when
    /// translation was asked for.</summary>
    public event Action<string>? Translated;

    /// <summary>The target language when translation was asked for, else
    /// <see langword="null"/>.</summary>
    public TargetLanguage? TranslateTo => _translateTo;

    /// <summary>Recording has ended and the text is being transcribed and typed.</summary>
    public event Action? Finishing;

    /// <summary>The completed session: its outcome, the text, any problem and how
    /// typing went.</summary>
    public event Action<SessionResult>? Finished;

    public nint Target => _target;

    public void Start()
    {
        // Captured before recording starts, so the text goes to the window that had focus then,
        // even if focus moves later.
        _target = _output.Foreground();
        _source.Start(OnChunk, _ => Stop());
        _typer = new Thread(TypeLoop) { IsBackground = true, Name = "Voice typing" };
        _typer.Start();
        _sender = Task.Run(SendLoop);
    }

    public void Stop()
    {
        // Reached from the user, from the source ending and from the length limit; only the first
        // call proceeds.
        lock (_lock) { if (_stopping) return; _stopping = true; }
        _source.Stop();
        Finishing?.Invoke();

        byte[] whole;
        lock (_lock)
        {
            // A tail under MinCommitBytes (4,800 bytes, or 100 ms) is not committed to the stream,
            // but it still goes into the whole-recording pass.
            if (_sinceCommit >= MinCommitBytes) QueueCommit();
            // OnChunk drops everything once _stopping is set, so this copy is the complete
            // recording.
            whole = _pcm.ToArray();
        }
        // Completing after the last commit marker lets SendLoop send it and then leave its loop.
        _outgoing.Writer.TryComplete();

        // Started now, so a slow stream is not waited on before the file is asked.
        _file = Task.Run(() => TranscribeWholeAsync(whole));
        Task.Run(FinishAsync);
    }

    public void Cancel()
    {
        _cancelled = true;
        lock (_lock) _stopping = true;
        _source.Stop();
        _outgoing.Writer.TryComplete();
        Task.Run(async () =>
        {
            // This is null while the socket is still connecting; SendLoop then disposes the socket
            // itself when it sees _cancelled.
            var r = _realtime;
            if (r != null) await r.DisposeAsync().ConfigureAwait(false);
            End(new SessionResult(Outcome.Cancelled, "", null, TypeResult.Typed));
        });
    }

    private void OnChunk(byte[] chunk)
    {
        lock (_lock)
        {
            if (_stopping) return;
            _pcm.Write(chunk);
            _sinceCommit += chunk.Length;
            var pause = _activity.Feed(chunk);
            _outgoing.Writer.TryWrite(chunk);
            // Commits only at a pause and only once at least 100 ms is buffered.
            if (pause && _sinceCommit >= MinCommitBytes) QueueCommit();

            // Stop runs on the pool rather than inside the audio callback under _lock. Extra calls
            // from later chunks return at Stop's guard.
            if (_pcm.Length >= (long)MaxLength.TotalSeconds * 24_000 * 2)
                Task.Run(Stop);
        }
        Level?.Invoke(_activity.Level);
    }

    /// <summary>
    /// The caller holds _lock. Each null marker is counted in _commitsSent, so CheckAllDone can
    /// wait for the server's answer to every one.
    /// </summary>
    private void QueueCommit()
    {
        _commitOffsets.Add(_pcm.Length);
        _sinceCommit = 0;
        _commitsSent++;
        _outgoing.Writer.TryWrite(null);
    }

    private async Task SendLoop()
    {
        var realtime = new RealtimeTranscriber();
        realtime.Received += OnEvent;
        realtime.Ended += problem => { if (problem is not null) Fail(problem); };
        try
        {
            await realtime.ConnectAsync(_apiBase, _key!, CancellationToken.None).ConfigureAwait(false);
            _realtime = realtime;
            // Cancel may have found _realtime null before this point, so the socket is closed here
            // instead.
            if (_cancelled) await realtime.DisposeAsync().ConfigureAwait(false);
        }
        catch (OpenAIException ex)
        {
            // The recording continues; the whole-recording pass still runs.
            Fail(ex.Problem);
            await realtime.DisposeAsync().ConfigureAwait(false);
            return;
        }

        await foreach (var item in _outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // A failed socket stops the stream, not the recording: the file is the
            // whole of it. Sending on would only add exceptions.
            if (_realtimeProblem is not null || _cancelled) break;
            try
            {
                if (item is null) await realtime.CommitAsync().ConfigureAwait(false);
                else await realtime.AppendAsync(item).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { Fail(new OpenAIProblem(ProblemKind.Network, null, null, ex.GetBaseException().Message)); }
        }
    }

    /// <summary>
    /// Live is raised outside the lock, so its handlers never run while _lock is held.
    /// </summary>
    private void OnEvent(RealtimeEvent e)
    {
        string? live;
        lock (_lock)
        {
            // A completed segment is written down, whatever order the server sends the
            // events in.
            if (e is CommittedEvent) _commitsSeen++;

            // An empty or too-small buffer is the server's answer to a commit, not a
            // fault: it counts as committed. Every other error ends the stream.
            if (e is ErrorEvent error)
            {
                if (error.Code is { } code && (code.Contains("empty", StringComparison.Ordinal)
                                               || code.Contains("too_small", StringComparison.Ordinal)))
                    _commitsSeen++;
                else { Fail(OpenAIProblem.FromEvent(error.Code, error.Message)); return; }
            }
            foreach (var line in _assembler.Take(e)) _spoken.Add(line);

            live = string.Join(" ", new[] { _spoken.Text, _assembler.Live }.Where(s => s.Trim().Length > 0));
            CheckAllDone();
        }
        Live?.Invoke(live);
    }

    /// <summary>Must hold <c>_lock</c>.</summary>
    private void CheckAllDone()
    {
        // More commits may follow until Stop, so this completes only once stopping, with every
        // commit answered and no segment left half-assembled.
        if (_stopping && _commitsSeen >= _commitsSent && _assembler.Pending == 0)
            _allCommitted.TrySetResult();
    }

    private void Fail(OpenAIProblem problem)
    {
        lock (_lock) { _realtimeProblem ??= problem; }
        // A stream failure also ends the wait in FinishAsync, rather than leaving it to
        // FinishWait.
        _allCommitted.TrySetResult();
    }

    /// <summary>Transcribes the complete recording in one request: the text, or the
    /// problem when it failed.</summary>
    private async Task<(string? Text, OpenAIProblem? Problem)> TranscribeWholeAsync(byte[] pcm)
    {
        // Too little audio to transcribe; a request with it would only fail.
        if (pcm.Length < MinCommitBytes) return ("", null);

        // Bounded, so a stalled request cannot hold up the end of the session.
        using var deadline = new CancellationTokenSource(FileWait);
        try { return (await OpenAIHttp.TranscribeAsync(_apiBase, _key!, Wav.Write(pcm), deadline.Token, _how).ConfigureAwait(false), null); }
        catch (OpenAIException ex) { return (null, ex.Problem); }
        catch (OperationCanceledException) { return (null, new OpenAIProblem(ProblemKind.Network, null, null, OpenAIProblem.DetailText("Problem_NoTranscript"))); }
    }

    private async Task FinishAsync()
    {
        var (final, fileProblem) = await _file!.ConfigureAwait(false);

        // Only a failed file pass waits for the stream. An empty string from a too-short recording
        // counts as a result and types nothing.
        if (final is null)
        {
            // If every commit was already answered, no further event would complete the wait, so
            // it is checked here once.
            lock (_lock) CheckAllDone();
            await Task.WhenAny(_allCommitted.Task, Task.Delay(FinishWait)).ConfigureAwait(false);
        }

        // The sender gets a short while to drain; it is not waited on for long.
        var send = _sender;
        if (send != null)
            await Task.WhenAny(send, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);

        var rt = _realtime;
        if (rt != null) await rt.DisposeAsync().ConfigureAwait(false);
        // Still connecting: the socket is closed once the sender is through with it.
        else _ = send?.ContinueWith(_ => _realtime?.DisposeAsync().AsTask() ?? Task.CompletedTask, TaskScheduler.Default).Unwrap();

        // Cancel ends the session itself, and nothing is typed.
        if (_cancelled) return;

        // Without the whole-recording text, fall back to what the stream produced.
        OpenAIProblem? problem = null;
        var transcribed = false;
        if (final is null)
        {
            lock (_lock)
            {
                var fallback = string.Join(" ", new[] { _spoken.Text, _assembler.Live }.Where(s => s.Trim().Length > 0));
                // A problem is reported only when neither pass produced text.
                if (fallback.Length > 0)
                {
                    final = fallback;
                    transcribed = true;
                }
                else problem = fileProblem ?? _realtimeProblem;
            }
        }

        if (final is not null)
            lock (_lock) Take(final);

        // Lets TypeLoop leave once it has drained the queue.
        _typing.CompleteAdding();
        // Bounded, so a stuck segment cannot hold the session open.
        _typer?.Join(TimeSpan.FromSeconds(60));

        string text;
        lock (_lock)
        {
            problem ??= _translateProblem;
            // After a translation failure, the result carries the untranslated transcript;
            // otherwise it carries the text the joiner took.
            text = _translateProblem is not null ? (final ?? "").Trim() : _joiner.Text;
        }
        // Done requires both no problem and every segment typed.
        var outcome = problem is null && _typingResult == TypeResult.Typed ? Outcome.Done : Outcome.Failed;
        End(new SessionResult(outcome, text, problem, _typingResult, transcribed));
    }

    /// <summary>Ends the session exactly once.</summary>
    private void End(SessionResult result)
    {
        if (Interlocked.Exchange(ref _finished, 1) != 0) return;
        // This also ends TypeLoop after a cancel, where FinishAsync returns before its own
        // CompleteAdding.
        _typing.CompleteAdding();
        _source.Dispose();
        Finished?.Invoke(result);
    }

    private void Take(string text)
    {
        if (text.Trim().Length == 0 || _cancelled) return;
        // Each segment is queued as a task, so its translation can run while earlier segments are
        // being typed.
        Enqueue(_translateTo is null ? Task.FromResult<string?>(text.Trim())
                                     : TranslateAsync(text.Trim(), _translateTo));
    }

    /// <summary>OpenAI's translation of one segment, or nothing when it failed for good.
    /// A failure here must not become the typed text, so the problem is held for the
    /// session result instead.</summary>
    private async Task<string?> TranslateAsync(string segment, TargetLanguage target)
    {
        try { return await Translation.TranslateAsync(_apiBase, _key!, segment, target).ConfigureAwait(false); }
        catch (OpenAIException ex)
        {
            // Only the first translation problem is kept, and TypeLoop skips the null result.
            lock (_lock) _translateProblem ??= ex.Problem;
            return null;
        }
    }

    private void Enqueue(Task<string?> piece)
    {
        try { _typing.Add(piece); }
        catch (InvalidOperationException) { /* already finishing */ }
    }

    private void TypeLoop()
    {
        foreach (var pieceTask in _typing.GetConsumingEnumerable())
        {
            // Blocks this thread until this segment, in queue order, is ready.
            var piece = pieceTask.GetAwaiter().GetResult();
            if (piece is null || _cancelled) continue;
            string add, whole;
            // Only the part the joiner returns as new is typed, and it can be empty.
            lock (_lock) { add = _joiner.Add(piece); whole = _joiner.Text; }
            if (_translateTo is not null) Translated?.Invoke(whole);
            // After one typing failure, later segments are still joined into the text but are no
            // longer typed.
            if (add.Length == 0 || _typingResult != TypeResult.Typed) continue;

            // Typing waits until the hotkey's modifiers are released.
            var waiting = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 30 ms for up to 30 s, then types regardless.
            while (_output.ModifiersDown() && !_cancelled && waiting.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(30);

            if (_cancelled) continue;
            var r = _output.Type(_target, add);
            if (r != TypeResult.Typed) _typingResult = r;
        }
    }
}
