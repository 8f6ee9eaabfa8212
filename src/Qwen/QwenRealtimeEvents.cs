using System.Text.Json.Nodes;

namespace DashScope.Qwen;

/// <summary>
/// 语音检测事件载荷（VAD 模式）：用户开始/结束说话。
/// </summary>
public sealed class QwenSpeechEventArgs(long audioMs, string itemId) : EventArgs
{
    /// <summary>语音开始/结束位置（音频时间，毫秒）。</summary>
    public long AudioMs { get; } = audioMs;

    /// <summary>服务端 ItemId。</summary>
    public string ItemId { get; } = itemId;
}

/// <summary>
/// 用户语音转写完成事件载荷（ASR 识别结果）。
/// </summary>
public sealed class QwenTranscriptEventArgs(string text, string itemId) : EventArgs
{
    /// <summary>识别文本。</summary>
    public string Text { get; } = text;

    /// <summary>所属消息的 ItemId（用于与同一轮的文本回复归属到同一条消息）。</summary>
    public string ItemId { get; } = itemId;
}

/// <summary>
/// 流式文本增量事件载荷（文本模态的文本回复）。
/// </summary>
public sealed class QwenTextDeltaEventArgs(string delta, string itemId) : EventArgs
{
    /// <summary>文本增量片段。</summary>
    public string Delta { get; } = delta;

    /// <summary>所属消息的 ItemId。</summary>
    public string ItemId { get; } = itemId;
}

/// <summary>
/// 流式音频块事件载荷。
/// </summary>
public sealed class QwenAudioChunkEventArgs(byte[] pcm) : EventArgs
{
    /// <summary>PCM 16-bit 原始音频数据（服务端回复的原始音频）。</summary>
    public byte[] Pcm { get; } = pcm;
}

/// <summary>
/// 函数调用事件载荷。
/// </summary>
public sealed class QwenFunctionCallEventArgs(string callId, string name, string argumentsJson) : EventArgs
{
    /// <summary>服务端分配的调用 ID（回送 function_call_output 时必须带上）。</summary>
    public string CallId { get; } = callId;

    /// <summary>被调用的函数名。</summary>
    public string Name { get; } = name;

    /// <summary>函数参数的 JSON 字符串（需自行解析）。</summary>
    public string ArgumentsJson { get; } = argumentsJson;
}

/// <summary>
/// 透传的服务端原始事件载荷（未被 SDK 高层专门解析的事件，便于扩展）。
/// </summary>
public sealed class QwenServerEventArgs(string type, JsonObject root) : EventArgs
{
    /// <summary>事件类型，例如 <c>response.audio_transcript.delta</c>。</summary>
    public string Type { get; } = type;

    /// <summary>完整事件 JSON（可读取所有字段）。</summary>
    public JsonObject Root { get; } = root;
}
