/*
 * Event data for a WebSocket task that fails midway or whose connection does not close normally.
 * It carries the local and server error codes, the task ID and any underlying exception, and
 * ToString folds them into one line.
 */
using System;

namespace DashScope;

/// <summary>WebSocket 任务中途发生异常，或连接未正常关闭。</summary>
public sealed class DashScopeErrorEventArgs : EventArgs
{
    /// <summary>与错误码对应的本地错误码。</summary>
    public required int Code { get; init; }

    /// <summary>服务端原始错误码，例如 <c>InvalidParameter</c>；若由客户端检测到，则为 <see langword="null"/>。</summary>
    public string? ServerErrorCode { get; init; }

    /// <summary>服务端原始错误描述；若由客户端检测到，则为 <see langword="null"/>。</summary>
    public string? ServerErrorMessage { get; init; }

    /// <summary>出错任务的 ID；与任务无关时为 <see langword="null"/>。</summary>
    public string? TaskId { get; init; }

    /// <summary>本次异常对应的底层异常（例如 <see cref="System.Net.WebSockets.WebSocketException"/>），如果有。</summary>
    public Exception? InnerException { get; init; }

    public override string ToString()
    {
        // Without a server message this falls back to the base ToString, which gives the type
        // name.
        string message = ServerErrorMessage ?? base.ToString() ?? "DashScope 错误。";
        // Absent server codes and task IDs print as "-".
        return $"[Code={Code} ServerCode={ServerErrorCode ?? "-"} TaskId={TaskId ?? "-"}] {message}";
    }
}
