/*
 * Wraps a single ClientWebSocket. ConnectAsync sets the auth and SDK headers, runs the handshake
 * under a linked timeout, and only then starts a background receive loop. The loop joins fragments
 * into whole messages and raises TextReceived or BinaryReceived from inside the loop, so a handler
 * runs synchronously and holds up the next receive until it returns. Send failures become
 * SocketClosed. AbortAsync and DisposeAsync cancel the loop, attempt a short close handshake and
 * wait a bounded time for the loop. The loop's finally raises Closed, guarded so that it fires at
 * most once.
 */
using System.Net.WebSockets;
using System.Threading.Channels;
using System.Text;

namespace DashScope.Internal;

/// <summary>
/// 最小可用的 <see cref="ClientWebSocket"/> 封装：连接、发送文本/二进制帧、独立后台线程循环收包。
/// <para>
/// 收包循环负责把分片消息拼成完整帧（WebSocket 一条消息可能带 <c>EndOfMessage=false</c>），
/// 文本帧通过 <see cref="TextReceived"/>、二进制帧通过 <see cref="BinaryReceived"/> 回调交给上层——
/// 实时语音协议在文本帧里承载全部事件（<c>response.audio.delta</c> 以 Base64 内联音频），因此二进制帧
/// 为空分支（服务端当前不发二进制帧，保留以容错）。
/// </para>
/// </summary>
internal sealed class DashScopeWebSocketChannel : IAsyncDisposable
{
    /// <summary>收包缓冲大小（16 KiB，覆盖“带图像帧”之类的较大文本帧）。</summary>
    private const int ReceiveBufferSize = 16 * 1024;

    /// <summary>
    /// Owned by this instance; a ClientWebSocket can be connected only once, so every new
    /// connection needs a new channel.
    /// </summary>
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Cancelled by AbortAsync to pull the loop out of ReceiveAsync; it is disposed only in
    /// DisposeAsync, after the abort.
    /// </summary>
    private readonly CancellationTokenSource _loopCts = new();
    /// <summary>
    /// Stays null if the handshake failed, which CompleteLoopAsync treats as nothing to wait for.
    /// </summary>
    private Task? _receiveLoop;
    /// <summary>
    /// A 0/1 flag flipped with Interlocked so that Closed is raised at most once.
    /// </summary>
    private int _closedReported;

    /// <summary>收到一条完整文本帧时触发（参数为解码后的 JSON 文本）。</summary>
    public event Action<string>? TextReceived;

    /// <summary>收到一条完整二进制帧时触发（参数为帧载荷）。</summary>
    public event Action<byte[]>? BinaryReceived;

    /// <summary>连接关闭时触发一次（<c>null</c> 表示服务端正常关闭或本地主动关闭）。</summary>
    public event Action<Exception?>? Closed;

    /// <summary>连接当前是否处于可收发状态。</summary>
    public bool IsOpen => _socket.State == WebSocketState.Open;

