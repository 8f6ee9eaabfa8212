namespace DashScope.Qwen;

/// <summary>Qwen 实时对话选项（Url 默认指 api-ws/v1/realtime）。</summary>
public sealed class QwenLiveConversationOptions
{
    /// <summary>URL。</summary>
    public string Url { get; set; } = "wss://dashscope.aliyuncs.com/api-ws/v1/realtime";

    /// <summary>模型。</summary>
    public string Model { get; set; } = "qwen-audio-3.1-live";

    /// <summary>前置模型。</summary>
    public string FrontModel { get; set; } = "qwen-audio-4.0-realtime-preview";

    /// <summary>交互模式。</summary>
    public QwenLiveTurnMode? TurnDetectionMode { get; set; } = QwenLiveTurnMode.Duplex;

    /// <summary>模态。</summary>
    public IList<string>? Modalities { get; set; } = ["text", "audio"];

    /// <summary>Key。</summary>
    public string? ApiKey { get; set; }

    /// <summary>workspace。</summary>
    public string? WorkspaceId { get; set; }

    /// <summary>委派模式。</summary>
    public QwenLiveDelegationMode Delegation { get; set; }

    /// <summary>委派推理模型。</summary>
    public string? ResponsesModel { get; set; }

    /// <summary>音色。</summary>
    public string? Voice { get; set; }

    /// <summary>指令。</summary>
    public string? Instructions { get; set; }

    /// <summary>工具定义 JSON。</summary>
    public string? ToolsJson { get; set; }

    /// <summary>语音活动阈值。</summary>
    public double? VadThreshold { get; set; }

    /// <summary>语音活动静音窗 ms。</summary>
    public int? VadSilenceMs { get; set; }

    /// <summary>结束模式。</summary>
    public QwenRealtimeFinishMode? FinishMode { get; set; }

    /// <summary>连接超时。</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Start 等待。</summary>
    public TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Stop 等待。</summary>
    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(10);
}
