/*
 * Settings for the asynchronous file transcription client: the endpoint, credentials, status poll
 * interval, overall completion timeout and per-request HTTP timeout. The defaults are 500 ms, 10
 * minutes and 30 seconds.
 */
using System;

namespace DashScope.Transcription;

/// <summary>异步文件转写客户端配置。</summary>
public sealed class FileTranscriberOptions
{
    /// <summary>转写服务接入点。</summary>
    public string Url { get; set; } = "https://dashscope.aliyuncs.com/api/v1/services/audio/asr/transcription";

    public string? ApiKey { get; set; }
    public string? WorkspaceId { get; set; }

    /// <summary>任务状态轮询间隔。</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>子任务完成整体超时时间（含排队 + 转写时间）。</summary>
    public TimeSpan CompletionTimeout { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>单次 HTTP 请求超时。</summary>
    public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(30);
}