    /// <summary>
    /// 建立 WebSocket 连接并启动收包线程。
    /// </summary>
    /// <param name="url">服务端地址（<c>wss://</c>）。</param>
    /// <param name="apiKey">DashScope API Key（以 <c>bearer</c> 形式放入 <c>Authorization</c> 头）。</param>
    /// <param name="workspaceId">业务空间 ID（
    ///   为空字符串时省略 <c>X-DashScope-WorkSpace</c> 头）。</param>
    /// <param name="connectTimeout">握手超时；超时抛 <see cref="DashScopeErrorCode.NetworkError"/>。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task ConnectAsync(Uri url, string apiKey, string? workspaceId,
        TimeSpan connectTimeout, CancellationToken ct)
    {
        // Request headers must be set before ConnectAsync, because the options are locked once the
        // handshake starts.
        _socket.Options.SetRequestHeader("Authorization", "bearer " + apiKey);
        // A null or empty workspace omits the header instead of sending an empty value.
        if (!string.IsNullOrEmpty(workspaceId))
        {
            _socket.Options.SetRequestHeader("X-DashScope-WorkSpace", workspaceId);
        }
        _socket.Options.SetRequestHeader("user-agent", DashScopeInfo.UserAgent);
        _socket.Options.SetRequestHeader(DashScopeInfo.SdkClientHeader, DashScopeInfo.SdkClient);

        // Linked so that either the caller's token or the connect timeout can cancel the
        // handshake; the catch filter below tells the two apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(connectTimeout);
        try
        {
            await _socket.ConnectAsync(url, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (WebSocketException ex)
        {
            // The handshake status is read from the exception message text: a message containing
            // "401" or "403" maps to AuthFailed, and anything else maps to
            // NetworkError.
            throw new DashScopeException(
                ex.Message.Contains("401") || ex.Message.Contains("403")
                    ? DashScopeErrorCode.AuthFailed
                    : DashScopeErrorCode.NetworkError,
                "WebSocket 握手失败: " + ex.Message, innerException: ex);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired; a caller cancellation passes through as
            // OperationCanceledException. The format 0.# prints 5 s as "5s" and 2.5 s as "2.5s".
            throw new DashScopeException(DashScopeErrorCode.NetworkError,
                $"WebSocket 连接超时（{connectTimeout.TotalSeconds:0.#}s）: {url}");
        }

        // Started only after a successful handshake; from then on, events can arrive on a pool
        // thread at any time.
        _receiveLoop = Task.Run(ReceiveLoopAsync);
    }

    /// <summary>发送 JSON 文本帧。连接不可用时抛 <see cref="DashScopeErrorCode.SocketClosed"/>。</summary>
    /// <exception cref="DashScopeException">连接已断开或当前不可发送。</exception>
    public async Task SendTextAsync(string text, CancellationToken ct)
    {
        // The whole text goes out as one message with endOfMessage true, with no fragmentation on
        // send.
        var buffer = Encoding.UTF8.GetBytes(text);
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        catch (WebSocketException ex)
        {
            // Only WebSocketException is translated; cancellation through ct and any other
            // exception propagate unchanged.
            throw Unusable(ex);
        }
    }

    /// <summary>发送二进制帧。连接不可用时抛 <see cref="DashScopeErrorCode.SocketClosed"/>。</summary>
    /// <exception cref="DashScopeException">连接已断开或当前不可发送。</exception>
    public async Task SendBinaryAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        try
        {
            await _socket.SendAsync(data, WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
        }
        catch (WebSocketException ex)
        {
            throw Unusable(ex);
        }
    }

    /// <summary>连接断开导致帧未发出（<see cref="DashScopeErrorCode.SocketClosed"/>）。</summary>
    private static DashScopeException Unusable(WebSocketException ex) =>
        new(DashScopeErrorCode.SocketClosed, "连接已不可用，本帧未能发出: " + ex.Message, innerException: ex);

    /// <summary>尽力中止连接：取消收包线程、尽力发送 close 帧（最多等待 200ms），
    /// 并短暂等待收包线程结束。</summary>
    public async Task AbortAsync()
    {
        // Cancelling first makes the loop leave ReceiveAsync and exit through its cancellation
        // catch.
        _loopCts.Cancel();
        try
        {
            // A close frame may only be sent in these two states; CloseReceived means the peer has
            // already sent its close.
            if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
            {
                // The 200 ms cap keeps an unresponsive peer from stalling the abort; any failure
                // is swallowed.
                using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "abort", cts.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            // 尽力而为。
        }
        // The wait is bounded, so a stuck loop cannot hold up the abort for more than 2 s.
        await CompleteLoopAsync().ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync()
    {
        // Each read fills at most 16 KiB; a larger message spans several reads that are
        // concatenated into message.
        var buffer = new byte[ReceiveBufferSize];
        // One stream is reused for every message and cleared with SetLength(0) instead of being
        // reallocated.
        var message = new MemoryStream();
        Exception? error = null;
        try
        {
            while (true)
            {
                message.SetLength(0);
                bool peerClosed = false;
                WebSocketReceiveResult result;
                do
                {
                    // Reads watch only _loopCts, so AbortAsync is the way to stop the loop.
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _loopCts.Token)
                        .ConfigureAwait(false);
                    // A Close frame ends the read at once; any fragments already buffered for that
                    // message are discarded.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        peerClosed = true;
                        break; // 对端关闭。
                    }
                    // Copies only Count bytes, because the rest of the buffer may hold stale data
                    // from earlier reads.
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (peerClosed)
                {
                    break;
                }

                // All fragments of one message share its type, so the last result decides which
                // event is raised.
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    BinaryReceived?.Invoke(message.ToArray());
                }
                else
                {
                    // Decodes straight from the stream's internal array without copying; Length
                    // bounds the decode because that array is usually larger.
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    TextReceived?.Invoke(text);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 本地取消：视为主动退出。
        }
        catch (Exception ex)
        {
            // Any other failure, including an exception thrown by a handler, ends the loop and is
            // passed to Closed as the cause.
            error = ex;
        }
        finally
        {
            // 通告对端本端已关闭（最多等待 200ms）。
            try
            {
                // Our close is sent only while the socket is still Open; after a peer close or a
                // local abort it is skipped.
                if (_socket.State == WebSocketState.Open)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token)
                        .ConfigureAwait(false);
                }
            }
            catch
            {
                // 尽力而为。
            }
            // Runs on every exit path: with null after a peer close or local cancel, and with the
            // exception otherwise.
            ReportClosed(error);
        }
    }

    private void ReportClosed(Exception? error)
    {
        // CompareExchange turns 0 into 1 exactly once; every later call sees 1 and returns.
        if (Interlocked.CompareExchange(ref _closedReported, 1, 0) != 0)
        {
            return;
        }
        Closed?.Invoke(error);
    }

    /// <summary>等待后台收包线程退出（最多 2 秒）。</summary>
    private async Task CompleteLoopAsync()
    {
        var loop = _receiveLoop;
        if (loop == null)
        {
            return;
        }
        try
        {
            // WaitAsync throws TimeoutException after 2 s, and that exception is swallowed like
            // any other.
            await loop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch
        {
            // 已取消安全。
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Aborts first, so the loop stops using the socket and the token source before they are
        // disposed.
        await AbortAsync().ConfigureAwait(false);
        _loopCts.Dispose();
        _socket.Dispose();
    }
}
