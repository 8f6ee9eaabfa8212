namespace DashScope;

/// <summary>
/// 错误码体系（仅 SDK 侧错误：客户端知道，服务端不知道）。
/// 不带 <c>SDK</c> 前缀；按类别分段。取值以 <see cref="DashScopeErrorEventArgs.Code"/>
/// 为准，<see cref="DashScopeErrorEventArgs.ServerErrorCode"/> 保留服务端原值。
/// </summary>
public static class DashScopeErrorCode
{
    /// <summary>成功（仅 Quick API 同步调用）。</summary>
    public const int Success = 0;

    /// <summary>配置无效/未设置（连接字符串、API Key、端点）。</summary>
    public const int ConfigInvalid = 240001;

    /// <summary>参数无效（客户端拒绝）。</summary>
    public const int IllegalParam = 240002;

    /// <summary>当前状态不允许该操作。</summary>
    public const int StateInvalid = 240014;

    /// <summary>pushStreamAudio 写入失败。</summary>
    public const int UpdateAudioError = 240051;

    /// <summary>网络连接失败（建连失败/异常中断 → 重连）。</summary>
    public const int NetworkError = 240062;

    /// <summary>Socket 已关闭。</summary>
    public const int SocketClosed = 240069;

    /// <summary>认证失败（401/鉴权）。</summary>
    public const int AuthFailed = 240070;

    /// <summary>HTTP 请求发送失败。</summary>
    public const int HttpSendFailed = 240072;

    /// <summary>HTTP 接收失败。</summary>
    public const int HttpReceiveFailed = 240073;

    /// <summary>HTTP 响应格式错误。</summary>
    public const int HttpResponseInvalid = 240074;

    /// <summary>服务端返回 5xx。</summary>
    public const int HttpServerError = 240075;

    /// <summary>服务端错误（通用；<see cref="DashScopeErrorEventArgs.ServerErrorCode"/> 携原生码）。</summary>
    public const int ServerError = 240080;

    /// <summary>连接超时（ConnectAsync 超时）。</summary>
    public const int ConnectionTimeout = 240091;

    /// <summary>等待 task-started 超时。</summary>
    public const int StartTimeout = 240092;

    /// <summary>等待 task-finished 超时。</summary>
    public const int StopTimeout = 240093;
}
