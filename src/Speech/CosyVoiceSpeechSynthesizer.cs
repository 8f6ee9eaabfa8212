/*
 * Streams text to a DashScope speech-synthesis task over a duplex task-protocol connection and
 * surfaces the returned audio and sentence progress as events. The constructor wires the
 * connection's callbacks to those events, then StartAsync sends the run-task payload,
 * SendTextAsync sends continue-task messages, and StopAsync finishes the task and reads usage. The
 * field _state enforces that order and is changed with Interlocked. StreamAudioAsync and
 * SynthesizeAsync drive that whole sequence themselves: they subscribe to the events and turn the
 * callbacks into an async stream of audio blocks.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using DashScope.Internal;

namespace DashScope.Speech;

/// <summary>
/// CosyVoice/Qwen 语音合成（<c>SpeechSynthesizer</c>）duplex 流式。
/// 对应 dashscope-sdk-dotnet 的 CosyVoiceSpeechSynthesizer。
/// 泛型 <c>function</c> 协议（参数名可插拔）。
/// 生命周期异步：StartAsync → SendTextAsync(s) → StopAsync。
/// </summary>
public sealed class CosyVoiceSpeechSynthesizer : IAsyncDisposable
{
    private readonly CosyVoiceSynthesizerOptions _options;
    private readonly TaskProtocolConnection _connection;

    /// <summary>0=未开始，1=活跃，2=已停止；保护 Start/Send/Stop 的并发调用。</summary>
    private int _state;
    /// <summary>
    /// Set to 1 by the first RaiseSynthesisCompleted call and never reset, so SynthesisCompleted
    /// fires at most once for the life of the instance.
    /// </summary>
    private int _synthesisCompletedRaised;

    public event EventHandler? SynthesisStarted;
    /// <summary>合成出的音频块。</summary>
    public event EventHandler<ReadOnlyMemory<byte>>? AudioReceived;
    public event EventHandler<SynthesisSentenceEventArgs>? SentenceProgress;
    public event EventHandler? SynthesisCompleted;
    public event EventHandler<DashScopeErrorEventArgs>? Failed;

    public CosyVoiceSpeechSynthesizer(CosyVoiceSynthesizerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // The URL is checked before the connection is built, so an invalid URL throws before any
        // connection object exists.
        DashScopeAuth.EnsureDashScopeUrl(options.Url);
        _connection = new TaskProtocolConnection(
            new Uri(options.Url),
            DashScopeAuth.ResolveApiKey(options.ApiKey),
            options.WorkspaceId,
            options.ConnectTimeout)
        {
            OnResultGenerated = HandleResultGenerated,
            OnBinary = data => AudioReceived?.Invoke(this, data),
            OnFault = args => Failed?.Invoke(this, args),
        };
    }

    public string? TaskId => _connection.TaskId;
    /// <summary>task-finished 后填充的计量信息。</summary>
    public SynthesisUsage? Usage { get; private set; }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Only a 0 to 1 transition succeeds, so a second StartAsync, whether concurrent or after a
        // stop, throws instead of opening another task.
        if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
        {
            throw new DashScopeException(DashScopeErrorCode.StateInvalid,
                $"当前状态不允许 StartAsync（TaskId={TaskId}）。");
        }
        var payload = BuildRunTaskPayload(_options);
        try
        {
            await _connection.StartAsync(payload, _options.StartTimeout, ct, "duplex").ConfigureAwait(false);
        }
        catch
        {
            // Reverting to 0 after a failed start lets the caller retry StartAsync on the same
            // instance.
            Interlocked.Exchange(ref _state, 0);
            throw;
        }
        SynthesisStarted?.Invoke(this, EventArgs.Empty);
    }

    public Task SendTextAsync(string text, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        // This is a plain read with no state change, so sends are accepted only between a
        // successful start and the beginning of StopAsync.
        if (_state != 1)
        {
            throw new DashScopeException(DashScopeErrorCode.StateInvalid,
                "合成任务未就绪（需 StartAsync 成功后、StopAsync 之前送文本）。");
        }
        var json = JsonBuilder.Build(w =>
        {
            w.WriteStartObject();
            w.WriteStartObject("header");
            w.WriteString("action", "continue-task");
            // TaskId is expected to be set here because state 1 is only kept after the
            // connection's StartAsync has completed.
            w.WriteString("task_id", TaskId!);
            w.WriteString("streaming", "duplex");
            w.WriteEndObject();
            w.WriteStartObject("payload");
            w.WriteStartObject("input");
            w.WriteString("text", text);
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteEndObject();
        });
        return _connection.SendTextAsync(json, ct);
    }

    /// <summary>
    /// 结束合成（发 finish-task、等 task-finished）。
    /// 状态既非活跃也非已停止时抛 <see cref="DashScopeErrorCode.StateInvalid"/>。
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        // State 2 is accepted, so calling StopAsync again after a stop is not rejected and sends
        // another finish request.
        if (_state != 1 && _state != 2)
        {
            throw new DashScopeException(DashScopeErrorCode.StateInvalid,
                $"当前状态不允许 StopAsync（TaskId={TaskId}）。");
        }

        // Moving to 2 before awaiting the finish makes any SendTextAsync issued from this point
        // throw.
        Interlocked.Exchange(ref _state, 2);
        // The finished payload's usage, if present, becomes Usage before SynthesisCompleted is
        // raised, so completion handlers can read it.
        var finished = await _connection.FinishAsync(null, _options.StopTimeout, ct).ConfigureAwait(false);
        Usage = ParseUsage(finished);
        RaiseSynthesisCompleted();
    }

    public async Task CancelSynthesisKeepConnectionAsync(CancellationToken ct = default)
    {
        // Sends finish with the "cancel" argument and neither checks nor changes _state.
        var finished = await _connection.FinishAsync(
            "cancel", _options.StopTimeout, ct).ConfigureAwait(false);
        Usage = ParseUsage(finished);
        RaiseSynthesisCompleted();
    }

    /// <summary>断开连接（会话即丢弃）。</summary>
    public Task CancelAsync() => _connection.CancelAsync();

    private void RaiseSynthesisCompleted()
    {
        // Only the first caller to swap the flag from 0 to 1 raises the event, whether it is
        // StopAsync or the cancel path.
        if (Interlocked.CompareExchange(ref _synthesisCompletedRaised, 1, 0) == 0)
        {
            SynthesisCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    internal static SynthesisUsage? ParseUsage(JsonObject finishedPayload)
    {
        var usage = JsonRead.Prop(finishedPayload, "usage");
        if (usage is null)
        {
            return null;
        }
        var u = new SynthesisUsage
        {
            InputTokens = JsonRead.AsInt(JsonRead.Prop(usage, "input_tokens")),
            OutputTokens = JsonRead.AsInt(JsonRead.Prop(usage, "output_tokens")),
            TotalTokens = JsonRead.AsInt(JsonRead.Prop(usage, "total_tokens")),
            Characters = JsonRead.AsInt(JsonRead.Prop(usage, "characters")),
        };
        // The chain yields null only when all four counters are missing. For example, usage
        // {"characters": 12} returns an object with Characters = 12, while an empty usage object
        // returns null.
        return (u.InputTokens ?? u.OutputTokens ?? u.TotalTokens ?? u.Characters) is null ? null : u;
    }

    /// <summary>
    /// 一次性合成：收集 <see cref="StreamAudioAsync"/> 产出的全部音频块并合并返回。
    /// </summary>
    public async Task<byte[]> SynthesizeAsync(IEnumerable<string> segments, TimeSpan? sendInterval = null, CancellationToken ct = default)
    {
        // The whole audio is buffered in memory, so memory use grows with the length of the
        // synthesis.
        using var ms = new MemoryStream();
        await foreach (var block in StreamAudioAsync(segments, sendInterval, ct).ConfigureAwait(false))
        {
            ms.Write(block.Span);
        }
        return ms.ToArray();
    }


    /// <summary>
    /// duplex 流式合成：边合成边产出音频块。
    /// 各段文本之间间隔 <paramref name="sendInterval"/>（默认 200ms）。
    /// </summary>
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> StreamAudioAsync(
        IEnumerable<string> segments,
        TimeSpan? sendInterval = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Unbounded, so the connection callback never waits on a slow consumer, and blocks queue
        // until the iterator reads them.
        var channel = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
        // Continuations run asynchronously so that completing this from an event callback does not
        // run waiting code inline on the connection thread.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // This variable is shared by OnFailed and SendSegmentsAsync, and it is thrown after the
        // stream has been drained.
        DashScopeException? failure = null;

        void OnAudio(object? _, ReadOnlyMemory<byte> data) => channel.Writer.TryWrite(data);
        void OnCompleted(object? _, EventArgs __) => completed.TrySetResult();
        void OnFailed(object? _, DashScopeErrorEventArgs e)
        {
            // A server-side fault sets failure unconditionally and ends both the completion signal
            // and the channel, which stops the reader loop.
            failure = e.InnerException as DashScopeException
                      ?? new DashScopeException(e.Code, e.ServerErrorMessage ?? "合成失败。",
                          e.ServerErrorCode, null, e.TaskId);
            completed.TrySetResult();
            channel.Writer.TryComplete(null);
        }

        async Task SendSegmentsAsync(IEnumerable<string> segs, TimeSpan interval, CancellationToken token)
        {
            try
            {
                foreach (var segment in segs)
                {
                    await SendTextAsync(segment, token).ConfigureAwait(false);
                    // A zero or negative interval skips the delay. Otherwise the default pause is
                    // 200 ms after each segment, including the last one, before StopAsync.
                    if (interval > TimeSpan.Zero)
                    {
                        await Task.Delay(interval, token).ConfigureAwait(false);
                    }
                }
                await StopAsync(token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Keeps an earlier failure, such as a server fault already recorded by OnFailed,
                // and wraps a non-DashScope exception as NetworkError.
                failure ??= e as DashScopeException
                             ?? new DashScopeException(DashScopeErrorCode.NetworkError, e.Message, null, null, null, null, e);
            }
            finally
            {
                // Completing the writer in every case ensures WaitToReadAsync eventually returns
                // false, even when sending throws.
                channel.Writer.TryComplete(null);
            }
        }

        // The handlers are subscribed before StartAsync so that no audio or completion event
        // raised during start-up is missed.
        AudioReceived += OnAudio;
        SynthesisCompleted += OnCompleted;
        Failed += OnFailed;
        try
        {
            await StartAsync(ct).ConfigureAwait(false);
            // Not awaited yet: sending runs alongside the reader loop below, which consumes audio
            // as it arrives.
            var sendTask = SendSegmentsAsync(segments, sendInterval ?? TimeSpan.FromMilliseconds(200), ct);

            while (await channel.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                // After completion or failure has been signalled, the loop stops once the current
                // buffer is drained. The flag is read before draining, so a block that arrives just
                // before completion is still drained.
                bool done = completed.Task.IsCompleted;
                while (channel.Reader.TryRead(out var block))
                {
                    yield return block;
                }
                if (done)
                {
                    break;
                }
            }

            // Awaited after the loop so that send errors are captured in failure before the check
            // below.
            await sendTask.ConfigureAwait(false);
            if (failure is not null)
            {
                throw failure;
            }
        }
        finally
        {
            // Unsubscribing in finally also covers early disposal of the enumerator by the
            // consumer and cancellation.
            AudioReceived -= OnAudio;
            SynthesisCompleted -= OnCompleted;
            Failed -= OnFailed;
        }
    }

    private void HandleResultGenerated(JsonObject payload)
    {
        var output = JsonRead.Prop(payload, "output");
        var type = JsonRead.AsString(JsonRead.Prop(output, "type"));
        // Any other output type, or a payload without one, maps to null and produces no
        // SentenceProgress event.
        var phase = type switch
        {
            "sentence-begin" => SynthesisSentencePhase.Begin,
            "sentence-synthesis" => SynthesisSentencePhase.Synthesis,
            "sentence-end" => SynthesisSentencePhase.End,
            _ => (SynthesisSentencePhase?)null,
        };
        if (phase is null)
        {
            return;
        }
        var sentence = JsonRead.Prop(output, "sentence");
        SentenceProgress?.Invoke(this, new SynthesisSentenceEventArgs(
            phase.Value,
            JsonRead.AsInt(JsonRead.Prop(sentence, "index")) ?? 0,
            JsonRead.AsString(JsonRead.Prop(output, "original_text")),
            JsonRead.AsString(JsonRead.Prop(output, "normalized_text")),
            phase == SynthesisSentencePhase.End
                ? JsonRead.AsInt(JsonRead.Prop(JsonRead.Prop(payload, "usage"), "characters"))
                : null,
            JsonRead.Prop(sentence, "words")));
    }

    /// <summary>泛型 function 协议 run-task 载荷（校验清单→parameters）。</summary>
    internal static JsonObject BuildRunTaskPayload(CosyVoiceSynthesizerOptions o)
        => JsonNode.Parse(JsonBuilder.Build(w =>
        {
            w.WriteStartObject();
            w.WriteString("task_group", "audio");
            w.WriteString("task", "tts");
            w.WriteString("function", "SpeechSynthesizer");
            w.WriteString("model", o.Model);
            w.WriteStartObject("input");
            w.WriteEndObject();
            w.WriteStartObject("parameters");
            w.WriteString("text_type", "PlainText");
            w.WriteString("voice", o.Voice);
            w.WriteString("format", o.Format);
            w.WriteNumber("sample_rate", o.SampleRate);
            // Bounds differ by field. Volume and Seed are written when 0 or more, while Rate,
            // Pitch and BitRate need a value above 0. For example, Volume = 0 is sent but Rate = 0
            // is omitted, and null values are always omitted.
            if (o.Volume is >= 0)
            {
                w.WriteNumber("volume", o.Volume.Value);
            }
            if (o.Rate is > 0)
            {
                w.WriteNumber("rate", o.Rate.Value);
            }
            if (o.Pitch is > 0)
            {
                w.WriteNumber("pitch", o.Pitch.Value);
            }
            if (o.BitRate is > 0)
            {
                w.WriteNumber("bit_rate", o.BitRate.Value);
            }
            if (o.Seed is >= 0)
            {
                w.WriteNumber("seed", o.Seed.Value);
            }
            // These flags are always written, with false when the option is null.
            w.WriteBoolean("enable_ssml", o.EnableSsml ?? false);
            w.WriteBoolean("word_timestamp_enabled", o.WordTimestampEnabled ?? false);
            JsonBuilder.StrArray(w, "language_hints", o.LanguageHints);
            JsonBuilder.Str(w, "instruction", o.Instruction);
            w.WriteBoolean("enable_aigc_tag", o.EnableAigcTag ?? false);
            // The AIGC propagation fields are added only when EnableAigcTag is true.
            if (o.EnableAigcTag ?? false)
            {
                JsonBuilder.Str(w, "aigc_propagator", o.AigcPropagator);
                JsonBuilder.Str(w, "aigc_propagate_id", o.AigcPropagateId);
            }
            JsonBuilder.Raw(w, "hot_fix", o.HotFixJson);
            w.WriteBoolean("enable_markdown_filter", o.EnableMarkdownFilter ?? false);
            // Extra parameters are merged last, inside the parameters object.
            JsonBuilder.MergeRawObject(w, o.ExtraParametersJson);
            w.WriteEndObject();
            // The built JSON text is parsed back with JsonNode.Parse so that callers receive a
            // JsonObject.
            w.WriteEndObject();
        }))!.AsObject();

    /// <summary>
    /// Disposal is delegated entirely to the connection. Subscribed event handlers are not cleared
    /// here.
    /// </summary>
    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
