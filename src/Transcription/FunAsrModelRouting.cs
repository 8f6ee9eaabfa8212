namespace DashScope.Transcription;

/// <summary>
/// 只按"模型名字面特征"判定协议，不替调用方推荐/查注册表；判定委托给 ModelRouting。
/// qwen-*-asr-flash / fun-asr-flash → 同步 POST（本包 <see cref="FunAsrFlashFileTranscriber"/>）。
/// </summary>
public static class FunAsrModelRouting
{
    /// <summary>
    /// Every member forwards to ModelRouting unchanged, so the naming rules and any change to them
    /// live there.
    /// </summary>
    public static bool MatchWithDate(string model, string basis) => ModelRouting.MatchWithDate(model, basis);

    public static bool MatchQwenAudio(string model, string suffix)
        => ModelRouting.MatchQwenAudio(model, suffix);

    /// <summary>异步报文协议（POST 提交 + GET task 轮询）。</summary>
    public static bool IsAsyncFileTransModel(string model) => ModelRouting.IsAsyncFileTransModel(model);

    /// <summary>Flash 录音文件同步转写：qwen-audio-&lt;版本&gt;-asr-flash[-日期] 或 fun-asr-flash[-日期]。</summary>
    public static bool IsFlashFileTransModel(string model) => ModelRouting.IsFlashFileTransModel(model);
}
