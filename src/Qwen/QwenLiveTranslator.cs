/*
 * Runs a live speech-translation session over a realtime channel. The constructor builds a channel
 * whose address carries the model as a query parameter. ConnectAsync sends a session.update frame
 * built from the options and raises SessionReady once the channel connect returns. Callers then
 * stream audio or images, and every parsed server frame passes through HandleServerEvent. That
 * method maps known types to typed events for source transcripts, translated text, translated
 * audio, usage and errors, and hands the rest to RawServerEvent. FinishAsync sends session.finish
 * in the resolved finish mode, while _state stops a second connect and makes finishing after close
 * a no-op.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using DashScope.Internal;

namespace DashScope.Qwen;

/// <summary>Qwen 实时翻译会话方言：session.update（session.translation）/ input_audio_buffer.append / session.finish；事件含 response.audio.delta、response.audio_transcript.delta 等。</summary>
public sealed class QwenLiveTranslator : IAsyncDisposable {
    private readonly QwenLiveTranslateOptions _options;
    private readonly QwenRealtimeChannel _channel;
    /// <summary>
    /// Only ConnectAsync, ConnectCoreAsync, FinishAsync and DisposeAsync touch this field, and no
    /// path moves it out of 2 once it is set.
    /// </summary>
    private int _state; // 0=初始 1=已连接 2=已关闭/释放

    public event EventHandler<string>? SessionReady;
    public event EventHandler<QwenTranscriptEventArgs>? SourceTranscriptUpdated;
    public event EventHandler<QwenTranscriptEventArgs>? SourceTranscriptCompleted;
    public event EventHandler<QwenTextDeltaEventArgs>? TranslationTextDelta;
    public event EventHandler<QwenTranscriptEventArgs>? TranslationCompleted;
    public event EventHandler<QwenAudioChunkEventArgs>? TranslatedAudioChunk;
    public event EventHandler? TranslatedAudioCompleted;
    public event EventHandler<QwenResponseSummary>? ResponseCompleted;
    public event EventHandler<QwenServerEventArgs>? RawServerEvent;
    public event EventHandler<DashScopeErrorEventArgs>? ErrorOccurred;

    public QwenLiveTranslator(QwenLiveTranslateOptions options) {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // EnsureDashScopeUrl runs before the channel is built, so anything it throws leaves no
        // channel behind.
        DashScopeAuth.EnsureDashScopeUrl(options.Url);
        // The address comes from QwenRealtimeConversation.BuildUrl, and the channel's OnFault goes
        // to ErrorOccurred, the same event that server "error" frames raise.
        _channel = new QwenRealtimeChannel(QwenRealtimeConversation.BuildUrl(options.Url, options.Model),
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
            // On any failure, cancellation included, the state returns to 0 so ConnectAsync can be
            // retried on the same instance, unless a dispose or finish meanwhile set it to 2.
            Interlocked.CompareExchange(ref _state, 0, 1);
            throw;
        }
        // Raised only when the channel connect returned without throwing; because of
        // ConfigureAwait(false), handlers may run on a thread-pool thread rather than the caller's
        // context.
        SessionReady?.Invoke(this, _channel.SessionId!);
    }

    public Task AppendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken ct = default) {
        // The raw bytes are base64-encoded into the "audio" field; no state check runs here, so
        // sending outside a connected session is left to the channel to handle.
        var frame = QwenEventFrames.Build("input_audio_buffer.append",
            w => w.WriteString("audio", Convert.ToBase64String(pcm.Span)));
        return _channel.SendRawEventAsync(frame, ct);
    }

    public Task AppendImageAsync(string imageBase64, CancellationToken ct = default) {
        // Unlike AppendAudioAsync nothing is encoded here: the string is written as given, so the
        // caller must already supply base64 text.
        var frame = QwenEventFrames.Build("input_image_buffer.append", w => w.WriteString("image", imageBase64));
        return _channel.SendRawEventAsync(frame, ct);
    }

    /// <summary>
    /// Passes caller-built JSON straight to the channel, bypassing every frame builder in this
    /// class.
    /// </summary>
    public Task SendRawEventAsync(string frameJson, CancellationToken ct = default)
        => _channel.SendRawEventAsync(frameJson, ct);

    public async Task FinishAsync(CancellationToken ct = default) {
        // A plain read of the state: once closed or disposed, FinishAsync returns without sending
        // anything.
        if (_state == 2) {
            return;
        }
        await _channel.FinishAsync(
            QwenEventFrames.Simple("session.finish"), FinishMode, _options.StopTimeout, ct).ConfigureAwait(false);
        // The state becomes 2 only after the channel finish completes; if that call throws, _state
        // keeps its earlier value and FinishAsync can be called again.
        Interlocked.Exchange(ref _state, 2);
    }

    /// <summary>
    /// An explicit option wins; otherwise ModelRouting derives the mode from the model name, so
    /// changing Model alone can change how finishing behaves.
    /// </summary>
    public QwenRealtimeFinishMode FinishMode => _options.FinishMode ?? ModelRouting.GetRealtimeFinishMode(_options.Model);

    /// <summary>
    /// Delegates directly to the channel and leaves _state unchanged.
    /// </summary>
    public Task AbortAsync() => _channel.AbortAsync();

    private void HandleServerEvent(string type, JsonObject root) {
        switch (type) {
            case "conversation.item.input_audio_transcription.delta":
            case "conversation.item.input_audio_transcription.text": {
                // A non-empty "text" wins, otherwise "stash", otherwise an empty string: text ""
                // with stash "你好" yields "你好", while text "Hi" yields "Hi" whatever the stash
                // holds.
                var delta = JsonRead.AsString(JsonRead.Prop(root, "text"));
                var stash = JsonRead.AsString(JsonRead.Prop(root, "stash"));
                SourceTranscriptUpdated?.Invoke(this, new QwenTranscriptEventArgs(
                    !string.IsNullOrEmpty(delta) ? delta : (stash ?? string.Empty),
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            }
            case "conversation.item.input_audio_transcription.completed":
                SourceTranscriptCompleted?.Invoke(this, new QwenTranscriptEventArgs(
                    JsonRead.AsString(JsonRead.Prop(root, "transcript")) ?? string.Empty,
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            // Both the audio-transcript and plain-text delta types raise TranslationTextDelta from
            // their "delta" field.
            case "response.audio_transcript.delta":
            case "response.text.delta":
                TranslationTextDelta?.Invoke(this, new QwenTextDeltaEventArgs(
                    JsonRead.AsString(JsonRead.Prop(root, "delta")) ?? string.Empty,
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            // These variants carry their content in "text" instead of "delta" but raise the same
            // event, so handlers cannot tell the two kinds apart.
            case "response.audio_transcript.text":
            case "response.text.text":
                TranslationTextDelta?.Invoke(this, new QwenTextDeltaEventArgs(
                    JsonRead.AsString(JsonRead.Prop(root, "text")) ?? string.Empty,
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            case "response.audio_transcript.done":
            case "response.text.done":
                // The ?? chain falls back only on null: a "transcript" of "" is used as is even
                // when "text" has content, while a missing transcript falls back to "text".
                TranslationCompleted?.Invoke(this, new QwenTranscriptEventArgs(
                    JsonRead.AsString(JsonRead.Prop(root, "transcript"))
                    ?? JsonRead.AsString(JsonRead.Prop(root, "text")) ?? string.Empty,
                    JsonRead.AsString(JsonRead.Prop(root, "item_id"))));
                return;
            case "response.audio.delta": {
                var delta = JsonRead.AsString(JsonRead.Prop(root, "delta"));
                // Missing or empty deltas raise no chunk; an invalid base64 string makes
                // Convert.FromBase64String throw FormatException out of this handler.
                if (!string.IsNullOrEmpty(delta)) {
                    TranslatedAudioChunk?.Invoke(this, new QwenAudioChunkEventArgs(Convert.FromBase64String(delta)));
                }
                return;
            }
            case "response.audio.done":
                TranslatedAudioCompleted?.Invoke(this, EventArgs.Empty);
                return;
            case "response.done": {
                // Status and failure reason come from the response object, token counts from
                // response.usage and its nested input/output details objects.
                var response = JsonRead.Prop(root, "response");
                var usage = JsonRead.Prop(response, "usage");
                ResponseCompleted?.Invoke(this, new QwenResponseSummary {
                    Status = JsonRead.AsString(JsonRead.Prop(response, "status")),
                    FailureReason = QwenEventFrames.FailureReason(response),
                    TotalTokens = JsonRead.AsInt(JsonRead.Prop(usage, "total_tokens")),
                    InputTokens = JsonRead.AsInt(JsonRead.Prop(usage, "input_tokens")),
                    OutputTokens = JsonRead.AsInt(JsonRead.Prop(usage, "output_tokens")),
                    AudioInputTokens = JsonRead.AsInt(JsonRead.Prop(JsonRead.Prop(usage, "input_tokens_details"), "audio_tokens")),
                    AudioOutputTokens = JsonRead.AsInt(JsonRead.Prop(JsonRead.Prop(usage, "output_tokens_details"), "audio_tokens"))
                });
                return;
            }
            case "error": {
                // Server errors are tagged ServerError and carry the current session id as TaskId.
                var err = JsonRead.Prop(root, "error");
                ErrorOccurred?.Invoke(this, new DashScopeErrorEventArgs {
                    Code = DashScopeErrorCode.ServerError,
                    ServerErrorCode = JsonRead.AsString(JsonRead.Prop(err, "code")),
                    ServerErrorMessage = JsonRead.AsString(JsonRead.Prop(err, "message")),
                    TaskId = SessionId
                });
                return;
            }
            default:
                // Any type not matched above, such as input_audio_buffer.speech_started, which
                // this class does not map, arrives here with its parsed root.
                RawServerEvent?.Invoke(this, new QwenServerEventArgs(type, root));
                return;
        }
    }

    /// <summary>
    /// Nested objects are written only when they have content, while translation.language and a
    /// server_vad turn_detection are always present.
    /// </summary>
    internal static string BuildSessionUpdate(QwenLiveTranslateOptions o) {
        return QwenEventFrames.Build("session.update", w => {
            w.WriteStartObject("session");
            JsonBuilder.StrArray(w, "modalities", o.Modalities);
            JsonBuilder.Bool(w, "enable_voice_clone", o.EnableVoiceClone);
            // Only an explicit true adds voice_clone_options; null and false omit the block,
            // though enable_voice_clone itself is still handed to JsonBuilder.Bool.
            if (o.EnableVoiceClone == true) {
                w.WriteStartObject("voice_clone_options");
                w.WriteString("frequency", o.VoiceCloneFrequency);
                w.WriteEndObject();
            }
            JsonBuilder.Str(w, "voice", o.Voice);
            w.WriteNumber("sample_rate", o.SampleRate);
            // The block opens when either value is set; SourceLanguage alone still produces an
            // input_audio_transcription object.
            if (o.TranscriptionModel != null || o.SourceLanguage != null) {
                w.WriteStartObject("input_audio_transcription");
                JsonBuilder.Str(w, "model", o.TranscriptionModel);
                JsonBuilder.Str(w, "language", o.SourceLanguage);
                w.WriteEndObject();
            }
            JsonBuilder.Str(w, "input_audio_format", o.InputAudioFormat);
            JsonBuilder.Str(w, "output_audio_format", o.OutputAudioFormat);
            // Turn detection is fixed to server_vad here, and unlike the conversation builder
            // VadSilenceMs gets no default value.
            w.WriteStartObject("turn_detection");
            w.WriteString("type", "server_vad");
            JsonBuilder.Real(w, "threshold", o.VadThreshold);
            JsonBuilder.Num(w, "silence_duration_ms", o.VadSilenceMs);
            w.WriteEndObject();
            w.WriteStartObject("translation");
            w.WriteString("language", o.TargetLanguage);
            // Setting either flag opens the block, so giving only SkipSameLanguageAudio still
            // writes same_language_skip_options.
            if (o.SkipSameLanguageText.HasValue || o.SkipSameLanguageAudio.HasValue) {
                w.WriteStartObject("same_language_skip_options");
                JsonBuilder.Bool(w, "skip_text", o.SkipSameLanguageText);
                JsonBuilder.Bool(w, "skip_audio", o.SkipSameLanguageAudio);
                w.WriteEndObject();
            }
            // A null or empty phrase collection writes no corpus; otherwise each entry becomes one
            // string property under corpus.phrases, key to value.
            if (o.CorpusPhrases is { Count: > 0 }) {
                w.WriteStartObject("corpus");
                w.WriteStartObject("phrases");
                foreach (var kv in o.CorpusPhrases) {
                    w.WriteString(kv.Key, kv.Value);
                }
                w.WriteEndObject();
                w.WriteEndObject();
            }
            w.WriteEndObject(); // translation
            JsonBuilder.Bool(w, "enable_debug_info", o.EnableDebugInfo);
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
