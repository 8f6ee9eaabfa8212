/*
 * Wraps a realtime WebSocket channel for qwen-audio live models. The constructor validates options
 * and wires the channel's server-event and fault callbacks. ConnectAsync sends a session.update
 * frame built from the options, and each send method serializes one client event into a JSON frame
 * for the channel. Incoming frames return through HandleServerEvent, which switches on the event
 * type, raises the matching typed event and falls back to RawServerEvent for other types. One
 * _state integer guards connecting, finishing and disposal; senders never check it and hand frames
 * straight to the channel.
 */
using System.Text.Json.Nodes;
using System.Text.Json;
using DashScope.Internal;

namespace DashScope.Qwen;

public sealed class QwenLiveConversation : IAsyncDisposable
{
    private readonly QwenLiveConversationOptions _options;
    private readonly QwenRealtimeChannel _channel;
    /// <summary>
    /// Holds 0 before connecting, 1 once a connect has been claimed or succeeded, and 2 after
    /// finishing or disposal; only ConnectCoreAsync moves it back from 1 to 0.
    /// </summary>
    private int _state;

    public event EventHandler<string>? SessionReady;
    public event EventHandler<QwenLiveDeltaEventArgs>? UserTranscriptDelta;
    public event EventHandler<QwenLiveDeltaEventArgs>? AssistantTextDelta;
    public event EventHandler<QwenLiveAudioChunkEventArgs>? AssistantAudioChunk;
    public event EventHandler<QwenLiveDelegationSummary>? DelegationCreated;
    public event EventHandler<QwenServerEventArgs>? BackendEvent;
    public event EventHandler<QwenFunctionCallEventArgs>? FunctionCall;
    public event EventHandler<QwenLiveUsageSummary>? UsageUpdated;
    public event EventHandler<QwenLiveClosedEventArgs>? Closed;
    public event EventHandler<QwenServerEventArgs>? RawServerEvent;
    public event EventHandler<DashScopeErrorEventArgs>? ErrorOccurred;

    public QwenLiveConversation(QwenLiveConversationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        DashScopeAuth.EnsureDashScopeUrl(options.Url);
        // Url and Model are checked before the channel exists, so a wrong model family fails at
        // construction instead of at connect.
        if (!ModelRouting.IsQwenAudioLiveModel(options.Model))
        {
            throw new DashScopeException(DashScopeErrorCode.IllegalParam, $"{options.Model} 不是 qwen-audio-*-live 模型。qwen-audio-*-realtime 请改用 DashScope.Qwen.QwenRealtimeConversation。");
        }

        // Responses delegation needs a model because BuildSessionUpdate writes it under
        // delegation.responses.model; null, empty and whitespace-only values are all rejected
        // here.
        if (options.Delegation == QwenLiveDelegationMode.Responses && string.IsNullOrWhiteSpace(options.ResponsesModel))
        {
            throw new DashScopeException(DashScopeErrorCode.IllegalParam, "Delegation.Responses 必须同时给出 ResponsesModel（如 qwen4-max）。");
        }

        // Server frames are routed to HandleServerEvent, and channel faults are re-raised as
        // ErrorOccurred with this conversation as the sender.
        _channel = new QwenRealtimeChannel(QwenRealtimeConversation.BuildUrl(options.Url, options.Model), DashScopeAuth.ResolveApiKey(options.ApiKey), options.WorkspaceId, options.ConnectTimeout)
        {
            OnServerEvent = HandleServerEvent,
            OnFault = args => ErrorOccurred?.Invoke(this, args)
        };
    }

    public string? SessionId => _channel.SessionId;
    public QwenLiveUsageSummary? Usage { get; private set; }
    /// <summary>
    /// When the options leave FinishMode null, the enum's default value is used.
    /// </summary>
    public QwenRealtimeFinishMode FinishMode => _options.FinishMode.GetValueOrDefault();

