/*
 * Runs a streaming speech recognition task over a duplex WebSocket. The options are turned into a
 * run-task payload and sent while the connection is opened and the handshake completes. After
 * that, PCM frames and context messages are sent, and finish-task ends the task. Result-generated
 * frames come back through a callback, are parsed into sentence objects and are routed to the
 * begin, partial or end event. A shared integer state gates the calls: StartAsync must succeed
 * before audio can be sent, and StopAsync raises Completed at most once. TranscribePcmStreamAsync
 * chains start, send and stop, and collects the finished sentences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DashScope.Internal;

namespace DashScope.Speech;

/// <summary>
/// FunAsr 流式识别（Qwen3-ASR）句子事件：句子内容定义在 <see cref="RecognitionSentence"/> 中。
/// </summary>
public sealed class RecognitionSentenceEventArgs(RecognitionSentence sentence, JsonObject rawPayload) :
    EventArgs
{
    /// <summary>识别出的句子；一句话完结的最终结果通过 <see cref="FunAsrSpeechTranscriber.SentenceEnd"/> 通知。</summary>
    public RecognitionSentence Sentence { get; } = sentence;

    /// <summary>原始 result-generated 帧。</summary>
    public JsonObject RawPayload { get; } = rawPayload;
}

/// <summary>完成帧负载与累计 <c>usage.duration</c>（单位秒）。</summary>
public sealed class TranscriptionCompletedEventArgs : EventArgs
{
    /// <summary>usage.duration（秒）；服务未提供 usage 时为 null。</summary>
    public float? UsageDurationSeconds { get; init; }

    /// <summary>原始 task-finished 帧。</summary>
    public JsonObject? RawPayload { get; init; }
}

/// <summary>单字/英文单词级别的文字和时间戳信息。</summary>
public sealed class RecognitionWord
{
    /// <summary>词或字的文字内容。</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>标点符号。</summary>
    public string Punctuation { get; init; } = string.Empty;

    /// <summary>起始时间戳（毫秒）。</summary>
    public long BeginTimeMs { get; init; }

    /// <summary>末尾时间戳（毫秒）。</summary>
    public long? EndTimeMs { get; init; }

    /// <summary>该词是否已固定。</summary>
    public bool? Fixed { get; init; }

    /// <summary>说话人 ID（Beta）。</summary>
    public string? SpeakerId { get; init; }
}

/// <summary>语音识别结果中的一个句子（partial / end）。</summary>
public sealed class RecognitionSentence
{
    /// <summary>句子编号。</summary>
    public int SentenceId { get; init; }

    /// <summary>句子开始时间（毫秒）。</summary>
    public long BeginTimeMs { get; init; }

    /// <summary>句子结束时间（毫秒）。</summary>
    public long? EndTimeMs { get; init; }

    /// <summary>是否句子开始。</summary>
    public bool IsBegin { get; init; }

    /// <summary>是否句子结束。</summary>
    public bool IsEnd { get; init; }

    /// <summary>文本内容。</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>音频频道 ID。</summary>
    public int ChannelId { get; init; }

    /// <summary>说话人 ID（Beta）。</summary>
    public string? SpeakerId { get; init; }

    /// <summary>词级别信息。</summary>
    public IReadOnlyList<RecognitionWord> Words { get; init; } = [];

    /// <summary>候选文本（从服务端 stash 字段提取）。</summary>
    public string? StashText { get; init; }

    /// <summary>请求标识符。</summary>
    public string? RequestId { get; init; }

    /// <summary>
    /// Builds a sentence from the output object of a result frame. It returns null only when output
    /// has neither a sentence node nor a text field, so frames with no recognition content raise no
    /// event.
    /// </summary>
    internal static RecognitionSentence? Parse(JsonNode? outputNode)
    {
        JsonNode? sentenceNode = JsonRead.Prop(outputNode, "sentence");
        // Text is looked up in order: sentence.text, then output.text, then an empty string.
        string text = JsonRead.AsString(JsonRead.Prop(sentenceNode, "text")) ??
            JsonRead.AsString(JsonRead.Prop(outputNode, "text")) ??
            string.Empty;

        // This check runs after the text lookup, so a sentence node that has no text still yields
        // a sentence with an empty Text.
        if (sentenceNode is null && JsonRead.Prop(outputNode, "text") is null)
        {
            return null;
        }

        var words = new List<RecognitionWord>();
        // Words are read only when sentence.words is a JSON array; any other shape leaves Words
        // empty. For each word, a missing begin_time becomes 0, while a missing end_time or fixed
        // stays null.
        if (JsonRead.Prop(sentenceNode, "words") is JsonArray wordsNode)
        {
            foreach (JsonNode? w in wordsNode)
            {
                words.Add(new RecognitionWord
                {
                    BeginTimeMs = JsonRead.AsLong(JsonRead.Prop(w, "begin_time")) ?? 0,
                    EndTimeMs = JsonRead.AsLong(JsonRead.Prop(w, "end_time")),
                    Text = JsonRead.AsString(JsonRead.Prop(w, "text")) ?? string.Empty,
                    Punctuation = JsonRead.AsString(JsonRead.Prop(w, "punctuation")) ?? string.Empty,
                    Fixed = JsonRead.AsBool(JsonRead.Prop(w, "fixed")),
                    SpeakerId = JsonRead.AsString(JsonRead.Prop(w, "speaker_id"))
                });
            }
        }

        // The stash text is kept in StashText, apart from Text, so it never replaces the
        // sentence's main text.
        JsonNode? stashNode = JsonRead.Prop(sentenceNode, "stash");

        // The comparisons with true turn a missing or null flag into false. SentenceId and
        // ChannelId default to 0. RequestId is read from output, not from the sentence node.
        return new RecognitionSentence
        {
            SentenceId = JsonRead.AsInt(JsonRead.Prop(sentenceNode, "sentence_id")) ?? 0,
            BeginTimeMs = JsonRead.AsLong(JsonRead.Prop(sentenceNode, "begin_time")) ?? 0,
            EndTimeMs = JsonRead.AsLong(JsonRead.Prop(sentenceNode, "end_time")),
            Text = text,
            IsBegin = JsonRead.AsBool(JsonRead.Prop(sentenceNode, "sentence_begin")) == true,
            IsEnd = JsonRead.AsBool(JsonRead.Prop(sentenceNode, "sentence_end")) == true,
            ChannelId = JsonRead.AsInt(JsonRead.Prop(sentenceNode, "channel_id")) ?? 0,
            SpeakerId = JsonRead.AsString(JsonRead.Prop(sentenceNode, "speaker_id")),
            Words = words,
            StashText = JsonRead.AsString(JsonRead.Prop(stashNode, "text")),
            RequestId = JsonRead.AsString(JsonRead.Prop(outputNode, "request_id"))
        };
    }
}

/// <summary>
/// 流式识别任务的连接参数及配置项。
/// </summary>
public sealed class FunAsrTranscriberOptions
{
    /// <summary>DashScope API Key。</summary>
    public string? ApiKey { get; set; }

    /// <summary>业务空间 ID。</summary>
    public string? WorkspaceId { get; set; }

    /// <summary>WebSocket 地址。</summary>
    public string Url { get; set; } =
        "wss://dashscope.aliyuncs.com/api-ws/v1/inference";

    /// <summary>模型名称（默认 qwen-audio-3.1-asr-flash-streaming）。</summary>
    public string Model { get; set; } = "qwen-audio-3.1-asr-flash-streaming";

    /// <summary>音频格式（默认 pcm）。</summary>
    public string Format { get; set; } = "pcm";

    /// <summary>采样率 Hz。</summary>
    public int SampleRate { get; set; } = 16000;

    /// <summary>是否启用语义断句。</summary>
    public bool? SemanticPunctuationEnabled { get; set; }

    /// <summary>VAD 断句的静音时长阈值（毫秒）。</summary>
    public int? MaxSentenceSilence { get; set; }

    /// <summary>是否开启多阈值模式。</summary>
    public bool? MultiThresholdModeEnabled { get; set; }

    /// <summary>是否启用中间结果。</summary>
    public bool? IntermediateResultEnabled { get; set; }

    /// <summary>是否开启过滤语气词。</summary>
    public bool? DisfluencyRemovalEnabled { get; set; }

    /// <summary>是否保留方言。</summary>
    public bool? KeepDialect { get; set; }

    /// <summary>是否开启心跳（持续静音场景）。</summary>
    public bool? Heartbeat { get; set; }

    /// <summary>热词表 ID。</summary>
    public string? VocabularyId { get; set; }

    /// <summary>热词表（文本 → 权重）。</summary>
    public IDictionary<string, int>? Vocabulary { get; set; }

    /// <summary>识别语言提示数组。</summary>
    public IList<string>? LanguageHints { get; set; }

    /// <summary>静音过滤阈值。</summary>
    public float? SpeechNoiseThreshold { get; set; }

    /// <summary>特定词过滤器。</summary>
    public string? SpecialWordFilter { get; set; }

    /// <summary>强类型属性之外的更多参数（JSON 对象），原样合并。</summary>
    public string? ExtraParametersJson { get; set; }

    /// <summary>连接超时。</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>等 task-started 的超时。</summary>
    public TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>等 task-finished 的超时。</summary>
    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(30);
}

/// <summary>
/// FunAsr 流式识别（Qwen3-ASR）任务
/// （WebSocket 双工流式）。
/// </summary>
public sealed class FunAsrSpeechTranscriber : IAsyncDisposable
{
    /// <summary>
    /// Holds the options for the payload and for the start and stop timeouts used later. The
    /// connection holds the socket and the task id.
    /// </summary>
    private readonly FunAsrTranscriberOptions _options;
    private readonly TaskProtocolConnection _connection;

    /// <summary>
    /// Holds 0 before start or after a failed start, 1 while running (audio allowed) and 2 once
    /// stopping has begun.
    /// </summary>
    private int _state;
    /// <summary>
    /// Is set from 0 to 1 by CompareExchange, so Completed is raised at most once per instance.
    /// </summary>
    private int _completedRaised;

    /// <summary>task-started 握手成功后触发。</summary>
    public event EventHandler? TranscriberStarted;

    /// <summary>句子识别通知中标记为<b>句子开始</b>。</summary>
    public event EventHandler<RecognitionSentenceEventArgs>? SentenceBegin;

    /// <summary>中间结果事件（既非句子开始也非句子结束）。</summary>
    public event EventHandler<RecognitionSentenceEventArgs>? PartialResult;

    /// <summary>句子识别通知中标记为<b>句子结束</b>，即每一句的<b>最终结果</b>。</summary>
    public event EventHandler<RecognitionSentenceEventArgs>? SentenceEnd;

    /// <summary>终止（task-finished）时传递累计 <c>usage.duration</c>。</summary>
    public event EventHandler<TranscriptionCompletedEventArgs>? Completed;

    /// <summary>协议层错误（与 .NET 异常流并行）。</summary>
    public event EventHandler<DashScopeErrorEventArgs>? Failed;

    /// <summary>
    /// Checks the URL and resolves the API key before the connection object is created, and wires
    /// the result and fault callbacks. No network traffic happens here; faults are forwarded to
    /// Failed.
    /// </summary>
    public FunAsrSpeechTranscriber(FunAsrTranscriberOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;

        DashScopeAuth.EnsureDashScopeUrl(options.Url);
        _connection = new TaskProtocolConnection(
            new Uri(options.Url),
            DashScopeAuth.ResolveApiKey(options.ApiKey),
            options.WorkspaceId,
            options.ConnectTimeout)
        {
            OnResultGenerated = HandleResultGenerated,
            OnFault = args => Failed?.Invoke(this, args)
        };
    }

    /// <summary>当前流式任务的 <c>task_id</c>。</summary>
    public string TaskId => _connection.TaskId;

    /// <summary>连接 WebSocket 并等 task-started；起始后可调用 <see cref="SendAudioAsync"/>。</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // The atomic move from 0 to 1 lets only one caller start. A second call, or a call after
        // stopping has begun (state 2), throws.
        if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
        {
            throw new DashScopeException(DashScopeErrorCode.StateInvalid,
                $"当前状态不允许 StartAsync（TaskId={TaskId}）。");
        }

        // The payload is built from the options as they are at this moment, so later changes to
        // the options do not affect this task.
        JsonObject payload = BuildRunTaskPayload(_options);
        try
        {
            await _connection.StartAsync(payload, _options.StartTimeout,
                ct, "duplex").ConfigureAwait(false);
        }
        catch
        {
            // Any failure during connect or handshake, including a timeout or cancellation, resets
            // the state to 0 so StartAsync can be retried.
            Interlocked.Exchange(ref _state, 0);
            throw;
        }

        // Is raised only after the connection's start call has returned without an exception.
        TranscriberStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 发送音频 PCM 帧（16kHz、16bit、mono 小端序）。
    /// 推荐 20ms（<c>sample_rate / 1000 * 20 * 2</c> 字节）一帧。
    /// </summary>
    public Task SendAudioAsync(ReadOnlyMemory<byte> pcmFrame, CancellationToken ct = default)
    {
        // Only state 1 accepts audio, so frames are refused both before start and once StopAsync
        // has set state 2. At 16000 Hz, a 20 ms frame is 16 × 20 × 2 = 640 bytes.
        if (_state != 1)
        {
            throw new DashScopeException(DashScopeErrorCode.StateInvalid,
                "识别任务未就绪（需 StartAsync 成功后、StopAsync 之前送音频）。");
        }

        return _connection.SendBinaryAsync(pcmFrame, ct);
    }

    /// <summary>
    /// 发送 continue-task，携带上下文（JSON 数组）；
    /// 可以调用任意次数。
    /// </summary>
    public Task SendContextAsync(JsonArray context, CancellationToken ct = default)
    {
        // Does not check the state and uses the current TaskId in the header, so it depends on a
        // started task to carry a meaningful id.
        ArgumentNullException.ThrowIfNull(context);
        string payload = JsonBuilder.Build(w =>
        {
            w.WriteStartObject();
            w.WriteStartObject("header");
            w.WriteString("action", "continue-task");
            w.WriteString("task_id", TaskId);
            w.WriteString("streaming", "duplex");
            w.WriteEndObject();
            w.WriteStartObject("payload");
            w.WriteStartObject("input");
            w.WritePropertyName("context");
            // The array's serialized JSON is written as is to become the value of input.context.
            w.WriteRawValue(context.ToJsonString());
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteEndObject();
        });
        return _connection.SendTextAsync(payload, ct);
    }

    /// <summary>
    /// 发送 finish-task 并等待 task-finished，随后触发 <see cref="Completed"/>。
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        // Both state 1 and state 2 are accepted, so StopAsync can be called again after an earlier
        // stop attempt; state 0 throws.
        if (_state != 1 && _state != 2)
        {
            throw new DashScopeException(DashScopeErrorCode.StateInvalid,
                $"当前状态不允许 StopAsync（TaskId={TaskId}）。");
        }

        // State 2 is set before waiting for task-finished, so SendAudioAsync refuses frames while
        // finish is pending.
        Interlocked.Exchange(ref _state, 2);
        JsonObject? final = await _connection.FinishAsync(
            null, _options.StopTimeout, ct).ConfigureAwait(false);

        float? duration = null;
        // Duration is set only when a usage object is present; if usage lacks duration, the value
        // is 0, not null. For example, usage {"duration": 12.5} gives 12.5f.
        if (JsonRead.Prop(final, "usage") is { } usageNode)
        {
            duration = (float)(JsonRead.AsDouble(JsonRead.Prop(usageNode, "duration")) ?? 0);
        }

        // Prevents a repeated StopAsync from raising Completed a second time.
        if (Interlocked.CompareExchange(ref _completedRaised, 1, 0) == 0)
        {
            Completed?.Invoke(this, new TranscriptionCompletedEventArgs
            {
                UsageDurationSeconds = duration,
                RawPayload = final
            });
        }
    }

    /// <summary>发送 cancel-task 取消任务。</summary>
    public Task CancelAsync() => _connection.CancelAsync();

    /// <summary>
    /// 便捷方法：从输入 PCM 流取样，流式送入识别，收集所有 <b>句子结束</b> 的句子后返回。
    /// </summary>
    /// <param name="pcm">16kHz、16bit、mono 小端序的 PCM 数据流</param>
    /// <param name="frameMilliseconds">每帧毫秒数（默认 20）。</param>
    public async Task<IReadOnlyList<RecognitionSentence>> TranscribePcmStreamAsync(
        Stream pcm,
        int frameMilliseconds = 20,
        CancellationToken ct = default)
    {
        // The lock guards the list against SentenceEnd handlers running on whichever thread raises
        // the event.
        var sentences = new List<RecognitionSentence>();
        EventHandler<RecognitionSentenceEventArgs> collect = (_, e) =>
        {
            lock (sentences)
            {
                sentences.Add(e.Sentence);
            }
        };
        SentenceEnd += collect;
        try
        {
            await StartAsync(ct).ConfigureAwait(false);
            // Integer division by 1000 comes first, then the result is multiplied by the
            // milliseconds and by 2 bytes per 16-bit sample. For example, 16000 Hz at 20 ms gives
            // 16 × 20 × 2 = 640 bytes. Math.Max keeps at least one sample when the product is 0,
            // as it is for rates below 1000 Hz.
            int frameBytes = Math.Max(2, _options.SampleRate / 1000 * frameMilliseconds * 2);
            var buffer = new byte[frameBytes];
            int read;
            // Each read fills a whole frame unless the stream ends. The final short chunk is sent
            // with its real length, and the loop ends when a read returns 0.
            while ((read = await pcm.ReadAtLeastAsync(buffer, frameBytes,
                    throwOnEndOfStream: false, ct).ConfigureAwait(false)) > 0)
            {
                await SendAudioAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                // Waiting one frame's duration after each send paces the audio at about real time.
                await Task.Delay(frameMilliseconds, ct).ConfigureAwait(false);
            }
            // StopAsync waits for task-finished, up to StopTimeout, before the collected list is
            // returned.
            await StopAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // The collector is removed even when an exception is thrown, so repeated calls don't
            // stack handlers. On failure, the collected sentences are not returned.
            SentenceEnd -= collect;
        }

        return sentences;
    }

    /// <summary>
    /// IsEnd is checked first, so a frame marked as both begin and end goes only to SentenceEnd. A
    /// frame with neither flag is a partial result.
    /// </summary>
    private void HandleResultGenerated(JsonObject payload)
    {
        RecognitionSentence? sentence = RecognitionSentence.Parse(
            JsonRead.Prop(payload, "output"));
        if (sentence is null)
        {
            return;
        }
        var args = new RecognitionSentenceEventArgs(sentence, payload);

        if (sentence.IsEnd)
        {
            SentenceEnd?.Invoke(this, args);
        }
        else if (sentence.IsBegin)
        {
            SentenceBegin?.Invoke(this, args);
        }
        else
        {
            PartialResult?.Invoke(this, args);
        }
    }

    /// <summary>
    /// Writes the run-task JSON as text and parses it back into an object for the connection. The
    /// input object is always empty, and parameters always include format and sample_rate; each
    /// optional value is handed to a JsonBuilder helper.
    /// </summary>
    internal static JsonObject BuildRunTaskPayload(FunAsrTranscriberOptions o) =>
        JsonNode.Parse(JsonBuilder.Build(w =>
        {
            w.WriteStartObject();
            w.WriteString("task_group", "audio");
            w.WriteString("task", "asr");
            w.WriteString("function", "recognition");
            w.WriteString("model", o.Model);
            w.WriteStartObject("input");
            w.WriteEndObject();
            w.WriteStartObject("parameters");
            w.WriteString("format", o.Format);
            w.WriteNumber("sample_rate", o.SampleRate);
            JsonBuilder.Bool(w, "semantic_punctuation_enabled", o.SemanticPunctuationEnabled);
            JsonBuilder.Num(w, "max_sentence_silence", o.MaxSentenceSilence);
            JsonBuilder.Bool(w, "multi_threshold_mode_enabled", o.MultiThresholdModeEnabled);
            JsonBuilder.Bool(w, "intermediate_result_enabled", o.IntermediateResultEnabled);
            JsonBuilder.Bool(w, "disfluency_removal_enabled", o.DisfluencyRemovalEnabled);
            JsonBuilder.Bool(w, "keep_dialect", o.KeepDialect);
            JsonBuilder.Bool(w, "heartbeat", o.Heartbeat);
            JsonBuilder.Str(w, "vocabulary_id", o.VocabularyId);
            JsonBuilder.WeightMap(w, "vocabulary", o.Vocabulary);
            JsonBuilder.StrArray(w, "language_hints", o.LanguageHints);
            // The threshold is written only when it is set and greater than -2. For example, -1.5
            // is sent, while -2 or -3 is left out.
            if (o.SpeechNoiseThreshold is float n && n > -2f)
            {
                w.WriteNumber("speech_noise_threshold", n);
            }
            JsonBuilder.Str(w, "special_word_filter", o.SpecialWordFilter);
            // Extra parameters are merged last inside parameters, after all typed fields.
            JsonBuilder.MergeRawObject(w, o.ExtraParametersJson);
            w.WriteEndObject();
            w.WriteEndObject();
        }))!.AsObject();

    /// <summary>
    /// Disposes only the connection; the state field and the completion flag are left unchanged.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _connection.DisposeAsync().ConfigureAwait(false);
    }
}
