/*
 * Runs one task over a WebSocket channel. StartAsync connects, sends a run-task frame carrying a
 * fresh TaskId and waits for task-started; callers then push text or binary frames; FinishAsync
 * sends finish-task and waits for the task-finished payload. Incoming text is parsed by
 * HandleText, which completes two completion sources shared with the waiting methods and forwards
 * result-generated payloads to OnResultGenerated. A close, a server task-failed event or
 * CancelAsync faults both completion sources, so neither wait can hang, and the first fault is
 * reported once through OnFault.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using DashScope.Internal;

namespace DashScope.Internal;

/// <summary>任务型 WebSocket 协议连接：run-task → task-started → 音频 → finish-task → result-generated*/task-finished。</summary>
/// <remarks>
/// 流水线契约：
/// - 收包路由：由调用方注入 <see cref="OnResultGenerated"/>；收发解耦 = Channel + 独立读循环。
/// - 事件串行化：本类 <see cref="HandleText"/> 单线程消费 → 用户事件天然按序。
/// - 等待无死角：start/stop/cancel 都有 WaitAsync 超时；任何断连把两个等待一起置错误。
/// </remarks>
internal sealed class TaskProtocolConnection : IAsyncDisposable
{
    private readonly Uri _url;
    private readonly string? _apiKey;
    private readonly string? _workspaceId;
    private readonly TimeSpan _connectTimeout;

    private DashScopeWebSocketChannel? _channel;
    /// <summary>
    /// Both completion sources run continuations asynchronously, so completing them from the
    /// channel's receive callback does not run the awaiting caller's code inline on that thread.
    /// </summary>
    private readonly TaskCompletionSource _startedTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<JsonObject> _finishedTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// These three are 0/1 flags flipped with Interlocked, so each guarded action runs at most once
    /// even under concurrent calls; none is ever reset.
    /// </summary>
    private int _finishSent;
    private int _faultReported;
    private int _disposed;
    /// <summary>
    /// Set before the channel is disposed by CancelAsync or DisposeAsync, so HandleClosed can word
    /// a quiet close as closed locally rather than by the server.
    /// </summary>
    private volatile bool _localClose;

    public TaskProtocolConnection(Uri url, string? apiKey, string? workspaceId, TimeSpan connectTimeout)
    {
        _url = url;
        _apiKey = apiKey;
        _workspaceId = workspaceId;
        _connectTimeout = connectTimeout;
        // The "N" format gives 32 hex digits without hyphens; the same id goes into every frame
        // header and into every exception's requestId.
        TaskId = Guid.NewGuid().ToString("N");
    }

    public string TaskId { get; }

    /// <summary>result-generated 用户回调（在 WS 读循环中同步触发）。</summary>
    public Action<JsonObject>? OnResultGenerated { get; init; }

    /// <summary>二进制帧用户回调。</summary>
    public Action<byte[]>? OnBinary { get; init; }

    /// <summary>连接错误用户回调。</summary>
    public Action<DashScopeErrorEventArgs>? OnFault { get; init; }

    /// <summary>是否已收到 task-started。</summary>
    public bool IsStarted => _startedTcs.Task.IsCompletedSuccessfully;

