/*
 * Sends one Flash transcription request to a single endpoint and reads the answer either whole or
 * as server-sent events. BuildRequestAsync validates the request, turns a local file path into a
 * base64 data URI through ResolveAudioDataAsync, builds the chat-style body with BuildBody and
 * sets the SSE header. TranscribeAsync then expects a final sentence in one JSON reply.
 * TranscribeStreamingAsync parses the event stream line by line and yields a result for each event
 * that carries a sentence. Both methods use one DashScopeHttp instance created in the constructor
 * and released by Dispose.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using DashScope;
using DashScope.Internal;

namespace DashScope.Transcription;

/// <summary>
/// Paraformer Flash 同步文件转写：
/// 单次 POST 提交，"X-DashScope-SSE: disable" 时同步返回；
/// 设为 "enable" 时为 SSE 流式。Flash 模型不走任务轮询协议。
/// </summary>
public sealed class FunAsrFlashFileTranscriber : IDisposable
{
    private readonly FlashFileTranscriberOptions _options;
    private readonly string _apiKey;
    private readonly Uri _submitUri;
    private readonly DashScopeHttp _http;

    public FunAsrFlashFileTranscriber(FlashFileTranscriberOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        DashScopeAuth.EnsureDashScopeUrl(options.Url);
        // The API key is resolved once here and reused on every request.
        _apiKey = DashScopeAuth.ResolveApiKey(options.ApiKey);
        _submitUri = new Uri(options.Url);
        _http = new DashScopeHttp(options.HttpTimeout);
    }

    /// <summary>单次同步转写，返回 result_format=message 的 output（sentence_end==true 时才有最终结果）。</summary>
    public async Task<FlashTranscriptionResult> TranscribeAsync(FlashTranscriptionRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // With sse false the header is set to disable, so the reply is a single JSON document.
        HttpRequestMessage message = await BuildRequestAsync(request, sse: false, ct).ConfigureAwait(false);
        string text = await _http.SendAsStringAsync(message, ct, context: "Flash 转写").ConfigureAwait(false);
        JsonNode root = DashScopeHttp.ParseJson(text) ?? throw DashScopeHttp.InvalidResponse("Flash 转写", text);
        JsonNode? output = JsonRead.Prop(root, "output");
        JsonNode? sentence = JsonRead.Prop(output, "sentence");
        // Only a sentence whose sentence_end is true counts. A missing output, a missing sentence,
        // or an absent or false flag all lead to the exception below.
        bool sentenceEnd = output is not null && sentence is not null && JsonRead.AsBool(JsonRead.Prop(sentence, "sentence_end")) == true;
        if (!sentenceEnd)
        {
            // The message includes at most the first 256 characters of the reply. A 1000-character
            // body contributes 256, and a 40-character body contributes all 40.
            throw new DashScopeException(
                DashScopeErrorCode.HttpServerError,
                "Flash 转写未返回句终结果（sentence_end!=true）。原文: " + text[..Math.Min(256, text.Length)],
                requestId: JsonRead.AsString(JsonRead.Prop(root, "request_id")));
        }

        // Top-level text comes from output, and the sentence details come from
        // FlashSentence.Parse.
        return new FlashTranscriptionResult
        {
            RequestId = JsonRead.AsString(JsonRead.Prop(root, "request_id")) ?? string.Empty,
            Text = JsonRead.AsString(JsonRead.Prop(output, "text")) ?? string.Empty,
            Sentence = FlashSentence.Parse(sentence),
            UsageDurationSeconds = JsonRead.AsLong(JsonRead.Prop(JsonRead.Prop(root, "usage"), "duration")),
            Raw = root as JsonObject,
        };
    }

    /// <summary>
    /// Checks run in order: model present, audio present, then the model matches the Flash naming
    /// rule. Audio is read only after all three pass, so a bad model never touches the file system.
    /// </summary>
    private async Task<HttpRequestMessage> BuildRequestAsync(FlashTranscriptionRequest r, bool sse, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(r.Model))
        {
            throw new DashScopeException(DashScopeErrorCode.IllegalParam, "缺少 model。");
        }

        if (string.IsNullOrEmpty(r.Audio))
        {
            throw new DashScopeException(DashScopeErrorCode.IllegalParam, "缺少 Audio。");
        }

        if (!FunAsrModelRouting.IsFlashFileTransModel(r.Model))
        {
            // 该名字若其实落在别的协议上（宽于 Flash 正则），给出具体去向。
            string hint = ModelRouting.IsRealtimeTranscriptionModel(r.Model)
                ? "该名字只在实时语音识别（task 双工协议）上存在，请改用 FunAsrSpeechTranscriber。"
                : "将走异步报文并必然失败；异步两段式请改用 FunAsrFileTranscriber。";
            throw new DashScopeException(DashScopeErrorCode.IllegalParam, $"模型 {r.Model} 命名不符合 Flash 规则（qwen-audio-<版本>-asr-flash[-日期] 或 fun-asr-flash[-日期]）；{hint}");
        }

        // For a local file this reads the whole file into memory and encodes it before the body is
        // built.
        string audioData = await ResolveAudioDataAsync(r, ct).ConfigureAwait(false);
        string body = BuildBody(r, audioData);
        var msg = _http.NewRequest(HttpMethod.Post, _submitUri, _apiKey, _options.WorkspaceId);
        // Flash 默认同步；仅显式 SSE=enable 时流式，避免误入 SSE 解析。
        msg.Headers.TryAddWithoutValidation("X-DashScope-SSE", sse ? "enable" : "disable");
        // The body is fully serialized into a string before sending.
        msg.Content = DashScopeHttp.JsonContent(body);
        return msg;
    }

    /// <summary>本地文件转 data URI（audio/&lt;Format|wav&gt; base64）；URL 与 data URI 原样透传。</summary>
    internal static async Task<string> ResolveAudioDataAsync(FlashTranscriptionRequest r, CancellationToken ct)
    {
        // Trimmed first, so surrounding whitespace affects neither the prefix checks nor the file
        // lookup.
        string audio = r.Audio.Trim();
        if (audio.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || audio.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || audio.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // The http, https and data: prefixes are matched case-insensitively and passed through
            // unchanged.
            return audio;
        }

        if (!File.Exists(audio))
        {
            // A value that is neither a URL nor an existing file is sent as is.
            return audio;
        }

        byte[] bytes = await File.ReadAllBytesAsync(audio, ct).ConfigureAwait(false);
        // Format supplies the MIME subtype. For example, "mp3" gives data:audio/mp3;base64,...,
        // and a blank Format falls back to wav.
        string mime = "audio/" + (string.IsNullOrWhiteSpace(r.Format) ? "wav" : r.Format.Trim());
        return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// The messages array holds the context messages first, in their order, then one user message
    /// with the audio as input_audio data. The audio message is therefore always last.
    /// </summary>
    internal static string BuildBody(FlashTranscriptionRequest r, string audioData)
    {
        return JsonBuilder.Build(w =>
        {
            w.WriteStartObject();
            w.WriteString("model", r.Model);
            w.WriteStartObject("input");
            w.WriteStartArray("messages");
            if (r.Context is { Count: > 0 })
            {
                foreach (FlashContextMessage c in r.Context)
                {
                    w.WriteStartObject();
                    w.WriteString("role", c.Role == FlashContextRole.User ? "user" : "assistant");
                    w.WriteStartArray("content");
                    w.WriteStartObject();
                    w.WriteString("type", c.Role == FlashContextRole.User ? "input_text" : "text");
                    w.WriteString("text", c.Text);
                    w.WriteEndObject();
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
            }

            w.WriteStartObject();
            w.WriteString("role", "user");
            w.WriteStartArray("content");
            w.WriteStartObject();
            w.WriteString("type", "input_audio");
            w.WriteStartObject("input_audio");
            w.WriteString("data", audioData);
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteStartObject("parameters");
            JsonBuilder.Str(w, "format", r.Format);
            // A null, zero or negative rate omits sample_rate.
            if (r.SampleRate is > 0)
            {
                // Written as a JSON string, so 16000 becomes "16000".
                w.WriteString("sample_rate", r.SampleRate.Value.ToString());
            }

            JsonBuilder.Str(w, "vocabulary_id", r.VocabularyId);
            JsonBuilder.WeightMap(w, "vocabulary", r.Vocabulary);
            JsonBuilder.StrArray(w, "language_hints", r.LanguageHints);
            JsonBuilder.Bool(w, "keep_dialect", r.KeepDialect);
            JsonBuilder.Bool(w, "speaker_diarization_enabled", r.SpeakerDiarizationEnabled);
            // Extra parameters are merged after the typed ones, inside the same parameters object.
            JsonBuilder.MergeRawObject(w, r.ExtraParametersJson);
            w.WriteEndObject();
            w.WriteEndObject();
        });
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// 流式转写（SSE）：同一端点加 "X-DashScope-SSE: enable"。
    /// 服务端以 event/data 行推送同一 result_format=message 的若干事件；每个含 sentence 的事件产出一条结果，
    /// sentence_end==true 即最终结果。取消 ct 即断开流。
    /// </summary>
    public async IAsyncEnumerable<FlashTranscriptionResult> TranscribeStreamingAsync(
        FlashTranscriptionRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // As an async iterator, nothing here runs until enumeration starts. A null request
        // therefore throws on the first MoveNextAsync, and a token given to WithCancellation
        // reaches ct.
        ArgumentNullException.ThrowIfNull(request);
        HttpRequestMessage message = await BuildRequestAsync(request, sse: true, ct).ConfigureAwait(false);
        HttpResponseMessage sent;
        try
        {
            // ResponseHeadersRead：边读事件边产出，不等全量拼接。
            sent = await _http.Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is wrapped; cancellation and other exceptions propagate as
            // they are.
            throw new DashScopeException(DashScopeErrorCode.HttpSendFailed, "Flash 转写请求失败: " + ex.Message, innerException: ex);
        }

        using HttpResponseMessage response = sent;
        // A non-success status reads the body and converts it into an exception before any event
        // parsing.
        if (!response.IsSuccessStatusCode)
        {
            string err = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw DashScopeHttp.FromHttp((int)response.StatusCode, err, "Flash 转写");
        }

        using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        // The event name and data accumulate until a blank line commits them. Within one event
        // only the last data line is kept.
        string? pendingEvent = null;
        string? pendingData = null;
        string? line;
        while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
        {
            // Strips a trailing carriage return so a CRLF blank line still counts as empty.
            line = line.TrimEnd('\r');
            if (line.Length == 0)
            {
                // 事件分隔：一个空行提交当前事件
                if (pendingData != null)
                {
                    // An event named error ends the stream with an exception built from its data,
                    // passed as if it were a 200 response body.
                    if (pendingEvent == "error")
                    {
                        throw DashScopeHttp.FromHttp(200, pendingData, "Flash 转写 SSE");
                    }

                    JsonNode? ev = DashScopeHttp.ParseJson(pendingData);
                    JsonNode? output = JsonRead.Prop(ev, "output");
                    JsonNode? sentence = JsonRead.Prop(output, "sentence");
                    // Events without output.sentence yield nothing. Each yielded result carries
                    // sentence_end, which tells final from interim.
                    if (sentence is not null)
                    {
                        yield return new FlashTranscriptionResult
                        {
                            RequestId = JsonRead.AsString(JsonRead.Prop(ev, "request_id")) ?? string.Empty,
                            Text = JsonRead.AsString(JsonRead.Prop(output, "text")) ?? string.Empty,
                            Sentence = FlashSentence.Parse(sentence),
                            UsageDurationSeconds = JsonRead.AsLong(JsonRead.Prop(JsonRead.Prop(ev, "usage"), "duration")),
                            Raw = ev as JsonObject,
                        };
                    }
                }

                // Both fields reset after every blank line, including one that ends an event with
                // no data.
                pendingEvent = null;
                pendingData = null;
                continue;
            }

            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                // The prefix is dropped and the value trimmed, so "event: result" gives "result".
                pendingEvent = line[6..].Trim();
            }
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                pendingData = line[5..].Trim();
            }

            // 其余 : 开头的注释行（保活）原样忽略
        }
    }
}
