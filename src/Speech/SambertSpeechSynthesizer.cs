/*
 * Runs one Sambert text-to-speech task over a WebSocket task connection and exposes its output as
 * events, a whole byte array, or an async stream of audio chunks. StartAsync moves the instance
 * from idle to running, builds the run-task payload and routes the connection's callbacks to the
 * public events. WaitFinishedAsync waits for the finished payload, reads usage from it and raises
 * completion at most once. StreamAudioAsync subscribes to those events, queues audio frames in a
 * channel, starts the task and waits for completion in the background while yielding frames;
 * SynthesizeAsync concatenates that stream. The state flag goes back to idle only when starting
 * fails, so an instance runs at most one successful task.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using DashScope.Internal;

namespace DashScope.Speech;

/// <summary>
/// Sambert 实时语音合成器（SpeechSynthesizer，WebSocket 任务协议）。
/// 事件集 = SynthesisStarted/AudioReceived/SentenceTimestamps/SynthesisCompleted/Failed。
/// </summary>
public sealed class SambertSpeechSynthesizer : IAsyncDisposable
{
    private readonly SambertSynthesizerOptions _options;
    private TaskProtocolConnection? _connection;
    /// <summary>
    /// Switched from 0 to 1 atomically in StartAsync, so if two callers race only the one that sees
    /// 0 proceeds.
    /// </summary>
    private int _state; // 0=Idle 1=Running
    /// <summary>
    /// Guards SynthesisCompleted so it fires at most once, even if WaitFinishedAsync is called more
    /// than once.
    /// </summary>
    private int _completedRaised;

    /// <summary>任务已启动。</summary>
    public event EventHandler? SynthesisStarted;

    /// <summary>收到音频帧。</summary>
    public event EventHandler<ReadOnlyMemory<byte>>? AudioReceived;

    /// <summary>句级时间戳。</summary>
    public event EventHandler<SambertSentenceEventArgs>? SentenceTimestamps;

    /// <summary>合成完成。</summary>
    public event EventHandler? SynthesisCompleted;

    /// <summary>任务失败。</summary>
    public event EventHandler<DashScopeErrorEventArgs>? Failed;

    /// <summary>构造。</summary>
    public SambertSpeechSynthesizer(SambertSynthesizerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // The URL check runs at construction, so it applies before any StartAsync call.
        DashScopeAuth.EnsureDashScopeUrl(options.Url);
    }

    /// <summary>当前 task_id；未 Start 时为 null。</summary>
    public string? TaskId => _connection?.TaskId;

    /// <summary>用量（完成后可读）。</summary>
    public SynthesisUsage? Usage { get; private set; }

    /// <summary>发起 run-task 并等待启动（状态 Idle → Running；一个实例只跑一个任务）。</summary>
    public async Task StartAsync(string text, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("待合成文本不能为空。", nameof(text));
        // The state is claimed before any connection is created; a losing or repeated caller gets
        // StateInvalid and opens nothing.
        if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
            throw new DashScopeException(DashScopeErrorCode.StateInvalid,
                $"当前状态不允许 StartAsync（TaskId={TaskId}）。一个实例只跑一个任务。");
        // Callbacks are attached before the connection starts, so frames or results that arrive
        // during start already reach the events.
        var connection = new TaskProtocolConnection(
            new Uri(_options.Url),
            DashScopeAuth.ResolveApiKey(_options.ApiKey),
            _options.WorkspaceId,
            _options.ConnectTimeout)
        {
            OnResultGenerated = HandleResultGenerated,
            OnBinary = data => AudioReceived?.Invoke(this, data),
            OnFault = args => Failed?.Invoke(this, args),
        };
        // Stored before the start is awaited, so CancelAsync and TaskId can reach the connection
        // while it is starting.
        _connection = connection;
        try
        {
            await connection.StartAsync(
                BuildRunTaskPayload(_options, text),
                _options.StartTimeout,
                ct,
                "out").ConfigureAwait(false);
        }
        catch
        {
            // Rolling the state back to idle and disposing the connection lets the caller try
            // StartAsync again on the same instance.
            Interlocked.Exchange(ref _state, 0);
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        SynthesisStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>等待合成完成并读取用量。</summary>
    public async Task WaitFinishedAsync(CancellationToken ct = default)
    {
        // Throws StateInvalid when StartAsync was never called.
        JsonObject finishedPayload = await (_connection
                ?? throw new DashScopeException(DashScopeErrorCode.StateInvalid, "任务未启动（先 StartAsync）。"))
            .WaitFinishedAsync(_options.StopTimeout, ct)
            .ConfigureAwait(false);
        Usage = CosyVoiceSpeechSynthesizer.ParseUsage(finishedPayload);
        RaiseSynthesisCompleted();
    }

    /// <summary>取消当前任务。</summary>
    public Task CancelAsync() => _connection?.CancelAsync() ?? Task.CompletedTask;

    /// <summary>合成文本并返回完整音频字节（多帧累积）。</summary>
    public async Task<byte[]> SynthesizeAsync(string text, CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await foreach (ReadOnlyMemory<byte> chunk in StreamAudioAsync(text, ct).ConfigureAwait(false))
            ms.Write(chunk.Span);
        return ms.ToArray();
    }

    /// <summary>流式合成（yield 音频 chunk）；句级时间戳单列事件 SentenceTimestamps。</summary>
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> StreamAudioAsync(
        string text, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // StartAsync 后把回调转 channel 并 yield。
        Channel<ReadOnlyMemory<byte>> channel = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
        // Asynchronous continuations keep a connection callback that sets the result from running
        // the consumer's code inline on its own thread.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        DashScopeException? failure = null;
        EventHandler<ReadOnlyMemory<byte>>? onAudio = (_, data) => channel.Writer.TryWrite(data);
        EventHandler? onDone = (_, _) => completed.TrySetResult();
        EventHandler<DashScopeErrorEventArgs>? onFail = (_, e) =>
        {
            // Prefers the DashScopeException carried by the event args; otherwise builds one from
            // the error code and server message, with a generic message when the server sent none.
            failure = e.InnerException as DashScopeException ?? new DashScopeException(
                e.Code, e.ServerErrorMessage ?? "合成失败。", serverErrorCode: e.ServerErrorCode, taskId: e.TaskId);
            completed.TrySetResult();
            // Completing the writer makes WaitToReadAsync return false, which ends the read loop.
            channel.Writer.TryComplete();
        };
        AudioReceived += onAudio;
        SynthesisCompleted += onDone;
        Failed += onFail;
        try
        {
            // Handlers are attached before the start, so no early frame is missed.
            await StartAsync(text, ct).ConfigureAwait(false);
            // Not awaited: waiting for the finish runs alongside the read loop, so frames are
            // yielded as they arrive.
            _ = WaitFinishedInBackgroundAsync();
            while (await channel.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                // Once completion or failure is signalled, stop after draining what is already
                // buffered instead of waiting for the writer to close. The flag is read before
                // draining, so a frame that arrives just before completion is not left behind.
                bool done = completed.Task.IsCompleted;
                while (channel.Reader.TryRead(out ReadOnlyMemory<byte> chunk))
                    yield return chunk;
                if (done) break;
            }
            // Failure is rethrown only after every buffered frame has been yielded.
            if (failure is not null) throw failure;
        }
        finally
        {
            // Runs even when the consumer stops iterating early or cancels, so handlers never pile
            // up on the instance.
            AudioReceived -= onAudio;
            SynthesisCompleted -= onDone;
            Failed -= onFail;
        }

        // Turns any other exception into a NetworkError DashScopeException unless a failure is
        // already recorded, and always completes the writer so the reader stops.
        async Task WaitFinishedInBackgroundAsync()
        {
            try { await WaitFinishedAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) { failure ??= ex as DashScopeException ?? new DashScopeException(DashScopeErrorCode.NetworkError, ex.Message, innerException: ex); completed.TrySetResult(); }
            finally { channel.Writer.TryComplete(); }
        }
    }

    private void HandleResultGenerated(JsonObject payload)
    {
        // Copied to a local so an unsubscribe between the check and the call cannot leave it null;
        // JSON is not read when nobody listens.
        EventHandler<SambertSentenceEventArgs>? handler = SentenceTimestamps;
        if (handler is null) return;
        JsonNode? sentence = JsonRead.Prop(JsonRead.Prop(payload, "output"), "sentence");
        // For example, output.sentence with begin_time 0 and end_time 1200 plus usage.characters 8
        // yields args (0, 1200, words node, 8).
        handler(this, new SambertSentenceEventArgs(
            JsonRead.AsInt(JsonRead.Prop(sentence, "begin_time")),
            JsonRead.AsInt(JsonRead.Prop(sentence, "end_time")),
            JsonRead.Prop(sentence, "words"),
            JsonRead.AsInt(JsonRead.Prop(JsonRead.Prop(payload, "usage"), "characters"))));
    }

    private void RaiseSynthesisCompleted()
    {
        if (Interlocked.CompareExchange(ref _completedRaised, 1, 0) == 0)
            SynthesisCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>释放。</summary>
    public async ValueTask DisposeAsync()
    {
        // Does nothing if StartAsync was never called.
        TaskProtocolConnection? connection = _connection;
        if (connection is null) return;
        await connection.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>构造 run-task payload（Sambert）：volume/rate/pitch 仅在取值有效时出现；
    /// 时间戳开关总是下发（未设置时为 false）。</summary>
    internal static JsonObject BuildRunTaskPayload(SambertSynthesizerOptions o, string text) => JsonNode.Parse(JsonBuilder.Build(w =>
    {
        // The JSON is written with a writer and then parsed back into a JsonObject for the
        // connection.
        w.WriteStartObject();
        w.WriteString("task_group", "audio");
        w.WriteString("task", "tts");
        w.WriteString("function", "SpeechSynthesizer");
        w.WriteString("model", o.Model);
        w.WriteStartObject("input");
        w.WriteString("text", text);
        w.WriteEndObject();
        w.WriteStartObject("parameters");
        w.WriteString("text_type", "PlainText");
        w.WriteString("format", o.Format);
        w.WriteNumber("sample_rate", o.SampleRate);
        // Volume 0 is sent, but rate and pitch must be above 0; for example Volume=0, Rate=null,
        // Pitch=1.2 writes volume 0 and pitch 1.2 and omits rate.
        if (o.Volume is { } v && v >= 0) w.WriteNumber("volume", v);
        if (o.Rate is { } r && r > 0) w.WriteNumber("rate", r);
        if (o.Pitch is { } p && p > 0) w.WriteNumber("pitch", p);
        // An unset flag is sent as false rather than left out.
        w.WriteBoolean("word_timestamp_enabled", o.WordTimestampEnabled.GetValueOrDefault());
        w.WriteBoolean("phoneme_timestamp_enabled", o.PhonemeTimestampEnabled.GetValueOrDefault());
        // Extra raw parameters are merged after the built-in ones, inside the parameters object.
        JsonBuilder.MergeRawObject(w, o.ExtraParametersJson);
        w.WriteEndObject();
        w.WriteEndObject();
    }))!.AsObject();
}
