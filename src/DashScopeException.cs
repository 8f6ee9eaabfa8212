/*
 * Base SDK exception that carries a local code plus an optional server code, server message, task
 * ID and request ID. When a server code is given, it is also appended to the exception's Message.
 */
using System;

namespace DashScope;

/// <summary>SDK 错误基类型。</summary>
public class DashScopeException : Exception
{
    public DashScopeException(
        int code,
        string message,
        string? serverErrorCode = null,
        string? serverErrorMessage = null,
        string? taskId = null,
        string? requestId = null,
        Exception? innerException = null)
        : base(BuildMessage(message, serverErrorCode), innerException)
    {
        Code = code;
        ServerErrorCode = serverErrorCode;
        ServerErrorMessage = serverErrorMessage;
        TaskId = taskId;
        RequestId = requestId;
    }

    /// <summary>与 SDK 错误码对应的本地错误码。</summary>
    public int Code { get; }

    /// <summary>服务端原始错误码；客户端侧错误为 <see langword="null"/>。</summary>
    public string? ServerErrorCode { get; }

    /// <summary>服务端原始错误描述；客户端侧错误为 <see langword="null"/>。</summary>
    public string? ServerErrorMessage { get; }

    /// <summary>出错任务的 ID；与任务无关时为 <see langword="null"/>。</summary>
    public string? TaskId { get; }

    /// <summary>服务端返回的请求 ID。</summary>
    public string? RequestId { get; }

    private static string BuildMessage(string message, string? serverErrorCode)
    {
        // For example, message "HTTP 500" with server code "Throttling" gives "HTTP 500
        // (server_error_code=Throttling)". The server's own message is kept only in
        // ServerErrorMessage.
        return serverErrorCode is null ? message : $"{message} (server_error_code={serverErrorCode})";
    }
}
