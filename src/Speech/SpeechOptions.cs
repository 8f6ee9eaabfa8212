/*
 * Holds the data for speech synthesis: a billing receipt that turns into a short summary string,
 * the event arguments for each sentence, and a settable options object. The event arguments keep
 * the text that was sent, the normalized text, the billed characters and the word data as an
 * untyped JSON node. The options supply defaults for the endpoint, model, voice, audio format,
 * sample rate and three timeouts, and they leave every nullable setting unset.
 */
using System.Text.Json.Nodes;

namespace DashScope.Speech;

/// <summary>语音合成单次计费回执。</summary>
public sealed class SynthesisUsage
{
    /// <summary>按字符数计费。</summary>
    public int? Characters { get; init; }

    /// <summary>按 token 计费模型的输入 token 数。</summary>
    public int? InputTokens { get; init; }

    /// <summary>按 token 计费模型的输出 token 数。</summary>
    public int? OutputTokens { get; init; }

    /// <summary>按 token 计费模型的总 token 数。</summary>
    public int? TotalTokens { get; init; }

    /// <summary>计费摘要，如 "token 416+3377=3793"、"字符 92"；全空时为 "无计费回执"。</summary>
    public override string ToString()
    {
        string? s = Characters is int c ? $"字符 {c}" : null;
        // The token part is added only when all three token counts are present, so a receipt with
        // only InputTokens shows no token text.
        if (InputTokens is int i && OutputTokens is int o && TotalTokens is int t)
        {
            // Both parts are joined with a full-width comma, for example Characters 92 plus tokens
            // 416/3377/3793 gives "字符 92，token 416+3377=3793".
            s = (s is null ? "" : s + "，") + $"token {i}+{o}={t}";
        }

        // This fallback is reached when Characters is null and at least one token count is
        // missing.
        return s ?? "无计费回执";
    }
}

/// <summary>单句事件。</summary>
public sealed class SynthesisSentenceEventArgs : EventArgs
{
    public SynthesisSentenceEventArgs(
        SynthesisSentencePhase phase,
        int sentenceIndex,
        string originalText,
        string normalizedText,
        int? billedCharacters,
        JsonNode? words)
    {
        // Values are stored exactly as given, with no checks, so the text arguments and Words can
        // be empty or null.
        Phase = phase;
        SentenceIndex = sentenceIndex;
        OriginalText = originalText;
        NormalizedText = normalizedText;
        BilledCharacters = billedCharacters;
        Words = words;
    }

    /// <summary>事件阶段。</summary>
    public SynthesisSentencePhase Phase { get; }

    public int SentenceIndex { get; }

    /// <summary>发给语音合成的原文。</summary>
    public string OriginalText { get; }

    /// <summary>文本规范化后实际读出的文本。</summary>
    public string NormalizedText { get; }

    /// <summary>该句计费字符数；不可获知时为 null。</summary>
    public int? BilledCharacters { get; }

    /// <summary>单词信息。</summary>
    public JsonNode? Words { get; }
}

/// <summary>语音合成配置。</summary>
public sealed class CosyVoiceSynthesizerOptions
{
    public string Url { get; set; } = "wss://dashscope.aliyuncs.com/api-ws/v1/inference";

    public string Model { get; set; } = "qwen-audio-3.1-tts-flash";

    public string Voice { get; set; } = "longanfengyue_v3.1";

    public string Format { get; set; } = "pcm";

    /// <summary>
    /// 22050 Hz goes with the default "pcm" format; changing one may require changing the other.
    /// </summary>
    public int SampleRate { get; set; } = 22050;

    public int? Volume { get; set; }

    public double? Rate { get; set; }

    public double? Pitch { get; set; }

    public int? BitRate { get; set; }

    public int? Seed { get; set; }

    public bool? EnableSsml { get; set; }

    public bool? WordTimestampEnabled { get; set; }

    public IList<string>? LanguageHints { get; set; }

    public string? Instruction { get; set; }

    public bool? EnableAigcTag { get; set; }

    public string? AigcPropagator { get; set; }

    public string? AigcPropagateId { get; set; }

    public string? HotFixJson { get; set; }

    public bool? EnableMarkdownFilter { get; set; }

    public string? ExtraParametersJson { get; set; }

    public string? ApiKey { get; set; }

    public string? WorkspaceId { get; set; }

    /// <summary>
    /// Each of the three timeouts defaults to 10 seconds.
    /// </summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

    public TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(10);

    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(10);
}
