namespace DashScope.Qwen;

/// <summary>
/// 回答方式语义档。
/// </summary>
public enum QwenLiveTurnMode
{
    /// <summary>服务端全自动。</summary>
    Duplex,

    /// <summary>服务端高可靠 VAD。</summary>
    ServerVad
}

/// <summary>
/// 服务端按什么推理。
/// </summary>
public enum QwenLiveDelegationMode
{
    /// <summary>
    /// Implicit values 0, 1, 2 follow declaration order, so reordering changes stored numbers.
    /// </summary>
    Client,

    Responses,

    None
}