    /// <summary>
    /// 建连 + 发送 run-task + 等待 task-started（含超时）。
    /// 失败抛 <see cref="DashScopeException"/>；此后连接已为可用状态。
    /// </summary>
    /// <param name="streaming">run-task 的 header.streaming：任务型 WS（ws/v1/inference）固定 "duplex"；
    /// 同栈 SSE（generation/v1）固定 "out"（SDK 网关实测 400 <c>streaming字段必须为out</c>）。</param>
    public async Task StartAsync(
        JsonObject runTaskPayload, TimeSpan startTimeout, CancellationToken ct,
        string streaming = "duplex")
    {
        var channel = new DashScopeWebSocketChannel();
        // Handlers are attached before connecting, so they are in place for anything the channel
        // raises from then on.
        channel.TextReceived += HandleText;
        // OnBinary is read at each frame, so with no callback set binary frames are simply
        // dropped.
        channel.BinaryReceived += b => OnBinary?.Invoke(b);
        channel.Closed += HandleClosed;
        _channel = channel;

        try
        {
            await channel
                .ConnectAsync(_url, _apiKey, _workspaceId, _connectTimeout, ct)
                .ConfigureAwait(false);
        }
        catch (DashScopeException)
        {
            // A DashScopeException already carries its code and passes through unchanged; any
            // other exception becomes NetworkError with the original kept as the inner exception.
            throw;
        }
        catch (Exception ex)
        {
            throw new DashScopeException(DashScopeErrorCode.NetworkError,
                $"WebSocket 连接失败: {ex.Message}",
                requestId: TaskId, innerException: ex);
        }

        var frame = JsonBuilder.Build(w =>
        {
            w.WriteStartObject();
            w.WriteStartObject("header");
            w.WriteString("action", "run-task");
            w.WriteString("task_id", TaskId);
            // run-task header 的 streaming：任务型 WS 固定 "duplex"；同栈 SSE 由调用方指定 "out"
            w.WriteString("streaming", streaming);
            w.WriteEndObject();
            w.WritePropertyName("payload");
            // The payload is written raw from its serialized string; with validation left on, the
            // writer still checks that it is well-formed JSON.
            w.WriteRawValue(runTaskPayload.ToJsonString(), skipInputValidation: false);
            w.WriteEndObject();
        });

        await channel.SendTextAsync(frame, ct).ConfigureAwait(false);

        // If task-failed or a close arrives before task-started, this wait throws that exception
        // instead of timing out.
        await AwaitWithTimeout(
            _startedTcs.Task, startTimeout, ct,
            DashScopeErrorCode.StartTimeout,
            $"等待 task-started 超时（{startTimeout.TotalSeconds:0.#}s），TaskId={TaskId}")
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Both sends use whatever channel is current; once CancelAsync or DisposeAsync has cleared it
    /// they throw StateInvalid.
    /// </summary>
    public Task SendTextAsync(string frame, CancellationToken ct) =>
        (_channel ?? throw NotConnected()).SendTextAsync(frame, ct);

    public Task SendBinaryAsync(ReadOnlyMemory<byte> data, CancellationToken ct) =>
        (_channel ?? throw NotConnected()).SendBinaryAsync(data, ct);

    /// <summary>
    /// 发送 finish-task 并等待 task-finished（含超时）；幂等：重复调用共享同一结果。
    /// </summary>
    public Task<JsonObject> FinishAsync(
        string? inputDirective, TimeSpan stopTimeout, CancellationToken ct)
    {
        // The flag is never reset, so if the first caller's send throws, a later call does not
        // resend finish-task and only waits on the same result.
        if (Interlocked.CompareExchange(ref _finishSent, 1, 0) != 0)
        {
            return AwaitFinishedAsync(stopTimeout, ct); // 已发送 → 共享结果（各调用方可有不同 ct）
        }

        var frame = JsonBuilder.Build(w =>
        {
            w.WriteStartObject();
            w.WriteStartObject("header");
            w.WriteString("action", "finish-task");
            w.WriteString("task_id", TaskId);
            // finish-task always says duplex, unlike run-task, whose streaming value the caller
            // chooses.
            w.WriteString("streaming", "duplex");
            w.WriteEndObject();
            w.WriteStartObject("payload");
            w.WriteStartObject("input");
            // With a null directive the frame still carries an empty input object, i.e. payload
            // {"input":{}}.
            if (inputDirective is not null)
            {
                w.WriteString("directive", inputDirective);
            }
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteEndObject();
        });

        return SendFinishAndWaitAsync(frame, stopTimeout, ct);
    }

    /// <summary>
    /// Sending comes first; if it throws, the wait is never reached and the exception goes to the
    /// first caller.
    /// </summary>
    private async Task<JsonObject> SendFinishAndWaitAsync(string finishFrame, TimeSpan timeout, CancellationToken token)
    {
        await (_channel ?? throw NotConnected()).SendTextAsync(finishFrame, token).ConfigureAwait(false);
        return await AwaitFinishedAsync(timeout, token).ConfigureAwait(false);
    }

    /// <summary>等待 task-finished（含超时/取消）。</summary>
    public Task<JsonObject> WaitFinishedAsync(TimeSpan stopTimeout, CancellationToken ct)
        => AwaitFinishedAsync(stopTimeout, ct);

    private async Task<JsonObject> AwaitFinishedAsync(TimeSpan stopTimeout, CancellationToken ct)
    {
        return await AwaitWithTimeout(
            _finishedTcs.Task, stopTimeout, ct,
            DashScopeErrorCode.StopTimeout,
            $"等待 task-finished 超时（{stopTimeout.TotalSeconds:0.#}s），TaskId={TaskId}")
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 取消任务：本地断开（服务端视为未完成任务）；两个等待置取消异常。
    /// </summary>
    public async Task CancelAsync()
    {
        // Both waits are faulted before the channel is disposed, so if disposal raises Closed,
        // HandleClosed finds both already complete, taskIncomplete is false, and no OnFault fires
        // for the cancel.
        _localClose = true;
        var cancelled = new DashScopeException(DashScopeErrorCode.SocketClosed,
            "任务已取消。", requestId: TaskId);
        _startedTcs.TrySetException(cancelled);
        _finishedTcs.TrySetException(cancelled);

        // Exchange hands the channel to exactly one of CancelAsync or DisposeAsync, so it is
        // disposed once and later sends throw the not-connected error.
        var ch = Interlocked.Exchange(ref _channel, null);
        if (ch is not null)
        {
            await ch.DisposeAsync().ConfigureAwait(false);
        }
    }

    // -------- 接收分派（读循环线程）--------

    private void HandleText(string json)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(json);
        }
        catch
        {
            return; // 非 JSON 文本帧忽略
        }

        var h = JsonRead.Prop(node, "header");
        var evt = JsonRead.AsString(JsonRead.Prop(h, "event"));
        var payload = JsonRead.Prop(node, "payload") as JsonObject;

        // Any event value other than the four cases below is ignored.
        switch (evt)
        {
            case "task-started":
                // TrySetResult makes a repeated task-started harmless; only the first completes
                // the wait.
                _startedTcs.TrySetResult();
                break;

            case "result-generated":
                // 仅在任务已启动后分派用户回调（防止 start 前的异常事件泄漏）
                if (IsStarted)
                {
                    OnResultGenerated?.Invoke(payload!);
                }
                break;

            case "task-finished":
                // The payload object itself becomes FinishAsync's result; a task-finished arriving
                // after a failure or close is ignored by TrySetResult.
                _finishedTcs.TrySetResult(payload!);
                break;

            case "task-failed":
                var code = JsonRead.AsString(JsonRead.Prop(h, "error_code"));
                var msg = JsonRead.AsString(JsonRead.Prop(h, "error_message"));
                var ex = new DashScopeException(DashScopeErrorCode.ServerError,
                    "服务端任务失败: " + (msg ?? "未知错误"),
                    serverErrorCode: code, serverErrorMessage: msg, requestId: TaskId);
                // Both waits receive the same exception, and ReportFault raises OnFault carrying
                // the server's own code and message.
                _startedTcs.TrySetException(ex);
                _finishedTcs.TrySetException(ex);
                ReportFault(ex, code, msg);
                break;
        }
    }

