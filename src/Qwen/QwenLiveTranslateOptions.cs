/*
 * Holds the settings for a qwen-livetranslate realtime session: endpoint, model and credentials,
 * output modalities and voice cloning, audio formats, transcription model, source and target
 * languages, phrase corpus, same-language skipping, VAD tuning and timeouts. By default it
 * translates into English from 16 kHz PCM input.
 */
namespace DashScope.Qwen;

/// <summary>qwen-livetranslate-*-realtime 配置。</summary>
public sealed class QwenLiveTranslateOptions
{
    public string Url { get; set; } = "wss://dashscope.aliyuncs.com/api-ws/v1/realtime";
    public string Model { get; set; } = "qwen3.5-livetranslate-flash-realtime";
    public string? ApiKey { get; set; }
    public string? WorkspaceId { get; set; }
    public IList<string> Modalities { get; set; } = ["text", "audio"];
    public string? Voice { get; set; }
    public bool? EnableVoiceClone { get; set; }
    public string VoiceCloneFrequency { get; set; } = "once";
    public string? OutputAudioFormat { get; set; }
    public int SampleRate { get; set; } = 16000;
    public string InputAudioFormat { get; set; } = "pcm";
    public string TranscriptionModel { get; set; } = "qwen3-asr-flash-realtime";
    public string? SourceLanguage { get; set; }
    public string TargetLanguage { get; set; } = "en";
    public IDictionary<string, string>? CorpusPhrases { get; set; }
    public bool? SkipSameLanguageText { get; set; }
    public bool? SkipSameLanguageAudio { get; set; }
    public bool? EnableDebugInfo { get; set; }
    /// <summary>
    /// VadThreshold can be set to null, but VadSilenceMs always has a value, 1000 ms by default.
    /// </summary>
    public double? VadThreshold { get; set; } = 0.5;
    public int VadSilenceMs { get; set; } = 1000;
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Unlike the three timeouts, FinishMode has no default and stays null unless set.
    /// </summary>
    public QwenRealtimeFinishMode? FinishMode { get; set; }
}