    public Task ConnectAsync(CancellationToken ct = default)
    {
        // Atomically claims the 0 to 1 transition so only one caller proceeds; a second call, or a
        // call after finish or dispose (state 2), throws StateInvalid.
        if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
        {
            throw new DashScopeException(DashScopeErrorCode.StateInvalid, "会话已建立或已释放。");
        }

        // ConnectAsync is not async, so the state check throws synchronously at the call site
        // rather than inside the returned task.
        return ConnectCoreAsync(ct);
    }

    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        try
        {
            // The session.update frame travels with the connect, and StartTimeout bounds that
            // step.
            await _channel.ConnectAsync(BuildSessionUpdate(_options), _options.StartTimeout, ct).ConfigureAwait(false);
        }
        catch
        {
            // A failed or cancelled connect resets the state to 0, so the same instance can call
            // ConnectAsync again. A dispose or finish meanwhile (state 2) is kept.
            Interlocked.CompareExchange(ref _state, 0, 1);
            throw;
        }

        // Raised only after a successful connect; SessionId is treated as set by then.
        SessionReady?.Invoke(this, _channel.SessionId!);
    }

    public Task AppendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken ct = default)
    {
        // PCM bytes go base64-encoded in the "audio" field, so 3 bytes become 4 characters, and an
        // empty buffer sends an empty string.
        string frame = QwenEventFrames.Build("session.input_audio.append", writer =>
        {
            writer.WriteString("audio", Convert.ToBase64String(pcm.Span));
        });
        return _channel.SendRawEventAsync(frame, ct);
    }

    /// <summary>
    /// These frames carry only a type; the server's muted and unmuted replies come back through
    /// RawServerEvent.
    /// </summary>
    public Task MuteInputAsync(CancellationToken ct = default) => _channel.SendRawEventAsync(QwenEventFrames.Simple("session.input_audio.mute"), ct);
    public Task UnmuteInputAsync(CancellationToken ct = default) => _channel.SendRawEventAsync(QwenEventFrames.Simple("session.input_audio.unmute"), ct);

    public Task SendUserTextAsync(string text, CancellationToken ct = default)
    {
        // Wraps the text as a user message with a single input_text content part, then sends it as
        // an ordinary item.
        JsonObject item = new()
        {
            ["role"] = "user",
            ["type"] = "message",
            ["content"] = new JsonArray(new JsonObject { ["type"] = "input_text", ["text"] = text })
        };
        return SendItemAsync(item, ct);
    }

    public Task SendItemAsync(JsonObject item, CancellationToken ct = default)
    {
        string frame = QwenEventFrames.Build("session.item.create", writer =>
        {
            writer.WritePropertyName("item");
            // The item is serialized and written raw, so it appears as a nested JSON object rather
            // than an escaped string.
            writer.WriteRawValue(item.ToJsonString());
        });
        return _channel.SendRawEventAsync(frame, ct);
    }

    public Task SendFunctionCallOutputAsync(string callId, string outputJson, CancellationToken ct = default)
    {
        // outputJson becomes a JSON string value, so it is escaped inside the item instead of
        // being embedded as an object like the item itself.
        JsonObject item = new()
        {
            ["type"] = "function_call_output",
            ["call_id"] = callId,
            ["output"] = outputJson
        };
        return SendItemAsync(item, ct);
    }

    /// <summary>
    /// Thinking and instruction frames differ only in their event type; both go through
    /// AppendWithDelegationAsync.
    /// </summary>
    public Task SendThinkingAsync(string delegationId, string content, long? startMs = null, long? endMs = null, CancellationToken ct = default)
        => AppendWithDelegationAsync("session.thinking.append", delegationId, content, startMs, endMs, ct);

    public Task SendInstructionAsync(string delegationId, string content, long? startMs = null, long? endMs = null, CancellationToken ct = default)
        => AppendWithDelegationAsync("session.instruction.append", delegationId, content, startMs, endMs, ct);

    public Task SendCommentaryAsync(string? delegationId = null, string? content = null, string? errorMessage = null,
        long? startMs = null, long? endMs = null, CancellationToken ct = default)
    {
        // Every argument is optional here; the "error" object with its message is written only
        // when errorMessage is not null.
        string frame = QwenEventFrames.Build("session.commentary.append", writer =>
        {
            JsonBuilder.Str(writer, "delegation_id", delegationId);
            JsonBuilder.Str(writer, "content", content);
            JsonBuilder.Num(writer, "start_ms", startMs);
            JsonBuilder.Num(writer, "end_ms", endMs);
            if (errorMessage is not null)
            {
                writer.WriteStartObject("error");
                writer.WriteString("message", errorMessage);
                writer.WriteEndObject();
            }
        });
        return _channel.SendRawEventAsync(frame, ct);
    }

    public Task AppendBackendItemAsync(JsonObject item, CancellationToken ct = default)
    {
        // Uses the same raw embedding as SendItemAsync but under the response.item.create type,
        // the backend counterpart of session.item.create.
        string frame = QwenEventFrames.Build("response.item.create", writer =>
        {
            writer.WritePropertyName("item");
            writer.WriteRawValue(item.ToJsonString());
        });
        return _channel.SendRawEventAsync(frame, ct);
    }

    public Task CreateBackendResponseAsync(JsonObject? responseOptions = null, CancellationToken ct = default)
    {
        // Without options the frame carries only its type; with options they are embedded raw
        // under "response".
        string frame = responseOptions is null ? QwenEventFrames.Simple("response.create") : QwenEventFrames.Build("response.create", writer =>
        {
            writer.WritePropertyName("response");
            writer.WriteRawValue(responseOptions.ToJsonString());
        });
        return _channel.SendRawEventAsync(frame, ct);
    }

    public Task SendRawEventAsync(string frameJson, CancellationToken ct = default) => _channel.SendRawEventAsync(frameJson, ct);

    public async Task FinishAsync(CancellationToken ct = default)
    {
        // Once finished or disposed this returns at once; the check is a plain read, not an
        // interlocked one.
        if (_state == 2)
        {
            return;
        }

        // Sends session.close and lets the channel wait according to FinishMode and StopTimeout.
        // The state becomes 2 only after this completes, so a throwing finish leaves the state
        // unchanged.
        await _channel.FinishAsync(QwenEventFrames.Simple("session.close"), FinishMode, _options.StopTimeout, ct).ConfigureAwait(false);
        Interlocked.Exchange(ref _state, 2);
    }

    public Task AbortAsync() => _channel.AbortAsync();
    /// <summary>
    /// Builds the session object from options: front model, modalities, voice, instructions, raw
    /// tools JSON, optional turn detection and the delegation block.
    /// </summary>
    internal static string BuildSessionUpdate(QwenLiveConversationOptions options) => QwenEventFrames.Build("session.update", writer =>
    {
        writer.WriteStartObject("session");
        writer.WriteString("model", options.FrontModel);
        JsonBuilder.StrArray(writer, "modalities", options.Modalities);
        JsonBuilder.Str(writer, "voice", options.Voice);
        JsonBuilder.Str(writer, "instructions", options.Instructions);
        JsonBuilder.Raw(writer, "tools", options.ToolsJson);

        // turn_detection is written only when a mode is set: ServerVad gets a threshold and a
        // silence duration that defaults to 800 ms, and every other mode becomes "duplex".
        if (options.TurnDetectionMode is { } mode)
        {
            if (mode == QwenLiveTurnMode.ServerVad)
            {
                writer.WriteStartObject("turn_detection");
                writer.WriteString("type", "server_vad");
                JsonBuilder.Real(writer, "threshold", options.VadThreshold);
                JsonBuilder.Num(writer, "silence_duration_ms", options.VadSilenceMs ?? 800);
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteStartObject("turn_detection");
                writer.WriteString("type", "duplex");
                writer.WriteEndObject();
            }
        }

        writer.WriteStartObject("delegation");
        // Any delegation value other than Responses or None is sent as "client".
        writer.WriteString("type", options.Delegation switch
        {
            QwenLiveDelegationMode.Responses => "responses",
            QwenLiveDelegationMode.None => "none",
            _ => "client"
        });
        if (options.Delegation == QwenLiveDelegationMode.Responses)
        {
            writer.WriteStartObject("responses");
            // The constructor already rejects a blank ResponsesModel in this mode, so the empty
            // fallback only applies to options that never passed through it.
            writer.WriteString("model", options.ResponsesModel ?? string.Empty);
            writer.WriteEndObject();
        }
        // The first call closes the delegation object and the second closes the session object.
        writer.WriteEndObject();
        writer.WriteEndObject();
    });

    /// <summary>
    /// Unlike SendCommentaryAsync, delegation_id and content are always written here, even when
    /// empty.
    /// </summary>
    private async Task AppendWithDelegationAsync(string type, string delegationId, string content, long? startMs, long? endMs, CancellationToken ct)
    {
        string frame = QwenEventFrames.Build(type, writer =>
        {
            writer.WriteString("delegation_id", delegationId);
            writer.WriteString("content", content);
            JsonBuilder.Num(writer, "start_ms", startMs);
            JsonBuilder.Num(writer, "end_ms", endMs);
        });
        await _channel.SendRawEventAsync(frame, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The channel invokes this for each incoming frame, and it dispatches on the frame's type
    /// string.
    /// </summary>
    private void HandleServerEvent(string type, JsonObject root)
    {
        switch (type)
        {
            case "session.input_audio.muted":
            case "session.input_audio.unmuted":
                RawServerEvent?.Invoke(this, new QwenServerEventArgs(type, root));
                break;
            case "session.input_transcript.delta":
                // A missing delta becomes an empty string, while absent start_ms and end_ms stay
                // null.
                UserTranscriptDelta?.Invoke(this, new QwenLiveDeltaEventArgs(
                    JsonRead.AsString(JsonRead.Prop(root, "delta")) ?? string.Empty,
                    JsonRead.AsLong(JsonRead.Prop(root, "start_ms")),
                    JsonRead.AsLong(JsonRead.Prop(root, "end_ms"))));
                break;
            case "session.output_transcript.delta":
                AssistantTextDelta?.Invoke(this, new QwenLiveDeltaEventArgs(
                    JsonRead.AsString(JsonRead.Prop(root, "delta")) ?? string.Empty,
                    JsonRead.AsLong(JsonRead.Prop(root, "start_ms")),
                    JsonRead.AsLong(JsonRead.Prop(root, "end_ms"))));
                break;
            case "session.output_audio.delta":
                // A missing or empty audio delta raises no event; otherwise it is decoded from
                // base64, and malformed input makes Convert.FromBase64String throw here.
                string? audio = JsonRead.AsString(JsonRead.Prop(root, "delta"));
                if (!string.IsNullOrEmpty(audio))
                {
                    AssistantAudioChunk?.Invoke(this, new QwenLiveAudioChunkEventArgs(
                        Convert.FromBase64String(audio),
                        JsonRead.AsLong(JsonRead.Prop(root, "start_ms")),
                        JsonRead.AsLong(JsonRead.Prop(root, "end_ms"))));
                }
                break;
            case "session.delegation.created":
                DelegationCreated?.Invoke(this, new QwenLiveDelegationSummary
                {
                    DelegationId = JsonRead.AsString(JsonRead.Prop(root, "delegation_id")),
                    TaskId = JsonRead.AsString(JsonRead.Prop(root, "task_id")),
                    Summary = JsonRead.AsString(JsonRead.Prop(root, "summary")),
                    OffsetMs = JsonRead.AsLong(JsonRead.Prop(root, "offset_ms")),
                    Context = JsonRead.Prop(root, "context") as JsonObject
                });
                break;
            case "session.event":
                HandleFrontendEvent(root);
                break;
            case "response.event":
                JsonNode? inner = JsonRead.Prop(root, "event");
                // The sender sees the inner event's type, but the payload is the whole outer
                // frame.
                BackendEvent?.Invoke(this, new QwenServerEventArgs(JsonRead.AsString(JsonRead.Prop(inner, "type")), root));
                break;
            case "session.usage.updated":
                // Each update replaces Usage entirely, including a null ratio when the frame lacks
                // context_window.
                Usage = new QwenLiveUsageSummary
                {
                    Seconds = JsonRead.AsDouble(JsonRead.Prop(JsonRead.Prop(root, "usage"), "seconds")),
                    ContextUsageRatio = JsonRead.AsDouble(JsonRead.Prop(JsonRead.Prop(root, "context_window"), "usage_ratio"))
                };
                UsageUpdated?.Invoke(this, Usage);
                break;
            case "session.closed":
                // session.closed supplies only seconds, so the ratio is carried over from the last
                // update. For example, a ratio of 0.4 followed by a close with 12.5 seconds yields
                // Seconds 12.5 and ratio 0.4.
                Usage = new QwenLiveUsageSummary
                {
                    Seconds = JsonRead.AsDouble(JsonRead.Prop(JsonRead.Prop(root, "usage"), "seconds")),
                    ContextUsageRatio = Usage?.ContextUsageRatio
                };
                Closed?.Invoke(this, new QwenLiveClosedEventArgs(JsonRead.AsString(JsonRead.Prop(root, "reason")) ?? string.Empty, Usage));
                break;
            case "error":
                JsonNode? error = JsonRead.Prop(root, "error");
                // Server errors always use the ServerError code and carry the current session id
                // as TaskId.
                ErrorOccurred?.Invoke(this, new DashScopeErrorEventArgs
                {
                    Code = DashScopeErrorCode.ServerError,
                    ServerErrorCode = JsonRead.AsString(JsonRead.Prop(error, "code")),
                    ServerErrorMessage = JsonRead.AsString(JsonRead.Prop(error, "message")),
                    TaskId = SessionId
                });
                break;
            default:
                RawServerEvent?.Invoke(this, new QwenServerEventArgs(type, root));
                break;
        }
    }

    private void HandleFrontendEvent(JsonObject root)
    {
        JsonNode? item = JsonRead.Prop(JsonRead.Prop(root, "event"), "item");
        // Only function_call items become FunctionCall events, with a missing call_id turned into
        // an empty string.
        if (JsonRead.AsString(JsonRead.Prop(item, "type")) == "function_call")
        {
            FunctionCall?.Invoke(this, new QwenFunctionCallEventArgs(
                JsonRead.AsString(JsonRead.Prop(item, "call_id")) ?? string.Empty,
                JsonRead.AsString(JsonRead.Prop(item, "name")),
                JsonRead.AsString(JsonRead.Prop(item, "arguments"))));
            return;
        }

        // Other frontend events are re-raised with a prefixed type such as "session.event:foo"; if
        // the inner type is missing, the type is just "session.event:".
        RawServerEvent?.Invoke(this, new QwenServerEventArgs("session.event:" + JsonRead.AsString(JsonRead.Prop(JsonRead.Prop(root, "event"), "type")), root));
    }

    public async ValueTask DisposeAsync()
    {
        // Marking the state 2 before disposing the channel makes a later ConnectAsync throw and a
        // later FinishAsync return early.
        Interlocked.Exchange(ref _state, 2);
        await _channel.DisposeAsync().ConfigureAwait(false);
    }
}

public sealed class QwenLiveDeltaEventArgs : EventArgs
{
    public QwenLiveDeltaEventArgs(string text, long? startMs, long? endMs) { Text = text; StartMs = startMs; EndMs = endMs; }
    public string Text { get; }
    public long? StartMs { get; }
    public long? EndMs { get; }
}

public sealed class QwenLiveAudioChunkEventArgs : EventArgs
{
    public QwenLiveAudioChunkEventArgs(byte[] pcm, long? startMs, long? endMs) { Pcm = pcm; StartMs = startMs; EndMs = endMs; }
    public byte[] Pcm { get; }
    public long? StartMs { get; }
    public long? EndMs { get; }
}

public sealed class QwenLiveDelegationSummary
{
    public string? DelegationId { get; init; }
    public string? TaskId { get; init; }
    public string? Summary { get; init; }
    public long? OffsetMs { get; init; }
    public JsonObject? Context { get; init; }
}

public sealed class QwenLiveUsageSummary
{
    public double? Seconds { get; init; }
    public double? ContextUsageRatio { get; init; }
    /// <summary>
    /// Without Seconds this shows "—"; otherwise values keep at most two decimals, so 12.5 and 0.4
    /// give "12.5s（上下文占用 0.4）".
    /// </summary>
    public override string ToString() => !Seconds.HasValue ? "—" : $"{Seconds.Value:0.##}s" + (ContextUsageRatio.HasValue ? $"（上下文占用 {ContextUsageRatio.Value:0.##}）" : "");
}

public sealed class QwenLiveClosedEventArgs : EventArgs
{
    public QwenLiveClosedEventArgs(string reason, QwenLiveUsageSummary? usage) { Reason = reason; Usage = usage; }
    public string Reason { get; }
    public QwenLiveUsageSummary? Usage { get; }
}