    /// <summary>
    /// Called by the channel when the connection ends; error is null for a quiet close.
    /// </summary>
    private void HandleClosed(Exception? error)
    {
        DashScopeException ex;
        if (error is null)
        {
            // 安静关闭：非本地主动关 → 服务端关闭；任务已完成后的关闭不算 fault
            var reason = _localClose ? "连接已由本端关闭（StopAsync 未完成）" : "连接被服务端关闭";
            ex = new DashScopeException(DashScopeErrorCode.SocketClosed,
                reason + "，TaskId=" + TaskId, requestId: TaskId);
        }
        else
        {
            ex = new DashScopeException(DashScopeErrorCode.NetworkError,
                "连接异常中断: " + error.Message, requestId: TaskId, innerException: error);
        }

        // Read before the TrySetException calls below, which would otherwise mark both tasks
        // complete. Example: task-finished arrives and then the server closes, so both are already
        // complete and no OnFault fires; a close while still waiting for task-finished fires
        // OnFault once.
        var taskIncomplete = !_startedTcs.Task.IsCompleted || !_finishedTcs.Task.IsCompleted;
        _startedTcs.TrySetException(ex);
        _finishedTcs.TrySetException(ex);

        // Shares _faultReported with ReportFault, so at most one OnFault is raised per connection
        // across both paths.
        if (taskIncomplete && Interlocked.CompareExchange(ref _faultReported, 1, 0) == 0)
        {
            // Here ServerErrorMessage holds the SDK-side text and ServerErrorCode stays unset.
            OnFault?.Invoke(new DashScopeErrorEventArgs
            {
                Code = ex.Code,
                ServerErrorMessage = ex.Message,
                TaskId = TaskId,
                InnerException = error,
            });
        }
    }

