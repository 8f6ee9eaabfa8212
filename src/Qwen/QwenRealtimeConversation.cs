/*
 * Defines the options, turn-detection modes and usage summary for a Qwen realtime voice
 * conversation, plus the session class that drives it. The constructor refuses Live-dialect models
 * and builds a channel addressed by BuildUrl; ConnectAsync sends the frame from BuildSessionUpdate
 * and raises SessionReady. Callers then append audio, commit it, request responses and send
 * conversation items or function-call results, each as a JSON frame through the channel.
 * HandleServerEvent routes incoming frames to typed events, and response.done is split into
 * function-call events followed by one QwenResponseSummary. FinishAsync sends session.finish, and
 * _state guards connect and finish against reuse.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using DashScope.Internal;

namespace DashScope.Qwen;

/// <summary>用户结束当前轮次的方式。</summary>
public enum QwenTurnDetectionMode {
    /// <summary>服务端 VAD：静音/说话事件自动产生语音边界。</summary>
    ServerVad,
    /// <summary>服务端 SmartTurn：由服务端提交当前轮次。</summary>
    SmartTurn,
    /// <summary>禁用 VAD：客户端显式追加音频并提交/触发响应。</summary>
    PushToTalk
}

/// <summary>Qwen 实时会话 options（方言 session.update / input_audio_buffer.append / session.finish）。</summary>
public sealed class QwenRealtimeConversationOptions {
    /// <summary>
    /// The model is not part of this default endpoint; BuildUrl appends it as a query parameter.
    /// </summary>
    public string Url { get; set; } = "wss://dashscope.aliyuncs.com/api-ws/v1/realtime";
    public string Model { get; set; } = "qwen-audio-3.1-realtime-plus";
    public string? ApiKey { get; set; }
    public string? WorkspaceId { get; set; }
    /// <summary>
    /// Defaults to both text and audio; the list is passed to JsonBuilder.StrArray as given.
    /// </summary>
    public IList<string>? Modalities { get; set; } = new List<string> { "text", "audio" };
    public string? Voice { get; set; }
    public bool? EnableSpeechEmotion { get; set; }
    public string? Instructions { get; set; }
    public int? MaxHistoryTurns { get; set; }
    public string? ToolsJson { get; set; }
    /// <summary>
    /// ServerVad is also what writeTurn falls back to for any value not matched by its explicit
    /// cases.
    /// </summary>
    public QwenTurnDetectionMode TurnDetectionMode { get; set; } = QwenTurnDetectionMode.ServerVad;
    public double? VadThreshold { get; set; }
    /// <summary>
    /// Read only in the server_vad branch of writeTurn, where null becomes 800 ms.
    /// </summary>
    public int? VadSilenceMs { get; set; }
    /// <summary>
    /// ConnectTimeout goes to the channel constructor, StartTimeout to the channel connect together
    /// with session.update, StopTimeout to the channel finish.
    /// </summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>结束行为覆盖；null 按 ModelRouting 决定。</summary>
    public QwenRealtimeFinishMode? FinishMode { get; set; }
}

/// <summary>Qwen 实时会话：session.update 方言，非 Live 式 session.input_audio.append。</summary>
public sealed class QwenRealtimeConversation : IAsyncDisposable {
    private readonly QwenRealtimeConversationOptions _options;
    private readonly QwenRealtimeChannel _channel;
    /// <summary>
    /// ConnectAsync moves 0 to 1, a failed connect moves 1 back to 0, and FinishAsync and
    /// DisposeAsync set 2, which is final.
    /// </summary>
    private int _state; // 0=初始 1=已连接 2=已关闭/释放

    public event EventHandler<string>? SessionReady;
    public event EventHandler<QwenSpeechEventArgs>? UserSpeechStarted;
    public event EventHandler<QwenSpeechEventArgs>? UserSpeechStopped;
    public event EventHandler<QwenTranscriptEventArgs>? UserTranscriptUpdated;
    public event EventHandler<QwenTranscriptEventArgs>? UserTranscriptCompleted;
    public event EventHandler<QwenTextDeltaEventArgs>? AssistantTextDelta;
    public event EventHandler<QwenTranscriptEventArgs>? AssistantTextCompleted;
    public event EventHandler<QwenAudioChunkEventArgs>? AssistantAudioChunk;
    public event EventHandler? AssistantAudioCompleted;
    public event EventHandler<QwenFunctionCallEventArgs>? FunctionCallReceived;
    public event EventHandler<QwenResponseSummary>? ResponseCompleted;
    public event EventHandler<QwenServerEventArgs>? RawServerEvent;
    public event EventHandler<DashScopeErrorEventArgs>? ErrorOccurred;

    public QwenRealtimeConversation(QwenRealtimeConversationOptions options) {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        DashScopeAuth.EnsureDashScopeUrl(options.Url);
        // Live-dialect models are rejected with IllegalParam before any channel is created, so no
        // connection is ever attempted for them.
        if (ModelRouting.IsQwenAudioLiveModel(options.Model)) {
            throw new DashScopeException(DashScopeErrorCode.IllegalParam,
                $"{options.Model} 属于 Live 全双工方言（session.input_audio.append / session.close），请改用 DashScope.Qwen.QwenLiveConversation。");
        }
        _channel = new QwenRealtimeChannel(BuildUrl(options.Url, options.Model),
            DashScopeAuth.ResolveApiKey(options.ApiKey), options.WorkspaceId, options.ConnectTimeout) {
            OnServerEvent = HandleServerEvent,
            OnFault = args => ErrorOccurred?.Invoke(this, args)
        };
    }

    public string? SessionId => _channel.SessionId;

    public Task ConnectAsync(CancellationToken ct = default) {
        // Only the first call from state 0 proceeds. A second call while connecting or connected,
        // or any call after disposal, throws StateInvalid.
        if (Interlocked.CompareExchange(ref _state, 1, 0) != 0) {
            throw new DashScopeException(DashScopeErrorCode.StateInvalid, "会话已建立或已释放。");
        }
        return ConnectCoreAsync(ct);
    }

    private async Task ConnectCoreAsync(CancellationToken ct) {
        try {
            await _channel.ConnectAsync(BuildSessionUpdate(_options), _options.StartTimeout, ct).ConfigureAwait(false);
        } catch {
            // Resetting to 0 on any failure, cancellation included, lets the caller retry
            // ConnectAsync, unless a dispose or finish meanwhile set the state to 2.
            Interlocked.CompareExchange(ref _state, 0, 1);
            throw;
        }
        SessionReady?.Invoke(this, _channel.SessionId!);
    }

    /// <summary>
    /// Raw PCM bytes become base64 text in the "audio" field of an input_audio_buffer.append frame.
    /// </summary>
    public Task AppendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken ct = default) {
        var frame = QwenEventFrames.Build("input_audio_buffer.append",
            w => w.WriteString("audio", Convert.ToBase64String(pcm.Span)));
        return _channel.SendRawEventAsync(frame, ct);
    }

    /// <summary>
    /// The class never sends a commit on its own, so in PushToTalk mode the caller decides when
    /// buffered audio ends a turn.
    /// </summary>
    public Task CommitAudioAsync(CancellationToken ct = default)
        => _channel.SendRawEventAsync(QwenEventFrames.Simple("input_audio_buffer.commit"), ct);

    /// <summary>
    /// Null options send a bare response.create; otherwise the object is serialized and embedded
    /// raw, so {"modalities":["text"]} becomes the value of "response".
    /// </summary>
    public Task CreateResponseAsync(JsonObject? responseOptions = null, CancellationToken ct = default) {
        string frame = responseOptions == null
            ? QwenEventFrames.Simple("response.create")
            : QwenEventFrames.Build("response.create", w => {
                w.WritePropertyName("response");
                w.WriteRawValue(responseOptions.ToJsonString());
            });
        return _channel.SendRawEventAsync(frame, ct);
    }

    public Task SendItemAsync(JsonObject item, CancellationToken ct = default) {
        // The item is serialized with ToJsonString and written raw under "item"; its shape is not
        // checked here.
        var frame = QwenEventFrames.Build("conversation.item.create", w => {
            w.WritePropertyName("item");
            w.WriteRawValue(item.ToJsonString());
        });
        return _channel.SendRawEventAsync(frame, ct);
    }

    public Task SendFunctionCallOutputAsync(string callId, string outputJson, CancellationToken ct = default) {
        // outputJson is stored as a JSON string value, so it travels escaped rather than as a
        // nested object: {"ok":true} is sent as the string "{\"ok\":true}".
        var item = new JsonObject {
            ["type"] = "function_call_output",
            ["call_id"] = callId,
            ["output"] = outputJson
        };
        return SendItemAsync(item, ct);
    }

    public Task SendRawEventAsync(string frameJson, CancellationToken ct = default)
        => _channel.SendRawEventAsync(frameJson, ct);

    public async Task FinishAsync(CancellationToken ct = default) {
        // Finishing after close or disposal returns without sending; the state becomes 2 only if
        // the channel finish completes, so a throwing finish can be retried.
        if (_state == 2) {
            return;
        }
        await _channel.FinishAsync(
            QwenEventFrames.Simple("session.finish"), FinishMode, _options.StopTimeout, ct).ConfigureAwait(false);
        Interlocked.Exchange(ref _state, 2);
    }

    /// <summary>
    /// An explicit option wins over the mode ModelRouting derives from the model name.
    /// </summary>
    public QwenRealtimeFinishMode FinishMode => _options.FinishMode ?? ModelRouting.GetRealtimeFinishMode(_options.Model);

    /// <summary>
    /// Delegates directly to the channel and leaves _state unchanged.
    /// </summary>
    public Task AbortAsync() => _channel.AbortAsync();

    private void HandleServerEvent(string type, JsonObject root) {
        switch (type) {
            case "input_audio_buffer.speech_started":
                // Speech boundaries report audio_start_ms or audio_end_ms; a missing offset is
                // reported as 0, not null.
                UserSpeechStarted?.Invoke(this, new QwenSpeechEventArgs(
                    JsonRead.AsLong(JsonRead.Prop(root, "audio_start_ms")) ?? 0,
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            case "input_audio_buffer.speech_stopped":
                UserSpeechStopped?.Invoke(this, new QwenSpeechEventArgs(
                    JsonRead.AsLong(JsonRead.Prop(root, "audio_end_ms")) ?? 0,
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            case "conversation.item.input_audio_transcription.delta":
            case "conversation.item.input_audio_transcription.text": {
                // A non-empty "text" wins, otherwise "stash", otherwise an empty string; text ""
                // with stash "ok" yields "ok".
                var delta = JsonRead.AsString(JsonRead.Prop(root, "text"));
                var stash = JsonRead.AsString(JsonRead.Prop(root, "stash"));
                UserTranscriptUpdated?.Invoke(this, new QwenTranscriptEventArgs(
                    !string.IsNullOrEmpty(delta) ? delta : (stash ?? string.Empty),
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            }
            case "conversation.item.input_audio_transcription.completed":
                UserTranscriptCompleted?.Invoke(this, new QwenTranscriptEventArgs(
                    JsonRead.AsString(JsonRead.Prop(root, "transcript")) ?? string.Empty,
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            case "response.audio_transcript.delta":
            case "response.text.delta":
                AssistantTextDelta?.Invoke(this, new QwenTextDeltaEventArgs(
                    JsonRead.AsString(JsonRead.Prop(root, "delta")) ?? string.Empty,
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            case "response.audio_transcript.text":
            case "response.text.text":
                // These variants read "text" instead of "delta" but raise the same
                // AssistantTextDelta event.
                AssistantTextDelta?.Invoke(this, new QwenTextDeltaEventArgs(
                    JsonRead.AsString(JsonRead.Prop(root, "text")) ?? string.Empty,
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            case "response.audio_transcript.done":
            case "response.text.done":
                // The fallback to "text" happens only when "transcript" is null; an empty
                // transcript is used as is.
                AssistantTextCompleted?.Invoke(this, new QwenTranscriptEventArgs(
                    JsonRead.AsString(JsonRead.Prop(root, "transcript"))
                    ?? JsonRead.AsString(JsonRead.Prop(root, "text")) ?? string.Empty,
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            case "response.audio.delta": {
                var delta = JsonRead.AsString(JsonRead.Prop(root, "delta"));
                // Missing or empty deltas raise no chunk; invalid base64 throws FormatException
                // out of this handler.
                if (!string.IsNullOrEmpty(delta)) {
                    AssistantAudioChunk?.Invoke(this, new QwenAudioChunkEventArgs(Convert.FromBase64String(delta)));
                }
                return;
            }
            case "response.audio.done":
                AssistantAudioCompleted?.Invoke(this, EventArgs.Empty);
                return;
            case "response.done":
                // Kept separate because one response.done can yield several function-call events
                // as well as the summary.
                HandleResponseDone(root);
                return;
            case "error": {
                var err = JsonRead.Prop(root, "error");
                // Server errors share ErrorOccurred with channel faults, tagged ServerError with
                // the session id as TaskId.
                ErrorOccurred?.Invoke(this, new DashScopeErrorEventArgs {
                    Code = DashScopeErrorCode.ServerError,
                    ServerErrorCode = JsonRead.AsString(JsonRead.Prop(err, "code")),
                    ServerErrorMessage = JsonRead.AsString(JsonRead.Prop(err, "message")),
                    TaskId = SessionId
                });
                return;
            }
            default:
                // Any type not matched above arrives here with its parsed root.
                RawServerEvent?.Invoke(this, new QwenServerEventArgs(type, root));
                return;
        }
    }

    /// <summary>
    /// Walks response.output in array order, raising FunctionCallReceived once per item typed
    /// function_call, all before ResponseCompleted; if output is not a JSON array only the summary
    /// is raised.
    /// </summary>
    private void HandleResponseDone(JsonObject root) {
        var response = JsonRead.Prop(root, "response");
        var usage = JsonRead.Prop(response, "usage");
        var output = JsonRead.Prop(response, "output") as JsonArray;
        if (output != null) {
            foreach (var item in output) {
                if (JsonRead.AsString(JsonRead.Prop(item, "type")) == "function_call") {
                    FunctionCallReceived?.Invoke(this, new QwenFunctionCallEventArgs(
                        JsonRead.AsString(JsonRead.Prop(item, "call_id")) ?? string.Empty,
                        JsonRead.AsString(JsonRead.Prop(item, "name")),
                        JsonRead.AsString(JsonRead.Prop(item, "arguments"))));
                }
            }
        }
        // Status and failure reason come from the response object, token counts from
        // response.usage and its nested details objects.
        ResponseCompleted?.Invoke(this, new QwenResponseSummary {
            Status = JsonRead.AsString(JsonRead.Prop(response, "status")),
            FailureReason = QwenEventFrames.FailureReason(response),
            TotalTokens = JsonRead.AsInt(JsonRead.Prop(usage, "total_tokens")),
            InputTokens = JsonRead.AsInt(JsonRead.Prop(usage, "input_tokens")),
            OutputTokens = JsonRead.AsInt(JsonRead.Prop(usage, "output_tokens")),
            AudioInputTokens = JsonRead.AsInt(JsonRead.Prop(JsonRead.Prop(usage, "input_tokens_details"), "audio_tokens")),
            AudioOutputTokens = JsonRead.AsInt(JsonRead.Prop(JsonRead.Prop(usage, "output_tokens_details"), "audio_tokens"))
        });
    }

    internal static Uri BuildUrl(string baseUrl, string model)
        => new Uri(baseUrl + (baseUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?") +
                   "model=" + Uri.EscapeDataString(model));

    internal static string BuildSessionUpdate(QwenRealtimeConversationOptions o) {
        // SmartTurn writes only its type, PushToTalk writes an explicit JSON null rather than
        // omitting turn_detection, and every other value writes server_vad with threshold and
        // silence.
        void writeTurn(Utf8JsonWriter w) {
            switch (o.TurnDetectionMode) {
                case QwenTurnDetectionMode.SmartTurn: {
                    w.WriteStartObject("turn_detection");
                    w.WriteString("type", "smart_turn");
                    w.WriteEndObject();
                    break;
                }
                case QwenTurnDetectionMode.PushToTalk:
                    w.WriteNull("turn_detection");
                    break;
                default:
                    w.WriteStartObject("turn_detection");
                    w.WriteString("type", "server_vad");
                    JsonBuilder.Real(w, "threshold", o.VadThreshold);
                    // A null VadSilenceMs becomes 800, so server_vad always sends a silence
                    // duration here.
                    JsonBuilder.Num(w, "silence_duration_ms", o.VadSilenceMs ?? 800);
                    w.WriteEndObject();
                    break;
            }
        }
        return QwenEventFrames.Build("session.update", w => {
            w.WriteStartObject("session");
            JsonBuilder.StrArray(w, "modalities", o.Modalities);
            JsonBuilder.Str(w, "voice", o.Voice);
            JsonBuilder.Bool(w, "enable_speech_emotion", o.EnableSpeechEmotion);
            JsonBuilder.Str(w, "instructions", o.Instructions);
            JsonBuilder.Num(w, "max_history_turns", o.MaxHistoryTurns);
            // ToolsJson is handed to JsonBuilder.Raw as text and is not parsed in this class.
            JsonBuilder.Raw(w, "tools", o.ToolsJson);
            writeTurn(w);
            w.WriteEndObject(); // session
        });
    }

    public async ValueTask DisposeAsync() {
        // Setting 2 before disposing the channel makes later ConnectAsync calls throw and
        // FinishAsync return at once, and keeps a failing in-flight connect from resetting the
        // state to 0.
        Interlocked.Exchange(ref _state, 2);
        await _channel.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>最近一次 response.done 摘要（用量与状态）。</summary>
public sealed class QwenResponseSummary {
    /// <summary>
    /// Each response.done builds a new instance; every count is nullable and filled from whatever
    /// JsonRead.AsInt returns for its usage field.
    /// </summary>
    public string? Status { get; init; }
    public string? FailureReason { get; init; }
    public int? TotalTokens { get; init; }
    public int? InputTokens { get; init; }
    public int? OutputTokens { get; init; }
    public int? AudioInputTokens { get; init; }
    public int? AudioOutputTokens { get; init; }
}
