/*
 * Defines the request, parsed result and client settings for one-shot Flash transcription. A
 * caller fills a FlashTranscriptionRequest, the Flash transcriber serializes it, and the reply's
 * sentence node becomes a FlashSentence with FlashWord entries through Parse, wrapped in a
 * FlashTranscriptionResult. The options object carries the key, endpoint, per-request timeout and
 * workspace read when the client is constructed.
 */
using System.Text.Json.Nodes;
using DashScope.Internal;

namespace DashScope.Transcription;

/// <summary>Flash 对话列表的每条消息。</summary>
public sealed class FlashContextMessage
{
    /// <summary>
    /// Role sets both the role string and the content type written for this message. User gives
    /// user/input_text, and any other value gives assistant/text.
    /// </summary>
    public required FlashContextRole Role { get; init; }
    public required string Text { get; init; }
}

/// <summary>Flash 一次性音频转写请求。</summary>
public sealed class FlashTranscriptionRequest
{
    /// <summary>Flash 文件转写模型 ID。</summary>
    public string Model { get; set; } = "qwen-audio-3.1-asr-flash";

    /// <summary>
    /// 音频格式（<c>wav</c>、<c>mp3</c>、<c>opus</c> 等）。
    /// </summary>
    public string Format { get; set; } = "wav";

    /// <summary>音频 URL。</summary>
    public required string Audio { get; set; }

    /// <summary>
    /// Written to parameters only when greater than zero, and then as a JSON string. Null or zero
    /// leaves the parameter out.
    /// </summary>
    public int? SampleRate { get; set; }
    public string? VocabularyId { get; set; }
    /// <summary>
    /// Written under the vocabulary parameter as word-to-weight pairs.
    /// </summary>
    public IDictionary<string, int>? Vocabulary { get; set; }
    public IList<string>? LanguageHints { get; set; }
    public bool? KeepDialect { get; set; }
    public bool? SpeakerDiarizationEnabled { get; set; }

    /// <summary>对话上下文消息列表。</summary>
    public IList<FlashContextMessage>? Context { get; set; }

    /// <summary>
    /// JSON object text whose members are merged into the parameters object after all typed
    /// settings.
    /// </summary>
    public string? ExtraParametersJson { get; set; }
}

/// <summary>Flash 的一个 word 标签。</summary>
public sealed class FlashWord
{
    public long BeginTimeMs { get; init; }
    /// <summary>
    /// EndTimeMs stays null when the reply has no end_time, while BeginTimeMs falls back to 0.
    /// </summary>
    public long? EndTimeMs { get; init; }
    public string Text { get; init; } = string.Empty;
    public string Punctuation { get; init; } = string.Empty;
    public bool? Fixed { get; init; }
}

/// <summary>Flash 的一个 sentence 标签。</summary>
public sealed class FlashSentence
{
    public string Text { get; init; } = string.Empty;
    public IReadOnlyList<FlashWord> Words { get; init; } = [];
    public int SentenceId { get; init; }
    public bool SentenceEnd { get; init; }
    public long BeginTimeMs { get; init; }
    public long? EndTimeMs { get; init; }
    public int ChannelId { get; init; }

    /// <summary>
    /// Each field read that yields null takes a fallback: empty text, 0, false, or null for
    /// EndTimeMs. A words value that is not a JSON array gives an empty Words list instead of
    /// throwing.
    /// </summary>
    public static FlashSentence Parse(JsonNode? sentenceNode)
    {
        var words = JsonRead.Prop(sentenceNode, "words") is JsonArray wordArr
            ? wordArr.Select(word => new FlashWord
            {
                BeginTimeMs = JsonRead.AsLong(JsonRead.Prop(word, "begin_time")) ?? 0,
                EndTimeMs = JsonRead.AsLong(JsonRead.Prop(word, "end_time")),
                Text = JsonRead.AsString(JsonRead.Prop(word, "text")) ?? string.Empty,
                Punctuation = JsonRead.AsString(JsonRead.Prop(word, "punctuation")) ?? string.Empty,
                Fixed = JsonRead.AsBool(JsonRead.Prop(word, "fixed")),
            }).ToList()
            : [];

        return new FlashSentence
        {
            Text = JsonRead.AsString(JsonRead.Prop(sentenceNode, "text")) ?? string.Empty,
            Words = words,
            SentenceId = JsonRead.AsInt(JsonRead.Prop(sentenceNode, "sentence_id")) ?? 0,
            SentenceEnd = JsonRead.AsBool(JsonRead.Prop(sentenceNode, "sentence_end")) ?? false,
            BeginTimeMs = JsonRead.AsLong(JsonRead.Prop(sentenceNode, "begin_time")) ?? 0,
            EndTimeMs = JsonRead.AsLong(JsonRead.Prop(sentenceNode, "end_time")),
            ChannelId = JsonRead.AsInt(JsonRead.Prop(sentenceNode, "channel_id")) ?? 0,
        };
    }
}

/// <summary>Flash 文件转写结果。</summary>
public sealed class FlashTranscriptionResult
{
    /// <summary>识别文本。</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>识别出的 sentence。</summary>
    public FlashSentence Sentence { get; init; } = new FlashSentence();

    /// <summary>
    /// The transcribers store an empty string here when the reply has no request_id.
    /// </summary>
    public required string RequestId { get; init; }
    public long? UsageDurationSeconds { get; init; }
    /// <summary>
    /// The whole parsed response root, kept so callers can reach fields this type does not map.
    /// </summary>
    public JsonObject? Raw { get; init; }
}

/// <summary>Flash 文件转写客户端配置。</summary>
public sealed class FlashFileTranscriberOptions
{
    public string? ApiKey { get; set; }

    /// <summary>服务端点 URL。</summary>
    public string Url { get; set; } = "https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation";

    /// <summary>单次请求的超时时间（默认 2 分钟）。</summary>
    public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>工作空间 ID。</summary>
    public string? WorkspaceId { get; set; }
}