    private void ReportFault(DashScopeException ex, string? serverCode, string? serverMsg)
    {
        if (Interlocked.CompareExchange(ref _faultReported, 1, 0) != 0)
        {
            return;
        }
        OnFault?.Invoke(new DashScopeErrorEventArgs
        {
            Code = ex.Code,
            ServerErrorCode = serverCode,
            ServerErrorMessage = serverMsg,
            TaskId = TaskId,
            InnerException = ex,
        });
    }

    /// <summary>
    /// Returns rather than throws, so it can be used inside throw expressions.
    /// </summary>
    private DashScopeException NotConnected() => new(DashScopeErrorCode.StateInvalid,
        "连接未建立或已关闭，TaskId=" + TaskId, requestId: TaskId);

    /// <summary>
    /// WaitAsync(timeout) 不会取消底层 TCS —— 超时/取消分支统一观察底层 TCS，避免迟到的异常成为未观察的 Task 异常。
    /// </summary>
    private async Task<T> AwaitWithTimeout<T>(
        Task<T> task, TimeSpan timeout, CancellationToken ct, int timeoutCode, string timeoutMessage)
    {
        // The linked source cancels on either the caller's token or the timeout, so the catch
        // checks ct to tell them apart. Example: a 5s timeout with ct never cancelled ends after
        // 5s in the catch, which throws timeoutCode.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            return await task.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            if (ct.IsCancellationRequested)
            {
                throw; // 外部取消：调用方意图，原样抛出
            }
            // 超时：观察底层（已置错的）TCS 的异常 → 不泄漏为未观察异常
            if (task.IsFaulted)
            {
                await task.ConfigureAwait(false);
            }
            throw new DashScopeException(timeoutCode, timeoutMessage, requestId: TaskId);
        }
    }

    /// <summary>
    /// WaitAsync(timeout) 不会取消底层 TCS —— 超时/取消分支统一观察底层 TCS，避免迟到的异常成为未观察的 Task 异常。
    /// </summary>
    private async Task AwaitWithTimeout(
        Task task, TimeSpan timeout, CancellationToken ct, int timeoutCode, string timeoutMessage)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            await task.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            if (ct.IsCancellationRequested)
            {
                throw; // 外部取消：调用方意图，原样抛出
            }
            // Same rule as the generic overload: a faulted task's own exception wins over the
            // timeout error.
            if (task.IsFaulted)
            {
                await task.ConfigureAwait(false);
            }
            throw new DashScopeException(timeoutCode, timeoutMessage, requestId: TaskId);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Unlike CancelAsync, disposal does not fault the waits itself; pending waits are faulted
        // only if the channel reports a close to HandleClosed.
        var ch = Interlocked.Exchange(ref _channel, null);
        if (ch is not null)
        {
            // 标记本端关闭，使随后的 Closed 回调按本端关闭处理。
            _localClose = true;
            await ch.DisposeAsync().ConfigureAwait(false);
        }
    }
}
