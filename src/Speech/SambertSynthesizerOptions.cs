using System;
using System.Text.Json.Nodes;

namespace DashScope.Speech;

/// <summary>
/// 语音合成句子事件：单句时间戳。
/// </summary>
public sealed class SambertSentenceEventArgs(
    int? beginTimeMs,
    int? endTimeMs,
    JsonNode? words,
    int? billedCharacters) : EventArgs
{
    /// <summary>句子开始位置（毫秒）。</summary>
    public int? BeginTimeMs { get; } = beginTimeMs;

    /// <summary>句子结束位置（毫秒）。</summary>
    public int? EndTimeMs { get; } = endTimeMs;

    /// <summary>
    /// 词/音素时间戳结果（需要 enable_word_timestamp /
    /// enable_phoneme_timestamp）。
    /// </summary>
    public JsonNode? Words { get; } = words;

    /// <summary>计费字符数。</summary>
    public int? BilledCharacters { get; } = billedCharacters;
}

/// <summary>
/// 语音合成任务的连接参数及配置项。
/// </summary>
public sealed class SambertSynthesizerOptions
{
    /// <summary>DashScope API Key。</summary>
    public string? ApiKey { get; set; }

    /// <summary>业务空间 ID。</summary>
    public string? WorkspaceId { get; set; }

    /// <summary>WebSocket 地址。</summary>
    public string Url { get; set; } =
        "wss://dashscope.aliyuncs.com/api-ws/v1/inference";

    /// <summary>模型名（默认 sambert-zhichu-v1）。</summary>
    public string Model { get; set; } = "sambert-zhichu-v1";

    /// <summary>输出音频格式（默认 wav）。</summary>
    public string Format { get; set; } = "wav";

    /// <summary>采样率 Hz。</summary>
    public int SampleRate { get; set; } = 16000;

    /// <summary>输出音频的音量。</summary>
    public int? Volume { get; set; }

    /// <summary>语速倍数。</summary>
    public double? Rate { get; set; }

    /// <summary>音高倍数。</summary>
    public double? Pitch { get; set; }

    /// <summary>是否开启词级时间戳。</summary>
    public bool? WordTimestampEnabled { get; set; }

    /// <summary>是否开启音素级时间戳。</summary>
    public bool? PhonemeTimestampEnabled { get; set; }

    /// <summary>强类型属性之外的更多参数（JSON 对象）。</summary>
    public string? ExtraParametersJson { get; set; }

    /// <summary>连接超时。</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>等 task-started 的超时。</summary>
    public TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// 等 task-finished 的超时（合成整段文本，耗时可能较长）。
    /// </summary>
    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(120);
}
