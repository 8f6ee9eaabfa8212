/*
 * Drives one realtime session over a DashScopeWebSocketChannel and turns its callbacks into steps
 * that can be awaited. ConnectAsync opens the socket, waits on _createdTcs for session.created,
 * and only then sends the optional session.update. FinishAsync sends session.finish once and may
 * wait on _finishedTcs. HandleText and HandleClosed run on the socket's receive loop and complete
 * those sources. The volatile flags and Interlocked ints let callbacks and caller threads agree on
 * whether a close was expected and whether a fault was already reported. The completion sources
 * are never reset, so an instance serves a single session.
 */
using System.Text.Json.Nodes;

namespace DashScope.Internal;

/// <summary>
/// Realtime API WebSocket 会话信道：封装
/// <c>connect → 发送事件帧 → finish → 等待 session.finished</c>
/// 的完整生命周期，并把服务端的异步事件转换为可等待、可取消的调用结果。
/// </summary>
internal sealed class QwenRealtimeChannel : IAsyncDisposable
{
    private readonly Uri _url;
    private readonly string _apiKey;
    private readonly string? _workspaceId;
    private readonly TimeSpan _connectTimeout;
    private DashScopeWebSocketChannel? _channel;

    /// <summary>
    /// Set by HandleClosed once the socket is gone; FinishAsync uses it to skip work or to treat a
    /// failed wait as done.
    /// </summary>
    private volatile bool _closed;
    /// <summary>
    /// Set before local teardown so that the Closed callback that follows counts as success, not a
    /// fault.
    /// </summary>
    private volatile bool _localClose;
    /// <summary>
    /// The last known failure, returned by NotConnected so that a send after a drop reports the
    /// real cause.
    /// </summary>
    private volatile DashScopeException? _fault;

    /// <summary>
    /// These 0/1 flags are changed with Interlocked, so the finish send, the fault report and
    /// disposal each happen once across threads.
    /// </summary>
    private int _finishSent;
    private int _faultReported;
    private int _disposed;

    // 会话创建 / 会话结束两个等待点；连接故障时以异常完成，避免等待方永久挂起。
    private readonly TaskCompletionSource _createdTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting callers from resuming inline on the
    /// receive-loop thread when HandleText completes these sources.
    /// </summary>
    private readonly TaskCompletionSource _finishedTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public QwenRealtimeChannel(Uri url, string apiKey, string? workspaceId, TimeSpan connectTimeout)
    {
        _url = url;
        _apiKey = apiKey;
        _workspaceId = workspaceId;
        _connectTimeout = connectTimeout;
    }

    /// <summary>会话 ID（收到 <c>session.created</c> 后可用）。</summary>
    public string? SessionId { get; private set; }

    /// <summary>透明转发每条服务端事件（含 session.created / session.finished / error）。</summary>
    public Action<string, JsonObject>? OnServerEvent { get; init; }

    /// <summary>未知通道故障回调（连接异常）：由调用方映射为高层错误事件。</summary>
    public Action<DashScopeErrorEventArgs>? OnFault { get; init; }

    /// <summary>
    /// 建立连接并等待接收方的会话已创建事件；失败即抛。
    /// </summary>
    public async Task ConnectAsync(string? sessionUpdateFrame, TimeSpan startTimeout, CancellationToken ct)
    {
        var channel = new DashScopeWebSocketChannel();
        // Handlers are attached before connecting, so no frame is missed once the loop starts.
        channel.TextReceived += HandleText;
        channel.Closed += HandleClosed;
        // Published before the handshake, so an AbortAsync during connect can find the channel and
        // dispose it.
        _channel = channel;

        try
        {
            await channel.ConnectAsync(_url, _apiKey, _workspaceId, _connectTimeout, ct).ConfigureAwait(false);
        }
        catch (DashScopeException)
        {
            throw; // 原样抛出握手失败、超时等错误。
        }
        catch (Exception ex)
        {
            throw new DashScopeException(DashScopeErrorCode.NetworkError,
                "WebSocket 连接失败: " + ex.Message, taskId: SessionId, innerException: ex);
        }

        // 等待 session.created（带启动超时）。
        using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeoutCts.CancelAfter(startTimeout);
            try
            {
                // A fault from an error event or a dropped connection surfaces here as that
                // DashScopeException, not as a timeout.
                await _createdTcs.Task.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation wins over both a fault and the timeout.
                if (ct.IsCancellationRequested)
                {
                    throw; // 调用方取消：按取消语义上抛。
                }
                // 等待期间连接已出错：抛出原始错误。
                if (_createdTcs.Task.IsFaulted)
                {
                    // Covers a fault that landed just as the timeout fired; awaiting the faulted
                    // task rethrows its exception.
                    await _createdTcs.Task.ConfigureAwait(false); // 抛出连接异常
                }
                // A startTimeout of 10 s without session.created gives ConnectionTimeout with
                // "10s" in the message; the socket is still open at this point.
                throw new DashScopeException(DashScopeErrorCode.ConnectionTimeout,
                    $"等待 session.created 超时（{startTimeout.TotalSeconds:0.#}s）: {_url}");
            }
        }

