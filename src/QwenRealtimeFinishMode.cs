namespace DashScope;

/// <summary>实时会话收尾方式。</summary>
public enum QwenRealtimeFinishMode
{
    /// <summary>发送结束并等待完成。</summary>
    FinishAndWait = 0,

    /// <summary>发送结束但不等待。</summary>
    FinishWithoutWait = 1,

    /// <summary>只关闭连接。</summary>
    CloseOnly = 2,
}