        // session.update 在 session.created 之后发送。
        if (sessionUpdateFrame != null)
        {
            await channel.SendTextAsync(sessionUpdateFrame, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 发送一条原始客户端事件 JSON。连接未建立或已关闭时抛出当前通道故障，
    /// 无故障记录时抛 <see cref="DashScopeErrorCode.StateInvalid"/>。
    /// </summary>
    public Task SendRawEventAsync(string frame, CancellationToken ct)
    {
        var channel = _channel;
        if (channel == null || !channel.IsOpen)
        {
            // Prefers the recorded fault over a generic StateInvalid.
            throw NotConnected();
        }
        // The socket can still drop between the check and the send; that case surfaces as
        // SocketClosed from SendTextAsync.
        return channel.SendTextAsync(frame, ct);
    }

    /// <summary>
    /// 按模式结束会话：非 CloseOnly 时仅发送一次 <c>session.finish</c>；FinishAndWait 模式等待服务端
    /// <c>session.finished</c>（带超时），其余模式直接中止连接。
    /// </summary>
    public async Task FinishAsync(string finishFrame, QwenRealtimeFinishMode mode, TimeSpan stopTimeout, CancellationToken ct)
    {
        var channel = _channel;
        if (channel == null || _closed)
        {
            // When never connected or already closed, no finish frame is sent, nothing is awaited
            // and nothing is aborted.
            return; // 未建连或已断开——无需关闭
        }

        // CloseOnly never sends the frame. The other modes claim _finishSent, which also tells
        // HandleClosed that a later close is expected.
        if (mode != QwenRealtimeFinishMode.CloseOnly && Interlocked.CompareExchange(ref _finishSent, 1, 0) == 0)
        {
            // 并发到达时仅首次发送会话结束帧，避免重复结束同一会话。发送失败（连接已断）直接忽略。
            try
            {
                await channel.SendTextAsync(finishFrame, ct).ConfigureAwait(false);
            }
            catch (DashScopeException ex) when (ex.Code is DashScopeErrorCode.NetworkError
                or DashScopeErrorCode.SocketClosed)
            {
                // Returns without waiting and without calling AbortAsync.
                return;
            }
        }

        // Every mode except FinishAndWait tears down right after the finish frame, without waiting.
        if (mode != QwenRealtimeFinishMode.FinishAndWait)
        {
            await AbortAsync().ConfigureAwait(false); // 不等待服务端 session.finished。
            return;
        }

        // Only FinishAndWait reaches this point.
        using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeoutCts.CancelAfter(stopTimeout);
            try
            {
                // Completes on session.finished or session.closed, or on any close once the finish
                // frame was sent; it faults on an unexpected drop or an abort.
                await _finishedTcs.Task.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                if (ct.IsCancellationRequested)
                {
                    throw; // 调用方取消：按取消语义上抛。
                }
                // 等待期间连接已出错：已关闭则视为结束，否则抛出原始错误。
                if (_finishedTcs.Task.IsFaulted)
                {
                    // A faulted wait on a socket that is already closed counts as finished.
                    if (_closed)
                    {
                        return; // 连接已关闭：视为结束。
                    }
                    await _finishedTcs.Task.ConfigureAwait(false); // 抛出服务端错误或连接异常。
                }
                throw new DashScopeException(DashScopeErrorCode.StopTimeout,
                    $"等待 session.finished 超时（{stopTimeout.TotalSeconds:0.#}s），SessionId={SessionId}");
            }
            catch (DashScopeException) when (_closed)
            {
            }
        }

        // Reached after a normal finish, after a swallowed fault on a closed socket, or via the
        // filtered catch above.
        await AbortAsync().ConfigureAwait(false); // 收尾：拆除底层连接。
    }

    /// <summary>
    /// 中止连接：拆除底层 WebSocket，并以“会话已取消”结束所有仍在等待的调用。
    /// </summary>
    public async Task AbortAsync()
    {
        var channel = _channel;
        if (channel == null)
        {
            return;
        }
        // Nulling the channel first also makes a second AbortAsync return at once.
        _channel = null; // 先发布中止态：后续发送直接判为未连接。
        _localClose = true; // 主动中止：随后的连接关闭不视为故障。
        // Keeps any earlier fault, so NotConnected still reports the original cause.
        _fault ??= new DashScopeException(DashScopeErrorCode.SocketClosed, "会话已取消。",
            taskId: SessionId);
        // Disposing the socket runs its own abort; the resulting Closed callback sees _localClose
        // and resolves _finishedTcs as success.
        await channel.DisposeAsync().ConfigureAwait(false);
        var cancelled = new DashScopeException(DashScopeErrorCode.SocketClosed, "会话已取消。",
            taskId: SessionId);
        // The Try variants do nothing for sources that are already complete, so a session that was
        // created keeps that result.
        _createdTcs.TrySetException(cancelled);
        _finishedTcs.TrySetException(cancelled);
    }

    private void HandleText(string json)
    {
        JsonObject? root;
        try
        {
            // Malformed frames and frames that are not objects are ignored.
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch
        {
            return;
        }
        if (root == null)
        {
            return;
        }
        // A missing type yields null, which falls to default and is forwarded with a null type.
        var type = root.Prop("type").AsString();

        switch (type)
        {
            // 会话事件：先做本通道自己的状态处理，再转发给高层业务回调。
            case "session.created":
                // The id comes from session.id and is null if absent; the connect wait is released
                // either way.
                SessionId = root.Prop("session").Prop("id").AsString();
                _createdTcs.TrySetResult();
                OnServerEvent?.Invoke(type, root);
                break;
            case "session.finished":
            case "session.closed":
                OnServerEvent?.Invoke(type, root);
                // Signalled after forwarding, so handlers finish seeing the event before the
                // finish wait completes.
                _finishedTcs.TrySetResult();
                return;
            case "error":
                var error = root.Prop("error");
                var code = error.Prop("code").AsString();
                var message = error.Prop("message").AsString();
                // Fails only the connect wait; a session that was already created goes on, and the
                // error reaches callers through OnServerEvent.
                _createdTcs.TrySetException(new DashScopeException(
                    DashScopeErrorCode.ServerError, "服务端错误: " + (message ?? "unknown"),
                    taskId: SessionId,
                    serverErrorCode: code, serverErrorMessage: message));
                OnServerEvent?.Invoke(type, root);
                break;
            default:
                // 其余业务事件（response.* / input_audio_buffer.* / conversation.item.* 及未来新增事件）原样转发。
                OnServerEvent?.Invoke(type, root);
                break;
        }
    }

    private void HandleClosed(Exception? error)
    {
        _closed = true;
        // Expected closes are a local teardown or any close after session.finish was sent.
        if (_localClose || Volatile.Read(ref _finishSent) == 1)
        {
            _finishedTcs.TrySetResult(); // 本端主动发起 close（已发送协议结束帧 / AbortAsync 拆除）——按关闭成功处理。
            return;
        }
        // A null error means the loop ended without an exception, which maps to SocketClosed; an
        // exception maps to NetworkError.
        var fault = error == null
            ? new DashScopeException(DashScopeErrorCode.SocketClosed, "连接被服务端关闭。",
                taskId: SessionId)
            : new DashScopeException(DashScopeErrorCode.NetworkError, "连接异常中断: " + error.Message,
                taskId: SessionId, innerException: error);
        _fault = fault;
        // 向仍在等待的会话层投递故障，并仅上报一次故障回调。
        var sessionLayerWasOpen = !_createdTcs.Task.IsCompleted || !_finishedTcs.Task.IsCompleted;
        _createdTcs.TrySetException(fault);
        _finishedTcs.TrySetException(fault);
        // Reported only if some wait was still pending, and at most once thanks to _faultReported.
        if (sessionLayerWasOpen && Interlocked.CompareExchange(ref _faultReported, 1, 0) == 0)
        {
            OnFault?.Invoke(new DashScopeErrorEventArgs
            {
                Code = fault.Code,
                ServerErrorMessage = fault.Message,
                TaskId = SessionId,
                InnerException = error,
            });
        }
    }

    /// <summary>
    /// 构造“连接不可用”异常，附当前通道故障（<see cref="DashScopeErrorCode.StateInvalid"/>）。
    /// </summary>
    private DashScopeException NotConnected() => _fault ?? new DashScopeException(DashScopeErrorCode.StateInvalid,
        "连接未建立或已关闭。", taskId: SessionId);

    public async ValueTask DisposeAsync()
    {
        // Exchange makes repeated DisposeAsync calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        var channel = _channel;
        // Unlike AbortAsync, this neither records a fault nor fails pending waits directly; the
        // Closed callback sees _localClose and resolves _finishedTcs.
        _channel = null; // 发布中止态（与 AbortAsync 一致）
        _localClose = true; // 主动拆除：随后的连接关闭不视为故障
        if (channel != null)
        {
            await channel.DisposeAsync().ConfigureAwait(false);
        }
    }
}
